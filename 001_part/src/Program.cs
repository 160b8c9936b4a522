/*
 * Builds a small two-node graph with Talvadex.Core and registers a plugin that holds its node and
 * port types. If the plugin manager returns both a config and an engine for that plugin's id, it
 * runs each node type's resolver directly on its node and prints the results. It then exports the
 * nodes to a serialized graph and imports them back. Resolvers are curried F# functions, so C#
 * wraps them with FuncConvert inside FSharpOption and invokes them one argument at a time. The
 * node types built first are shared by the plugin, the resolver calls and the import map, so they
 * must exist before any of those steps.
 */
using System;
using Talvadex.Core;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

class Program
{
    static void Main(string[] args)
    {
        // Create port types
        var numberPortType = new PortType(
            type: TalvadexPortType.NumberPort,
            name: "number",
            displayName: "Number",
            canDelete: false,
            color: "#6BCB77",
            canAddControl: false,
            controls: new Control[] { },
            acceptTypes: new TalvadexPortType[] { TalvadexPortType.NumberPort },
            resolver: null
        );

        // Like the number port, the text port accepts only its own type, and each node type reuses
        // one port instance for both of its inputs.
        var textPortType = new PortType(
            type: TalvadexPortType.TextPort,
            name: "text",
            displayName: "Text",
            canDelete: false,
            color: "#4B8BBE",
            canAddControl: false,
            controls: new Control[] { },
            acceptTypes: new TalvadexPortType[] { TalvadexPortType.TextPort },
            resolver: null
        );

        // Create node types
        var addNumbersNode = new NodeType(
            id: "add-numbers",
            type: TalvadexNodeType.AddNumbers,
            label: "Add Numbers",
            description: "Adds two numbers together",
            addable: true,
            deletable: true,
            inputs: new PortType[] { numberPortType, numberPortType },
            outputs: new PortType[] { numberPortType },
            initialWidth: FSharpOption<double>.Some(200),
            sortIndex: FSharpOption<int>.Some(1),
            root: FSharpOption<bool>.Some(false),
            // "output" is the sum of inputs "a" and "b".
            resolver: FSharpOption<FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>>>.Some(
                FuncConvert.FromFunc((TalvadexNode node, FSharpMap<string, ControlValue> inputData, NodeType nodeType, object context) =>
                    MapModule.OfArray(new[] { Tuple.Create("output", (object)ControlValue.NewNumberValue(ControlValueModule.toNumber(inputData["a"]) + ControlValueModule.toNumber(inputData["b"]))) })))
        );

        // Unlike AddNumbers, this type is a custom node identified by the string "concatText", and
        // the node built below uses the same string.
        var concatTextNode = new NodeType(
            id: "concat-text",
            type: TalvadexNodeType.NewCustomNode("concatText"),
            label: "Concatenate Text",
            description: "Concatenates two text strings",
            addable: true,
            deletable: true,
            inputs: new PortType[] { textPortType, textPortType },
            outputs: new PortType[] { textPortType },
            initialWidth: FSharpOption<double>.Some(200),
            sortIndex: FSharpOption<int>.Some(2),
            root: FSharpOption<bool>.Some(false),
            // "output" is input "a" followed by input "b".
            resolver: FSharpOption<FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>>>.Some(
                FuncConvert.FromFunc((TalvadexNode node, FSharpMap<string, ControlValue> inputData, NodeType nodeType, object context) =>
                    MapModule.OfArray(new[] { Tuple.Create("output", (object)ControlValue.NewTextValue(ControlValueModule.toString(inputData["a"]) + ControlValueModule.toString(inputData["b"]))) })))
        );

        // Create plugin
        var plugin = new TalvadexPlugin(
            id: "sample-plugin",
            name: "Sample Plugin",
            description: "A sample plugin demonstrating Talvadex.Core functionality",
            nodeTypes: new NodeType[] { addNumbersNode, concatTextNode },
            portTypes: new PortType[] { numberPortType, textPortType },
            initialize: null,
            cleanup: null,
            controls: new Control[] { },
            customRenderers: MapModule.Empty<string, object>()
        );

        // Create nodes
        var addNode = new TalvadexNode(
            id: "node1",
            type: TalvadexNodeType.AddNumbers,
            x: 200,
            y: 100,
            width: 100,
            inputData: new FSharpMap<string, ControlValue>(new[] {
                Tuple.Create("a", ControlValue.NewNumberValue(5)),
                Tuple.Create("b", ControlValue.NewNumberValue(3))
            }),
            connections: MapModule.Empty<string, TalvadexConnection[]>(),
            children: FSharpOption<TalvadexNode>.None,
            root: FSharpOption<bool>.Some(true)
        );

        // Both nodes carry their values in InputData under keys "a" and "b", the keys the
        // resolvers index. FSharpMap's indexer throws KeyNotFoundException if either key is
        // absent.
        var concatNode = new TalvadexNode(
            id: "node2",
            type: TalvadexNodeType.NewCustomNode("concatText"),
            x: 200,
            y: 400,
            width: 100,
            inputData: new FSharpMap<string, ControlValue>(new[] {
                Tuple.Create("a", ControlValue.NewTextValue("Hello")),
                Tuple.Create("b", ControlValue.NewTextValue(" World"))
            }),
            connections: MapModule.Empty<string, TalvadexConnection[]>(),
            children: FSharpOption<TalvadexNode>.None,
            root: FSharpOption<bool>.Some(true)
        );

        // Initialize plugin manager
        var pluginManager = new PluginManager();
        // Registration must happen before the lookups below, which use the same id
        // "sample-plugin". With a different id the lookups would not return Some, and control
        // would go to the else branch.
        pluginManager.RegisterPlugin(plugin);

        // Get plugin configuration
        var configOption = pluginManager.GetConfig("sample-plugin");
        var engineOption = pluginManager.GetEngine("sample-plugin");

        // Both lookups must return Some, otherwise nothing is resolved or serialized and only the
        // failure message prints.
        if (OptionModule.IsSome(configOption) && OptionModule.IsSome(engineOption))
        {
            // Resolve addition node
            var addResult = addNumbersNode.Resolver
                .Value.Invoke(addNode)
                .Invoke(addNode.InputData)
                .Invoke(addNumbersNode)
                .Invoke(null);

            // The resolver gets its arguments in the order node, input data, node type, context,
            // with a null context. Only the input data feeds its result, a map whose sole key is
            // "output". With a=5 and b=3 it holds a NumberValue of 8. Resolver.Value is filled
            // because the option was built with Some.
            Console.WriteLine($"Addition result: {addResult["output"]}");

            // Resolve concatenation node
            var concatResult = concatTextNode.Resolver
                .Value.Invoke(concatNode)
                .Invoke(concatNode.InputData)
                .Invoke(concatTextNode)
                .Invoke(null);

            // This is the same curried call on the concat node: "Hello" followed by " World" gives
            // a TextValue of "Hello World".
            Console.WriteLine($"Concatenation result: {concatResult["output"]}");

            // Serialize graph
            var nodesMap = MapModule.OfSeq(new[] {
                Tuple.Create(addNode.Id, addNode),
                Tuple.Create(concatNode.Id, concatNode)
            });

            // exportGraph receives a map from node Id to node, here keyed "node1" and "node2", and
            // its result is printed directly.
            var serializedGraph = GraphSerialization.exportGraph(nodesMap);
            Console.WriteLine($"\nSerialized graph:\n{serializedGraph}");

            // Deserialize graph
            var nodeTypeMap = MapModule.OfSeq(new[] {
                Tuple.Create(addNumbersNode.Id, addNumbersNode),
                Tuple.Create(concatTextNode.Id, concatTextNode)
            });

            // importGraph takes that serialized output back, together with a map from node type Id
            // ("add-numbers", "concat-text") to node type.
            var deserializedGraph = GraphSerialization.importGraph(serializedGraph, nodeTypeMap);
            // Only the count of the imported result is printed, not its contents.
            Console.WriteLine($"\nDeserialized graph node count: {deserializedGraph.Count}");
        }
        else
        {
            // This runs when either the config or the engine lookup for "sample-plugin" does not
            // return Some.
            Console.WriteLine("Failed to get plugin configuration or engine");
        }
    }
}
