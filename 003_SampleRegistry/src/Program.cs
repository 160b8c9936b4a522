/*
 * Builds a sample plugin with two port types, two node types and two nodes, registers it, runs
 * each node's resolver on its stored inputs and prints the results. It then exports both nodes to
 * a serialized graph and imports that text again against the node types. Definitions creates every
 * object once in its static constructor. Program exposes those objects through forwarding
 * properties, which the static constructor itself reads while it is still running. Main looks up
 * the plugin's configuration and engine by id and runs the tests only when both are non-null.
 */
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System;
using Talvadex.Core;
using SampleRegistry;

/// <summary>
/// Each property reads the matching Definitions field on every access, so the first read of any of
/// them triggers the Definitions static constructor if it has not run yet.
/// </summary>
static class Program
{
    public static PortType numberPort => Definitions.NumberPort;

    public static PortType textPort => Definitions.TextPort;

    public static NodeType addNumbers => Definitions.AddNumbersType;

    public static NodeType concatText => Definitions.ConcatTextType;

    public static TalvadexPlugin samplePlugin => Definitions.SamplePlugin;

    public static TalvadexNode additionNode => Definitions.AdditionNode;

    public static TalvadexNode concatNode => Definitions.ConcatNode;

    [EntryPoint]
    public static int Main(string[] argv)
    {
        // This assignment is the first touch of Definitions in Main, so the static constructor
        // runs here. It prints its greeting and builds every port, type, plugin and node before
        // registration.
        Definitions.Counter = 0;
        _ = Definitions.Counter;

        // Plugin management
        var pluginManager = new PluginManager();
        pluginManager.RegisterPlugin(samplePlugin);

        // Both lookups use the same key as the first argument of the TalvadexPlugin constructor in
        // Definitions, so the two strings have to stay equal.
        var config = pluginManager.GetConfig("sample-plugin");
        var engine = pluginManager.GetEngine("sample-plugin");

        // The default branch catches every case where either value is null.
        switch ((config, engine))
        {
            // Resolvers are called directly with four curried arguments: the node, the node's own
            // InputData, its NodeType and a null context. No engine or connection takes part, and
            // Resolver.Value throws if the option is None.
            case var (conf, eng) when conf != null && eng != null:
                // Test the addition node
                var additionResult = FSharpFunc<TalvadexNode, FSharpMap<string, ControlValue>>.InvokeFast(
                    addNumbers.Resolver.Value, additionNode, additionNode.InputData, addNumbers, null);
                // For node1, a = 5 and b = 3, so the "output" entry holds NumberValue 8. The
                // printed text is that ControlValue's string form.
                Console.WriteLine($"Addition result: {additionResult["output"]}");

                // Test the concatenation node
                var concatResult = FSharpFunc<TalvadexNode, FSharpMap<string, ControlValue>>.InvokeFast(
                    concatText.Resolver.Value, concatNode, concatNode.InputData, concatText, null);
                // For node2, "Hello" plus " World" gives TextValue "Hello World".
                Console.WriteLine($"Concatenation result: {concatResult["output"]}");

                // Test serialization
                var nodesMap = MapModule.OfList<string, TalvadexNode>(
                    FSharpList<Tuple<string, TalvadexNode>>.Cons(
                        new Tuple<string, TalvadexNode>(additionNode.Id, additionNode),
                        FSharpList<Tuple<string, TalvadexNode>>.Cons(
                            new Tuple<string, TalvadexNode>(concatNode.Id, concatNode),
                            FSharpList<Tuple<string, TalvadexNode>>.Empty
                        )
                    )
                );

                // The map is keyed by node Id ("node1", "node2"). With F# Map.ofList, a later
                // duplicate key replaces an earlier one, so two nodes sharing an Id would leave
                // only one.
                var serialized = GraphSerialization.exportGraph(nodesMap);
                Console.WriteLine($"\nSerialized graph:\n{serialized}");

                // importGraph gets the node types keyed by their string Id ("add-numbers",
                // "concat-text"), together with the text produced by exportGraph.
                var nodeTypesMap = MapModule.OfList<string, NodeType>(
                    FSharpList<Tuple<string, NodeType>>.Cons(
                        new Tuple<string, NodeType>(addNumbers.Id, addNumbers),
                        FSharpList<Tuple<string, NodeType>>.Cons(
                            new Tuple<string, NodeType>(concatText.Id, concatText),
                            FSharpList<Tuple<string, NodeType>>.Empty
                        )
                    )
                );

                var deserialized = GraphSerialization.importGraph(serialized, nodeTypesMap);
                // This prints the number of entries in the imported result, not their contents.
                Console.WriteLine($"\nDeserialized graph node count: {deserialized.Count}");
                break;
            default:
                Console.WriteLine("Failed to get plugin configuration or engine");
                break;
        }

        // Both branches return 0, so a failed lookup shows up only in the console message.
        return 0;
    }
}

namespace SampleRegistry
{
    internal static class Definitions
    {
        internal static readonly PortType NumberPort;
        internal static readonly PortType TextPort;
        internal static readonly NodeType AddNumbersType;
        internal static readonly NodeType ConcatTextType;
        internal static readonly TalvadexPlugin SamplePlugin;
        internal static readonly TalvadexNode AdditionNode;
        internal static readonly TalvadexNode ConcatNode;
        /// <summary>
        /// Counter is the only field that is not readonly, and Main resets it before anything else.
        /// </summary>
        internal static int Counter;

