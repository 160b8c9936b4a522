/*
 * Bundles a plugin's node types, port types, controls, optional hooks and renderers, and turns
 * each registered plugin into a config and an engine kept under its id. RegisterPlugin builds the
 * config from the plugin's lists and creates an engine whose port and node resolvers are adapter
 * closures. The closures call back into the same PluginManager's default resolvers. The manager
 * then runs the plugin's initialize hook on that config and stores plugin, config and engine
 * together in an immutable map. GetConfig and GetEngine read from that map by id.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using App;
using Talvadex.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;
using Thoth.Json.Net;

namespace Talvadex.Core
{
    /// <summary>
    /// Immutable record describing one plugin; the manager reads its node, port and control arrays
    /// and its initialize hook when registering it.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class TalvadexPlugin
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string pluginId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string pluginName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string pluginDescription;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly NodeType[] nodeTypeList;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly PortType[] portTypeList;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly FSharpOption<FSharpFunc<TalvadexConfig, Unit>> initializeHook;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly FSharpOption<FSharpFunc<Unit, Unit>> cleanupHook;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly Control[] controlList;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly FSharpMap<string, object> rendererMap;

        /// <summary>
        /// Each property exposes one backing field, and the CompilationMapping index gives its
        /// position in the record, from 0 for Id to 8 for CustomRenderers.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public string Id => pluginId;

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public string Name => pluginName;

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public string Description => pluginDescription;

        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public NodeType[] NodeTypes => nodeTypeList;

        [CompilationMapping(SourceConstructFlags.Field, 4)]
        public PortType[] PortTypes => portTypeList;

        [CompilationMapping(SourceConstructFlags.Field, 5)]
        public FSharpOption<FSharpFunc<TalvadexConfig, Unit>> Initialize => initializeHook;

        [CompilationMapping(SourceConstructFlags.Field, 6)]
        public FSharpOption<FSharpFunc<Unit, Unit>> Cleanup => cleanupHook;

        [CompilationMapping(SourceConstructFlags.Field, 7)]
        public Control[] Controls => controlList;

        [CompilationMapping(SourceConstructFlags.Field, 8)]
        public FSharpMap<string, object> CustomRenderers => rendererMap;

        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TalvadexPlugin))]
        public TalvadexPlugin(string id, string name, string description, NodeType[] nodeTypes, PortType[] portTypes, FSharpOption<FSharpFunc<TalvadexConfig, Unit>> initialize, FSharpOption<FSharpFunc<Unit, Unit>> cleanup, Control[] controls, FSharpMap<string, object> customRenderers)
        {
            // Stores each argument as given, with no checks, so the arrays and map are shared with
            // the caller rather than copied.
            pluginId = id;
            pluginName = name;
            pluginDescription = description;
            nodeTypeList = nodeTypes;
            portTypeList = portTypes;
            initializeHook = initialize;
            cleanupHook = cleanup;
            controlList = controls;
            rendererMap = customRenderers;
        }

        /// <summary>
        /// A plugin of the given node types (the values of the pairs) and port types, with no
        /// hooks, controls or renderers. The port resolvers are not kept.
        /// </summary>
        public static TalvadexPlugin NewTalvadexPlugin(string id, string name, FSharpList<Tuple<string, NodeType>> nodeTypes, FSharpMap<string, PortType> portTypes, FSharpMap<string, Func<TalvadexPortType, FSharpMap<string, ControlValue>, object, object>> portResolvers)
        {
            // For nodeTypes [("a", t1); ("b", t2)] the node array is [|t1; t2|], and the names are
            // dropped. Port types come out in the map's key order. Description is null, both hooks
            // are None, controls are empty and renderers are an empty map.
            return new TalvadexPlugin(id, name, null, ArrayModule.Map(FuncConvert.FromFunc<Tuple<string, NodeType>, NodeType>(pair => pair.Item2), ArrayModule.OfList(nodeTypes)), SeqModule.ToArray(MapModule.Values(portTypes)), null, null, new Control[0], MapModule.Empty<string, object>());
        }

        public sealed override string ToString()
        {
            // %+A prints the record's fields structurally.
            return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<TalvadexPlugin, string>, Unit, string, string, TalvadexPlugin>("%+A")).Invoke(this);
        }
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class PluginRegistration
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly TalvadexPlugin registeredPlugin;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly TalvadexConfig registeredConfig;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly TalvadexRootEngine rootEngine;

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public TalvadexPlugin Plugin => registeredPlugin;

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public TalvadexConfig Config => registeredConfig;

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public TalvadexRootEngine Engine => rootEngine;

        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(PluginRegistration))]
        public PluginRegistration(TalvadexPlugin plugin, TalvadexConfig config, TalvadexRootEngine engine)
        {
            registeredPlugin = plugin;
            registeredConfig = config;
            rootEngine = engine;
        }

        public sealed override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<PluginRegistration, string>, Unit, string, string, PluginRegistration>("%+A")).Invoke(this);
        }
    }

    /// <summary>
    /// Keeps one registration per plugin id and supplies the default port and node resolvers used
    /// by every engine it creates.
    /// </summary>
    [Serializable]
    public class PluginManager
    {
        /// <summary>
        /// Replaced with a new map on each registration rather than changed in place; keyed by
        /// plugin id.
        /// </summary>
        internal FSharpMap<string, PluginRegistration> plugins = MapModule.Empty<string, PluginRegistration>();

        /// <summary>
        /// Converts a port value by the port's kind. String, number and boolean ports first wrap
        /// the raw value with fromObj and then convert it. Context, any and custom ports return the
        /// value unchanged.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        internal object defaultPortResolver(TalvadexPortType portType, FSharpMap<string, ControlValue> inputData, object value)
        {
            if (portType.IsStringPort)
            {
                return ControlValueModule.toString(ControlValueModule.fromObj(value));
            }
            if (portType.IsNumberPort)
            {
                return ControlValueModule.toNumber(ControlValueModule.fromObj(value));
            }
            if (portType.IsBooleanPort)
            {
                return ControlValueModule.toBoolean(ControlValueModule.fromObj(value));
            }
            if (portType.IsContextPort)
            {
                return value;
            }
            if (portType.IsAnyPort)
            {
                return value;
            }
            if (portType.IsCustomPort)
            {
                return value;
            }
            // Port kinds not matched above get the value wrapped as a ControlValue, without any
            // conversion.
            return ControlValueModule.fromObj(value);
        }

        /// <summary>
        /// The engine's resolver for node types without their own. AddNumbers puts the sum of the
        /// numbers among its inputs under "output", looking into the object arrays, wrapped in an
        /// ObjectValue, that executeNode's merge builds. Any other node type passes its inputs
        /// through as its outputs.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1, 1 })]
        internal FSharpMap<string, object> defaultNodeResolver(TalvadexNode node, FSharpMap<string, ControlValue> inputData, NodeType nodeType, object context)
        {
            // Matches on the node type's kind by Equals, so only AddNumbers gets the summing
            // behaviour.
            if (nodeType.Type.Equals(TalvadexNodeType.AddNumbers))
            {
                // Each input ControlValue is passed whole to sumOfNumbers. Inputs that are not
                // numbers, or do not contain any, add 0.
                double sum = SeqModule.SumBy(FuncConvert.FromFunc<ControlValue, double>(sumOfNumbers), MapModule.Values(inputData));
                return MapModule.OfArray(new[] { Tuple.Create("output", (object)ControlValue.NewNumberValue(sum)) });
            }
            // Each input key becomes an output key with its ControlValue boxed as the output
            // value.
            return MapModule.Map(FuncConvert.FromFunc<string, ControlValue, object>((key, value) => value), inputData);
        }

        /// <summary>
        /// Recursive numeric sum over a value. The cases are tried in order: raw double,
        /// NumberValue, ObjectValue (unwrapped and recursed), object array (each element recursed).
        /// For example, ObjectValue wrapping [| NumberValue 2.0; 3.5; "x" |] gives 2.0 + 3.5 + 0 =
        /// 5.5.
        /// </summary>
        internal static double sumOfNumbers(object value)
        {
            switch (value)
            {
                case double number:
                    return number;
                case ControlValue.NumberValue number:
                    return number.Item;
                case ControlValue.ObjectValue obj:
                    return sumOfNumbers(obj.Item);
                case object[] items:
                    return ArrayModule.SumBy(FuncConvert.FromFunc<object, double>(sumOfNumbers), items);
                default:
                    // Strings, booleans, null and anything else contribute nothing to the sum.
                    return 0.0;
            }
        }

        /// <summary>
        /// Builds the config first, then the engine, then runs the initialize hook, and only then
        /// stores the registration. If createConfig, createEngine or the hook throws, nothing is
        /// added to the map.
        /// </summary>
        public void RegisterPlugin(TalvadexPlugin plugin)
        {
            TalvadexConfig config = TalvadexEngine.createConfig(plugin.nodeTypeList, plugin.portTypeList, plugin.controlList);
            // Both adapters capture this manager, so the engine's port and node resolution always
            // goes through defaultPortResolver and defaultNodeResolver here.
            ResolverAdapters.PortResolverAdapter portResolver = new ResolverAdapters.PortResolverAdapter(this);
            TalvadexRootEngine engine = TalvadexEngine.createEngine(config, portResolver, new ResolverAdapters.NodeResolverAdapter(this));
            FSharpOption<FSharpFunc<TalvadexConfig, Unit>> initialize = plugin.initializeHook;
            // An F# None option is represented as null, so this test is the None check; the hook
            // receives the same config stored in the registration.
            if (initialize != null)
            {
                initialize.Value.Invoke(config);
            }
            PluginRegistration value = new PluginRegistration(plugin, config, engine);
            // Map.Add overwrites an existing key, so registering a second plugin with the same id
            // replaces the earlier registration, config and engine.
            plugins = MapModule.Add(plugin.pluginId, value, plugins);
        }

        /// <summary>
        /// Returns None when no plugin is registered under the id, otherwise the config built when
        /// it was registered.
        /// </summary>
        public FSharpOption<TalvadexConfig> GetConfig(string id)
        {
            return OptionModule.Map(FuncConvert.FromFunc<PluginRegistration, TalvadexConfig>(registration => registration.registeredConfig), MapModule.TryFind(id, plugins));
        }

        public FSharpOption<TalvadexRootEngine> GetEngine(string id)
        {
            return OptionModule.Map(FuncConvert.FromFunc<PluginRegistration, TalvadexRootEngine>(registration => registration.rootEngine), MapModule.TryFind(id, plugins));
        }
    }
}

namespace App
{
    /// <summary>
    /// F# function objects handed to createEngine as resolvers. Each holds the PluginManager and
    /// forwards every call to it unchanged.
    /// </summary>
    internal static class ResolverAdapters
    {
        [Serializable]
        internal sealed class PortResolverAdapter : OptimizedClosures.FSharpFunc<TalvadexPortType, FSharpMap<string, ControlValue>, object, object>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public PluginManager pluginManager;

            [DebuggerNonUserCode]
            internal PortResolverAdapter(PluginManager pluginManager)
            {
                this.pluginManager = pluginManager;
            }

            /// <summary>
            /// Called by the engine with all three arguments at once through the optimized closure,
            /// avoiding curried partial application.
            /// </summary>
            public override object Invoke(TalvadexPortType portType, FSharpMap<string, ControlValue> inputData, object value)
            {
                return pluginManager.defaultPortResolver(portType, inputData, value);
            }
        }

        [Serializable]
        internal sealed class NodeResolverAdapter : OptimizedClosures.FSharpFunc<TalvadexNode, FSharpMap<string, ControlValue>, NodeType, object, FSharpMap<string, object>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public PluginManager pluginManager;

            [DebuggerNonUserCode]
            internal NodeResolverAdapter(PluginManager pluginManager)
            {
                this.pluginManager = pluginManager;
            }

            /// <summary>
            /// Forwards the node, its inputs, its type and the context to the manager's default
            /// node resolver and returns its output map as is.
            /// </summary>
            public override FSharpMap<string, object> Invoke(TalvadexNode node, FSharpMap<string, ControlValue> inputData, NodeType nodeType, object context)
            {
                return pluginManager.defaultNodeResolver(node, inputData, nodeType, context);
            }
        }
    }
}
