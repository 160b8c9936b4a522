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
    [Serializable]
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

        public string Id => pluginId;

        public string Name => pluginName;

        public string Description => pluginDescription;

        public NodeType[] NodeTypes => nodeTypeList;

        public PortType[] PortTypes => portTypeList;

        public FSharpOption<FSharpFunc<TalvadexConfig, Unit>> Initialize => initializeHook;

        public FSharpOption<FSharpFunc<Unit, Unit>> Cleanup => cleanupHook;

        public Control[] Controls => controlList;

        public FSharpMap<string, object> CustomRenderers => rendererMap;

        /// <summary>
        /// Keeps every field and property available to reflection, which the %+A formatting in
        /// ToString relies on.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TalvadexPlugin))]
        public TalvadexPlugin(string id, string name, string description, NodeType[] nodeTypes, PortType[] portTypes, FSharpOption<FSharpFunc<TalvadexConfig, Unit>> initialize, FSharpOption<FSharpFunc<Unit, Unit>> cleanup, Control[] controls, FSharpMap<string, object> customRenderers)
        {
            pluginId = id;
            pluginName = name;
            pluginDescription = description;
            // The arrays are stored as given, with no copy, so later changes made by the caller
            // will show through these properties.
            nodeTypeList = nodeTypes;
            portTypeList = portTypes;
            initializeHook = initialize;
            cleanupHook = cleanup;
            controlList = controls;
            rendererMap = customRenderers;
        }

        public sealed override string ToString()
        {
            // %+A prints the fields structurally, including the internal ones.
            return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<TalvadexPlugin, string>, Unit, string, string, TalvadexPlugin>("%+A")).Invoke(this);
        }
    }

    [Serializable]
    public sealed class PluginRegistration
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly TalvadexPlugin registeredPlugin;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly TalvadexConfig registeredConfig;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly TalvadexRootEngine rootEngine;

        public TalvadexPlugin Plugin => registeredPlugin;

        public TalvadexConfig Config => registeredConfig;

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

    [Serializable]
    public class PluginManager
    {
        internal FSharpMap<string, PluginRegistration> plugins;

        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        internal object defaultPortResolver(TalvadexPortType portType, FSharpMap<string, ControlValue> inputData, object value)
        {
            TalvadexPortType TalvadexPortType = portType;
            if (TalvadexPortType.IsStringPort)
            {
                return ControlValueModule.toString(ControlValueModule.fromObj(value));
            }
            if (TalvadexPortType.IsNumberPort)
            {
                return ControlValueModule.toNumber(ControlValueModule.fromObj(value));
            }
            if (TalvadexPortType.IsBooleanPort)
            {
                return ControlValueModule.toBoolean(ControlValueModule.fromObj(value));
            }
            if (TalvadexPortType.IsContextPort)
            {
                return value;
            }
            if (TalvadexPortType.IsAnyPort)
            {
                return value;
            }
            if (TalvadexPortType.IsCustomPort)
            {
                return value;
            }
            // Any other port type gets the value wrapped as a ControlValue but not converted to a
            // plain string, number or boolean.
            return ControlValueModule.fromObj(value);
        }

        /// <summary>
        /// Registers a plugin under its id. The steps run in order: build the config, create the
        /// engine, run the setup hook, then store the registration. If the hook throws, nothing is
        /// stored. Registering an id again replaces the earlier entry, because FSharpMap.Add
        /// overwrites existing keys.
        /// </summary>
        public void RegisterPlugin(TalvadexPlugin plugin)
        {
            TalvadexConfig config = TalvadexEngine.createConfig(plugin.nodeTypeList, plugin.portTypeList, plugin.controlList);
            ResolverAdapters.PortResolverAdapter portResolver = new ResolverAdapters.PortResolverAdapter(this);
            TalvadexRootEngine engine = TalvadexEngine.createEngine(config, portResolver, new ResolverAdapters.NodeResolverAdapter(this));
            // An FSharpOption of None is null at runtime, so the null check below means "a setup
            // hook was supplied".
            FSharpOption<FSharpFunc<TalvadexConfig, Unit>> initialize = plugin.initializeHook;
            if (initialize != null)
            {
                // The hook runs after the engine already exists, so any changes it makes to the
                // config are made on the same config object that engine was created with.
                initialize.Value.Invoke(config);
            }
            PluginRegistration value = new PluginRegistration(plugin, config, engine);
            plugins = MapModule.Add(plugin.pluginId, value, plugins);
        }
    }
}

namespace App
{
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

            public override FSharpMap<string, object> Invoke(TalvadexNode node, FSharpMap<string, ControlValue> inputData, NodeType nodeType, object context)
            {
                return pluginManager.defaultNodeResolver(node, inputData, nodeType, context);
            }
        }
    }
}