        /// <summary>
        /// Order matters here. The node types and the plugin read the ports back through Program
        /// while this constructor is running. On the same thread that read sees whatever has been
        /// assigned so far, so moving a NodeType above the PortType it uses would pass null ports.
        /// </summary>
        static Definitions()
        {
            // Printed once, on the first access to Definitions.
            Console.WriteLine("Hello from F#");

            // Sample port types
            NumberPort = new PortType(
                TalvadexPortType.NumberPort,
                "number",
                "Number",
                false,
                "#6BCB77",
                false,
                new Control[0],
                new[] { TalvadexPortType.NumberPort },
                FSharpOption<FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>>>.Some(
                    FuncConvert.FromFunc((TalvadexPortType portType, FSharpMap<string, ControlValue> inputData, object value) => value))
            );

            // Built the same way as NumberPort, with its own TalvadexPortType, id, label and
            // colour.
            TextPort = new PortType(
                TalvadexPortType.TextPort,
                "text",
                "Text",
                false,
                "#4B8BBE",
                false,
                new Control[0],
                new[] { TalvadexPortType.TextPort },
                FSharpOption<FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>>>.Some(
                    FuncConvert.FromFunc((TalvadexPortType portType, FSharpMap<string, ControlValue> inputData, object value) => value))
            );

            // Simple node types for testing
            AddNumbersType = new NodeType(
                "add-numbers",
                TalvadexNodeType.AddNumbers,
                "Add Numbers",
                "Adds two numbers together",
                true,
                true,
                new[] { Program.numberPort, Program.numberPort },
                new[] { Program.numberPort },
                FSharpOption<double>.Some(200),
                FSharpOption<int>.Some(1),
                FSharpOption<bool>.Some(false),
                FSharpOption<FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>>>.Some(
                    FuncConvert.FromFunc((TalvadexNode node, FSharpMap<string, ControlValue> inputData, NodeType nodeType, object context) => {
                        // Inputs are looked up by the keys "a" and "b", not by position in the
                        // port arrays. The F# Map indexer throws KeyNotFoundException if either
                        // key is absent. The node, nodeType and context arguments are unused, and
                        // the result always holds a single "output" entry.
                        var a = ControlValueModule.toNumber(inputData["a"]);
                        var b = ControlValueModule.toNumber(inputData["b"]);
                        return MapModule.OfList<string, object>(
                            FSharpList<Tuple<string, object>>.Cons(
                                new Tuple<string, object>("output", ControlValue.NewNumberValue(a + b)),
                                FSharpList<Tuple<string, object>>.Empty
                            )
                        );
                    })
                )
            );

            // AddNumbersType uses the built-in AddNumbers case, while this type uses a custom node
            // case named "concatText". ConcatNode passes the same case, so node and type share the
            // same TalvadexNodeType value.
            ConcatTextType = new NodeType(
                "concat-text",
                TalvadexNodeType.NewCustomNode("concatText"),
                "Concatenate Text",
                "Concatenates two text strings",
                true,
                true,
                new[] { Program.textPort, Program.textPort },
                new[] { Program.textPort },
                FSharpOption<double>.Some(200),
                FSharpOption<int>.Some(2),
                FSharpOption<bool>.Some(false),
                FSharpOption<FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>>>.Some(
                    FuncConvert.FromFunc((TalvadexNode node, FSharpMap<string, ControlValue> inputData, NodeType nodeType, object context) => {
                        // Same shape as the addition resolver, but it converts both inputs to
                        // strings and joins them in a-then-b order.
                        var a = ControlValueModule.toString(inputData["a"]);
                        var b = ControlValueModule.toString(inputData["b"]);
                        return MapModule.OfList<string, object>(
                            FSharpList<Tuple<string, object>>.Cons(
                                new Tuple<string, object>("output", ControlValue.NewTextValue(a + b)),
                                FSharpList<Tuple<string, object>>.Empty
                            )
                        );
                    })
                )
            );

            // Both arrays read the Program properties, which already return the fields assigned
            // above in this constructor.
            SamplePlugin = new TalvadexPlugin(
                "sample-plugin",
                "Sample Plugin",
                "A sample plugin demonstrating Talvadex.Core functionality",
                new[] { Program.addNumbers, Program.concatText },
                new[] { Program.numberPort, Program.textPort },
                null,
                null,
                new Control[0],
                MapModule.Empty<string, object>()
            );

            // Sample nodes
            AdditionNode = new TalvadexNode(
                "node1",
                TalvadexNodeType.AddNumbers,
                200,
                100,
                100,
                MapModule.OfList<string, ControlValue>(
                    FSharpList<Tuple<string, ControlValue>>.Cons(
                        new Tuple<string, ControlValue>("a", ControlValue.NewNumberValue(5)),
                        FSharpList<Tuple<string, ControlValue>>.Cons(
                            new Tuple<string, ControlValue>("b", ControlValue.NewNumberValue(3)),
                            FSharpList<Tuple<string, ControlValue>>.Empty
                        )
                    )
                ),
                MapModule.Empty<string, TalvadexConnection[]>(),
                null,
                FSharpOption<bool>.Some(true)
            );

            // Like node1, this node stores inputs keyed "a" and "b" to match its resolver's
            // lookups. It has an empty connections map and Some true in its last argument, and
            // differs in its id, type, fourth number and text inputs.
            ConcatNode = new TalvadexNode(
                "node2",
                TalvadexNodeType.NewCustomNode("concatText"),
                200,
                400,
                100,
                MapModule.OfList<string, ControlValue>(
                    FSharpList<Tuple<string, ControlValue>>.Cons(
                        new Tuple<string, ControlValue>("a", ControlValue.NewTextValue("Hello")),
                        FSharpList<Tuple<string, ControlValue>>.Cons(
                            new Tuple<string, ControlValue>("b", ControlValue.NewTextValue(" World")),
                            FSharpList<Tuple<string, ControlValue>>.Empty
                        )
                    )
                ),
                MapModule.Empty<string, TalvadexConnection[]>(),
                null,
                FSharpOption<bool>.Some(true)
            );
        }
    }
}
