/*
 * Builds a small Talvadex plugin with two node types, one that adds two numbers and one that joins
 * two texts, then runs one instance of each through the plugin's engine and prints each "result"
 * output. Port types feed the node types, the node types feed the plugin and the node instances,
 * and Main registers the plugin before asking for its engine.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Talvadex.Core;

/// <summary>
/// Static property initializers run in textual order, so every port type must come before the node
/// types that use it, and both node types must come before samplePlugin and the node instances;
/// reordering them would pass null into the constructors.
/// </summary>
public static class Program
{
    // Port types
    public static PortType numberPort { get; } = 
        PortType.NewPortType("number", "Number", "A number value", null);
    
    /// <summary>
    /// One textPort instance is shared by both inputs and the output of concatText, as numberPort
    /// is for addNumbers.
    /// </summary>
    public static PortType textPort { get; } = 
        PortType.NewPortType("text", "Text", "A text value", null);
    
    // Node types
    public static NodeType addNumbers { get; } = 
        NodeType.NewNodeType(
            "add",
            "Add Numbers",
            MapModule.OfArray(new[] { 
                Tuple.Create("a", numberPort), 
                Tuple.Create("b", numberPort) 
            }),
            MapModule.OfArray(new[] { 
                Tuple.Create("result", numberPort) 
            }),
            (node, inputData, nodeType, context) => {
                // Extract values from inputData
                var a = TryExtractNumber(inputData.TryFind("a"));
                // TryExtractNumber turns a missing or non-number input into 0, so an absent "b"
                // makes the sum equal to "a".
                var b = TryExtractNumber(inputData.TryFind("b"));
                
                // Compute result
                var result = ControlValue.NewNumberValue(a + b);
                
                // Return map with result
                return MapModule.OfArray(new[] { 
                    Tuple.Create("result", (object)result) 
                });
            },
            () => ControlValue.NewNumberValue(0), // default value for a
            () => ControlValue.NewNumberValue(0)  // default value for b
        );
    
    /// <summary>
    /// Mirrors addNumbers, with text ports, string extraction and empty-string defaults in place of
    /// numbers and zero.
    /// </summary>
    public static NodeType concatText { get; } = 
        NodeType.NewNodeType(
            "concat",
            "Concatenate Text",
            MapModule.OfArray(new[] { 
                Tuple.Create("a", textPort), 
                Tuple.Create("b", textPort) 
            }),
            MapModule.OfArray(new[] { 
                Tuple.Create("result", textPort) 
            }),
            (node, inputData, nodeType, context) => {
                // Extract values from inputData
                var a = TryExtractText(inputData.TryFind("a"));
                // A missing or non-text input becomes "", so concatenation still yields a string.
                var b = TryExtractText(inputData.TryFind("b"));
                
                // Compute result
                var result = ControlValue.NewTextValue(a + b);
                
                // Return map with result
                return MapModule.OfArray(new[] { 
                    Tuple.Create("result", (object)result) 
                });
            },
            () => ControlValue.NewTextValue(""), // default value for a
            () => ControlValue.NewTextValue("")  // default value for b
        );
    
    // Plugin
    public static TalvadexPlugin samplePlugin { get; } = 
        TalvadexPlugin.NewTalvadexPlugin(
            "com.example.sample",
            "Sample Plugin",
            ListModule.OfArray(new[] { 
                Tuple.Create("add", addNumbers),
                Tuple.Create("concat", concatText)
            }),
            MapModule.Empty<string, PortType>(),
            MapModule.Empty<string, Func<TalvadexPortType, FSharpMap<string, ControlValue>, object, object>>()
        );
    
    // Node instances
    public static TalvadexNode additionNode { get; } = 
        TalvadexNode.NewTalvadexNode(
            "node1",
            addNumbers,
            10.0f,
            10.0f,
            MapModule.OfArray(new[] { 
                Tuple.Create("a", ControlValue.NewNumberValue(5)),
                Tuple.Create("b", ControlValue.NewNumberValue(7))
            })
        );
    
    /// <summary>
    /// Stores "Hello, " and "World!" under a and b. If these reach the compute function as inputs,
    /// it returns "Hello, World!", just as node1's 5 and 7 give 12.
    /// </summary>
    public static TalvadexNode concatNode { get; } = 
        TalvadexNode.NewTalvadexNode(
            "node2",
            concatText,
            30.0f,
            10.0f,
            MapModule.OfArray(new[] { 
                Tuple.Create("a", ControlValue.NewTextValue("Hello, ")),
                Tuple.Create("b", ControlValue.NewTextValue("World!"))
            })
        );
    
    /// <summary>
    /// Registers the sample plugin and runs both nodes through its engine.
    /// </summary>
    public static void Main()
    {
        // The engine is fetched through the manager only after registration, because the lookup is
        // by plugin id.
        var pluginManager = new PluginManager();
        pluginManager.RegisterPlugin(samplePlugin);
        // Reading Value assumes GetEngine found an engine for this id, which holds only because
        // the plugin was registered on the line above.
        var engine = pluginManager.GetEngine(samplePlugin.Id).Value;
        // The map of all nodes is keyed by each node's Id, so the keys match what the node
        // instances were created with.
        var nodes = MapModule.OfArray(new[] { Tuple.Create(additionNode.Id, additionNode), Tuple.Create(concatNode.Id, concatNode) });
        // The last argument, the context, is passed as null, and the returned map is indexed by
        // the output name "result" declared in addNumbers.
        Console.WriteLine($"Addition result: {TalvadexEngine.executeNode(engine, additionNode, nodes, null)["result"]}");
        Console.WriteLine($"Concatenation result: {TalvadexEngine.executeNode(engine, concatNode, nodes, null)["result"]}");
    }

    // Helper methods
    private static float TryExtractNumber(FSharpOption<ControlValue> value) =>
        value switch
        {
            var opt when OptionModule.IsSome(opt) && 
                         opt.Value is ControlValue.NumberValue numValue => (float)numValue.Item,
            _ => 0f
        };
    
    /// <summary>
    /// Any value other than a TextValue, including none at all, falls through to the empty string.
    /// </summary>
    private static string TryExtractText(FSharpOption<ControlValue> value) =>
        value switch
        {
            var opt when OptionModule.IsSome(opt) && 
                         opt.Value is ControlValue.TextValue textValue => textValue.Item,
            _ => ""
        };
}
