using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Thoth.Json.Net;

namespace Talvadex.Core {
  /// <summary>
  /// Immutable once built: the fields are internal and only the constructor sets them. Only code in
  /// the same assembly could change them afterwards.
  /// </summary>
  [Serializable]
  public sealed class NodeType {
    internal string nodeId;
    internal TalvadexNodeType nodeKind;
    internal string labelText;
    internal string descriptionText;
    internal bool canAdd;
    internal bool canDelete;
    internal PortType[] inputPorts;
    internal PortType[] outputPorts;
    /// <summary>
    /// Options keep "not set" distinct from real values such as 0 or false.
    /// </summary>
    internal FSharpOption<double> initialWidthValue;
    internal FSharpOption<int> sortOrder;
    internal FSharpOption<bool> rootFlag;
    /// <summary>
    /// Curried resolver: it takes the node, its control values keyed by name, this node type and
    /// the context object, and returns output values keyed by name. It is optional per node type,
    /// unlike the engine's NodeResolver, which is always supplied.
    /// </summary>
    internal FSharpOption<FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>>> resolverFunc;
    public string Id => nodeId;
    public TalvadexNodeType Type => nodeKind;
    public string Label => labelText;
    public string Description => descriptionText;
    public bool Addable => canAdd;
    public bool Deletable => canDelete;
    public PortType[] Inputs => inputPorts;
    public PortType[] Outputs => outputPorts;
    public FSharpOption<double> InitialWidth => initialWidthValue;
    public FSharpOption<int> SortIndex => sortOrder;
    public FSharpOption<bool> Root => rootFlag;
    public FSharpOption<FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>>> Resolver => resolverFunc;
    public NodeType(string id, TalvadexNodeType type, string label, string description, bool addable, bool deletable, PortType[] inputs, PortType[] outputs, FSharpOption<double> initialWidth, FSharpOption<int> sortIndex, FSharpOption<bool> root, FSharpOption<FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>>> resolver) {
      nodeId = id;
      nodeKind = type;
      labelText = label;
      descriptionText = description;
      canAdd = addable;
      canDelete = deletable;
      inputPorts = inputs;
      outputPorts = outputs;
      initialWidthValue = initialWidth;
      sortOrder = sortIndex;
      rootFlag = root;
      resolverFunc = resolver;
    }
    public override string ToString() {
      // "%+A" prints the object structurally, including nested arrays, maps and option values. The
      // text grows with the size of the configuration and is not a stable format to parse.
      var format = new PrintfFormat<FSharpFunc<NodeType, string>, Unit, string, string, NodeType>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }

  [Serializable]
  public sealed class SelectOption {
    internal string optionLabel;
    internal string optionValue;
    internal FSharpOption<string> optionDescription;
    internal FSharpOption<int> optionSortIndex;
    internal FSharpOption<NodeType> optionNode;
    internal FSharpOption<string> optionInternalType;
    public string Label => optionLabel;
    public string Value => optionValue;
    public FSharpOption<string> Description => optionDescription;
    public FSharpOption<int> SortIndex => optionSortIndex;
    public FSharpOption<NodeType> Node => optionNode;
    public FSharpOption<string> InternalType => optionInternalType;
    public SelectOption(string label, string value, FSharpOption<string> description, FSharpOption<int> sortIndex, FSharpOption<NodeType> node, FSharpOption<string> internalType) {
      optionLabel = label;
      optionValue = value;
      optionDescription = description;
      optionSortIndex = sortIndex;
      optionNode = node;
      optionInternalType = internalType;
    }
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<SelectOption, string>, Unit, string, string, SelectOption>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }

  /// <summary>
  /// The registries are immutable F# maps keyed by string. Adding or replacing an entry produces a
  /// new map, which has to be passed to a new config.
  /// </summary>
  [Serializable]
  public sealed class TalvadexConfig {
    internal FSharpMap<string, NodeType> nodeTypeMap;
    internal FSharpMap<string, PortType> portTypeMap;
    internal FSharpMap<string, Control> controlMap;
    /// <summary>
    /// Typed as object. Resolvers likewise take their context as object, so callers must cast.
    /// </summary>
    internal object contextObject;
    internal FSharpMap<string, object> cacheMap;
    internal bool circularEnabled;
    public FSharpMap<string, NodeType> NodeTypes => nodeTypeMap;
    public FSharpMap<string, PortType> PortTypes => portTypeMap;
    public FSharpMap<string, Control> Controls => controlMap;
    public object Context => contextObject;
    public FSharpMap<string, object> Cache => cacheMap;
    public bool CircularBehavior => circularEnabled;
    public TalvadexConfig(FSharpMap<string, NodeType> nodeTypes, FSharpMap<string, PortType> portTypes, FSharpMap<string, Control> controls, object context, FSharpMap<string, object> cache, bool circularBehavior) {
      nodeTypeMap = nodeTypes;
      portTypeMap = portTypes;
      controlMap = controls;
      contextObject = context;
      cacheMap = cache;
      circularEnabled = circularBehavior;
    }
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<TalvadexConfig, string>, Unit, string, string, TalvadexConfig>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }

  /// <summary>
  /// Pairs a configuration with the two resolvers that compute port and node values.
  /// </summary>
  [Serializable]
  public sealed class TalvadexRootEngine {
    internal TalvadexConfig configValue;
    /// <summary>
    /// Curried: it takes the port type, then the control values keyed by name, then the context
    /// object, and yields the port's value as an untyped object.
    /// </summary>
    internal FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>> portResolverFunc;
    /// <summary>
    /// Same curried shape as NodeType.Resolver, but required here rather than optional.
    /// </summary>
    internal FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>> nodeResolverFunc;
    public TalvadexConfig Config => configValue;
    public FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>> PortResolver => portResolverFunc;
    public FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>> NodeResolver => nodeResolverFunc;
    public TalvadexRootEngine(TalvadexConfig config, FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>> portResolver, FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>> nodeResolver) {
      configValue = config;
      portResolverFunc = portResolver;
      nodeResolverFunc = nodeResolver;
    }
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<TalvadexRootEngine, string>, Unit, string, string, TalvadexRootEngine>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }
}
