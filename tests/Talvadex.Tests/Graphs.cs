/*
 * Converts C# tuples, arrays and delegates into the F# maps, options and curried functions that
 * the Talvadex.Core records take. Every field a test doesn't care about gets a fixed default. The
 * engine, plugin, serialization and type tests build their objects through these helpers.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Talvadex.Core;
using Xunit;

// The programs and the engine write to Console, which the program tests capture.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talvadex.Tests
{
    /// <summary>
    /// Builds graphs, node types and engines for the tests; engines come from a registered plugin,
    /// as the programs get theirs.
    /// </summary>
    internal static class Graphs
    {
        /// <summary>
        /// Map.ofSeq keeps the last value when a key repeats.
        /// </summary>
        internal static FSharpMap<string, ControlValue> Inputs(params (string Key, ControlValue Value)[] pairs) =>
            MapModule.OfSeq(pairs.Select(pair => Tuple.Create(pair.Key, pair.Value)));

        internal static FSharpMap<string, TalvadexConnection[]> Links(params (string Port, TalvadexConnection[] From)[] pairs) =>
            MapModule.OfSeq(pairs.Select(pair => Tuple.Create(pair.Port, pair.From)));

        /// <summary>
        /// Every node gets width 120 at X 10, Y 20, which the update and serialization tests check
        /// for. A null connections map becomes empty, and a null root stays F# None.
        /// </summary>
        internal static TalvadexNode Node(string id, TalvadexNodeType type, FSharpMap<string, ControlValue> inputs, FSharpMap<string, TalvadexConnection[]> connections = null, FSharpOption<bool> root = null) =>
            new TalvadexNode(id, type, 120, 10, 20, inputs, connections ?? MapModule.Empty<string, TalvadexConnection[]>(), null, root);

        /// <summary>
        /// Keys the map by node id; a repeated id keeps the last node.
        /// </summary>
        internal static FSharpMap<string, TalvadexNode> Graph(params TalvadexNode[] nodes) =>
            MapModule.OfSeq(nodes.Select(node => Tuple.Create(node.Id, node)));

        /// <summary>
        /// A given resolver is curried with FuncConvert.FromFunc into the nested function the
        /// record expects; a null resolver leaves the option as None.
        /// </summary>
        internal static NodeType Type(string id, TalvadexNodeType type, PortType[] inputs = null, PortType[] outputs = null, Func<TalvadexNode, FSharpMap<string, ControlValue>, NodeType, object, FSharpMap<string, object>> resolver = null) =>
            new NodeType(id, type, id, "", true, true, inputs ?? new PortType[0], outputs ?? new PortType[0], null, null, null,
                resolver == null ? null : FSharpOption<FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>>>.Some(FuncConvert.FromFunc(resolver)));

        /// <summary>
        /// The port resolver is wrapped the same way as a node type's.
        /// </summary>
        internal static PortType Port(string name, TalvadexPortType type, TalvadexPortType[] accepts, Func<TalvadexPortType, FSharpMap<string, ControlValue>, object, object> resolver = null) =>
            new PortType(type, name, name, false, "#000000", false, new Control[0], accepts,
                resolver == null ? null : FSharpOption<FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>>>.Some(FuncConvert.FromFunc(resolver)));

        internal static TalvadexPlugin Plugin(string id, NodeType[] nodeTypes, PortType[] portTypes = null, FSharpOption<FSharpFunc<TalvadexConfig, Unit>> initialize = null) =>
            new TalvadexPlugin(id, id, "", nodeTypes, portTypes ?? new PortType[0], initialize, null, new Control[0], MapModule.Empty<string, object>());

        /// <summary>
        /// A new PluginManager on each call keeps the engines of separate tests apart. GetEngine
        /// returns an option, which Value unwraps here.
        /// </summary>
        internal static TalvadexRootEngine Engine(NodeType[] nodeTypes, PortType[] portTypes = null)
        {
            var manager = new PluginManager();
            manager.RegisterPlugin(Plugin("tests", nodeTypes, portTypes));
            return manager.GetEngine("tests").Value;
        }

        /// <summary>
        /// Casts to the NumberValue case, so any other case throws InvalidCastException.
        /// </summary>
        internal static double Number(object value) => ((ControlValue.NumberValue)value).Item;
    }
}
