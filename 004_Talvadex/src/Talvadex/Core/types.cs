/*
 * Defines the data model of a node-graph engine as record and union classes built on FSharp.Core
 * types. It covers node types with their ports and resolvers, port and node kinds, control values,
 * the placed nodes with their connections, and the config and root engine that carry the default
 * resolvers. Records take every value through the constructor and expose read-only properties.
 * Optional values are FSharpOption, where null means None. Union types keep an integer tag, and
 * cases with a payload are nested subclasses. Resolvers are curried FSharpFunc values, and the
 * static factories wrap plain .NET Func delegates with FuncConvert.FromFunc.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Thoth.Json.Net;

namespace Talvadex.Core {
  /// <summary>
  /// Describes one kind of node: its kind, label and description, whether it may be added or
  /// deleted, its input and output port types, and an optional width, sort position, root flag and
  /// resolver. Each private field is exposed by the property with the same position number in its
  /// CompilationMapping attribute.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class NodeType {
    internal string nodeId;
    internal TalvadexNodeType nodeKind;
    internal string labelText;
    internal string descriptionText;
    internal bool canAdd;
    internal bool canDelete;
    /// <summary>
    /// The constructor stores both port arrays as passed, without copying, so writes to the
    /// caller's array later show through Inputs and Outputs.
    /// </summary>
    internal PortType[] inputPorts;
    internal PortType[] outputPorts;
    /// <summary>
    /// These three are FSharpOption values, where null stands for None. Calling .Value on an absent
    /// one throws, so check FSharpOption&lt;T&gt;.get_IsSome(option) first.
    /// </summary>
    internal FSharpOption<double> initialWidthValue;
    internal FSharpOption<int> sortOrder;
    internal FSharpOption<bool> rootFlag;
    /// <summary>
    /// Curried: it takes the node, then that node's control values, then this NodeType, then a
    /// context object, and returns a map from string keys to objects. From C#,
    /// FSharpFunc.InvokeFast(f, node, values, nodeType, context) applies all four arguments at
    /// once. It has the same shape as TalvadexRootEngine.NodeResolver.
    /// </summary>
    internal FSharpOption<FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>>> resolverFunc;
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string Id => nodeId;
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public TalvadexNodeType Type => nodeKind;
    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public string Label => labelText;
    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public string Description => descriptionText;
    [CompilationMapping(SourceConstructFlags.Field, 4)]
    public bool Addable => canAdd;
    [CompilationMapping(SourceConstructFlags.Field, 5)]
    public bool Deletable => canDelete;
    [CompilationMapping(SourceConstructFlags.Field, 6)]
    public PortType[] Inputs => inputPorts;
    [CompilationMapping(SourceConstructFlags.Field, 7)]
    public PortType[] Outputs => outputPorts;
    [CompilationMapping(SourceConstructFlags.Field, 8)]
    public FSharpOption<double> InitialWidth => initialWidthValue;
    [CompilationMapping(SourceConstructFlags.Field, 9)]
    public FSharpOption<int> SortIndex => sortOrder;
    [CompilationMapping(SourceConstructFlags.Field, 10)]
    public FSharpOption<bool> Root => rootFlag;
    [CompilationMapping(SourceConstructFlags.Field, 11)]
    public FSharpOption<FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>>> Resolver => resolverFunc;
    /// <summary>
    /// Assigns every argument without checks. Null strings or arrays are kept as they are, and null
    /// for any option argument means None.
    /// </summary>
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
    /// <summary>
    /// A node type of its own kind, CustomNode of its id, whose ports are the values of the two
    /// maps and whose resolver the engine runs. The default-value factories are not kept.
    /// </summary>
    public static NodeType NewNodeType(string id, string label, FSharpMap<string, PortType> inputs, FSharpMap<string, PortType> outputs, Func<TalvadexNode, FSharpMap<string, ControlValue>, NodeType, object, FSharpMap<string, object>> resolver, params Func<ControlValue>[] defaultValues) =>
      new NodeType(id, TalvadexNodeType.NewCustomNode(id), label, null, true, true, SeqModule.ToArray(MapModule.Values(inputs)), SeqModule.ToArray(MapModule.Values(outputs)), null, null, null,
        FSharpOption<FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>>>.Some(FuncConvert.FromFunc(resolver)));
    /// <summary>
    /// "%+A" is F#'s structured formatting, which prints record fields by name. PrintFormatToString
    /// turns the format into a function that takes this record and returns the text, so nested
    /// ports and options are printed as well.
    /// </summary>
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<NodeType, string>, Unit, string, string, NodeType>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }

  /// <summary>
  /// A labelled choice whose Value is a plain string, the same type that ControlValue.SelectValue
  /// carries. It has an optional description, sort index, node type and internal type string.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class SelectOption {
    internal string optionLabel;
    internal string optionValue;
    internal FSharpOption<string> optionDescription;
    internal FSharpOption<int> optionSortIndex;
    /// <summary>
    /// Holding a whole NodeType means ToString prints that node type, with its ports, inside the
    /// option's text.
    /// </summary>
    internal FSharpOption<NodeType> optionNode;
    internal FSharpOption<string> optionInternalType;
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string Label => optionLabel;
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public string Value => optionValue;
    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public FSharpOption<string> Description => optionDescription;
    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public FSharpOption<int> SortIndex => optionSortIndex;
    [CompilationMapping(SourceConstructFlags.Field, 4)]
    public FSharpOption<NodeType> Node => optionNode;
    [CompilationMapping(SourceConstructFlags.Field, 5)]
    public FSharpOption<string> InternalType => optionInternalType;
    /// <summary>
    /// Label and value are stored as given. Null for any of the four option arguments means None.
    /// </summary>
    public SelectOption(string label, string value, FSharpOption<string> description, FSharpOption<int> sortIndex, FSharpOption<NodeType> node, FSharpOption<string> internalType) {
      optionLabel = label;
      optionValue = value;
      optionDescription = description;
      optionSortIndex = sortIndex;
      optionNode = node;
      optionInternalType = internalType;
    }
    /// <summary>
    /// Same structured printing as NodeType; absent options print as None and present ones as Some
    /// with their value.
    /// </summary>
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<SelectOption, string>, Unit, string, string, SelectOption>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }

  /// <summary>
  /// Bundles the registries, each keyed by a string, for node types, port types and controls. It
  /// also holds a context object, a cache of objects and a circular-behaviour flag. F# comparison
  /// on string keys is ordinal, so "Add" and "add" are two separate entries.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class TalvadexConfig {
    /// <summary>
    /// No code here forces a map key to equal the Id of the NodeType stored under it.
    /// </summary>
    internal FSharpMap<string, NodeType> nodeTypeMap;
    internal FSharpMap<string, PortType> portTypeMap;
    internal FSharpMap<string, Control> controlMap;
    /// <summary>
    /// Typed as object, like the last argument that both resolver shapes take.
    /// </summary>
    internal object contextObject;
    internal FSharpMap<string, object> cacheMap;
    internal bool circularEnabled;
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public FSharpMap<string, NodeType> NodeTypes => nodeTypeMap;
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public FSharpMap<string, PortType> PortTypes => portTypeMap;
    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public FSharpMap<string, Control> Controls => controlMap;
    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public object Context => contextObject;
    [CompilationMapping(SourceConstructFlags.Field, 4)]
    public FSharpMap<string, object> Cache => cacheMap;
    [CompilationMapping(SourceConstructFlags.Field, 5)]
    public bool CircularBehavior => circularEnabled;
    /// <summary>
    /// Stores all six values as given. An empty map can be passed as MapModule.Empty&lt;string,
    /// T&gt;().
    /// </summary>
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
  /// Pairs a config with two default resolvers: a port resolver that yields a single value, and a
  /// node resolver that yields a map of outputs.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class TalvadexRootEngine {
    internal TalvadexConfig configValue;
    /// <summary>
    /// Curried: port kind, then control values, then a context object, returning one object.
    /// FSharpFunc.InvokeFast(f, kind, values, context) applies all three at once.
    /// </summary>
    internal FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>> portResolverFunc;
    /// <summary>
    /// The same curried shape as NodeType.Resolver, but held directly rather than inside an option.
    /// </summary>
    internal FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>> nodeResolverFunc;
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public TalvadexConfig Config => configValue;
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>> PortResolver => portResolverFunc;
    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>> NodeResolver => nodeResolverFunc;
    /// <summary>
    /// Stores the config and both functions without checks.
    /// </summary>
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

  /// <summary>
  /// A control's value, one case per kind. The case classes are nested and hold their value as
  /// Item; Tag and Tags tell the cases apart without a type test.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public abstract class ControlValue {
    /// <summary>
    /// Each constant equals the UnionCase number on the matching factory and the first number in
    /// that case's Field mapping. For example, NewSelectValue("a").Tag is 3, so a switch on Tag can
    /// pick the case without a type test.
    /// </summary>
    public static class Tags {
      public const int NumberValue = 0;
      public const int TextValue = 1;
      public const int BooleanValue = 2;
      public const int SelectValue = 3;
      public const int MultiSelectValue = 4;
      public const int ObjectValue = 5;
    }
    /// <summary>
    /// Set once by the internal constructor. Only types in this assembly can derive from
    /// ControlValue, so the six nested classes are its cases.
    /// </summary>
    internal readonly int tagValue;
    internal ControlValue(int tag) {
      tagValue = tag;
    }
    public int Tag => tagValue;
    /// <summary>
    /// Only two cases have an Is property; for the others, compare Tag with the Tags constants.
    /// </summary>
    public bool IsNumberValue => tagValue == Tags.NumberValue;
    public bool IsObjectValue => tagValue == Tags.ObjectValue;
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    public static ControlValue NewNumberValue(double item) => new NumberValue(item);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    public static ControlValue NewTextValue(string item) => new TextValue(item);
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
    public static ControlValue NewBooleanValue(bool item) => new BooleanValue(item);
    [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
    public static ControlValue NewSelectValue(string item) => new SelectValue(item);
    /// <summary>
    /// The array is kept as given, so later writes to it change what Item returns.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
    public static ControlValue NewMultiSelectValue(string[] item) => new MultiSelectValue(item);
    /// <summary>
    /// Accepts any object, including null.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
    public static ControlValue NewObjectValue(object item) => new ObjectValue(item);
    [Serializable]
    public sealed class NumberValue : ControlValue {
      internal readonly double item;
      internal NumberValue(double item) : base(Tags.NumberValue) {
        this.item = item;
      }
      [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
      public double Item => item;
    }
    [Serializable]
    public sealed class TextValue : ControlValue {
      internal readonly string item;
      internal TextValue(string item) : base(Tags.TextValue) {
        this.item = item;
      }
      [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
      public string Item => item;
    }
    [Serializable]
    public sealed class BooleanValue : ControlValue {
      internal readonly bool item;
      internal BooleanValue(bool item) : base(Tags.BooleanValue) {
        this.item = item;
      }
      [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
      public bool Item => item;
    }
    [Serializable]
    public sealed class SelectValue : ControlValue {
      internal readonly string item;
      internal SelectValue(string item) : base(Tags.SelectValue) {
        this.item = item;
      }
      [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
      public string Item => item;
    }
    [Serializable]
    public sealed class MultiSelectValue : ControlValue {
      internal readonly string[] item;
      internal MultiSelectValue(string[] item) : base(Tags.MultiSelectValue) {
        this.item = item;
      }
      [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
      public string[] Item => item;
    }
    [Serializable]
    public sealed class ObjectValue : ControlValue {
      internal readonly object item;
      internal ObjectValue(object item) : base(Tags.ObjectValue) {
        this.item = item;
      }
      [CompilationMapping(SourceConstructFlags.Field, 5, 0)]
      public object Item => item;
    }
    /// <summary>
    /// Prints the case name followed by its payload, for example NumberValue 2.0 or TextValue "a".
    /// </summary>
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<ControlValue, string>, Unit, string, string, ControlValue>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }

  /// <summary>
  /// The kind of a node. AddNumbers is the one built-in kind; CustomNode is told apart by its
  /// name. ToString gives "AddNumbers" or CustomNode "name", the text that a saved graph holds.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public class TalvadexNodeType : IStructuralEquatable {
    /// <summary>
    /// AddNumbers is 0 and CustomNode is 1. Equality and hashing read these tags.
    /// </summary>
    public static class Tags {
      public const int AddNumbers = 0;
      public const int CustomNode = 1;
    }
    internal readonly int tagValue;
    internal TalvadexNodeType(int tag) {
      tagValue = tag;
    }
    public int Tag => tagValue;
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    public static TalvadexNodeType AddNumbers { get; } = new TalvadexNodeType(Tags.AddNumbers);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    public static TalvadexNodeType NewCustomNode(string item) => new CustomNode(item);
    [Serializable]
    public sealed class CustomNode : TalvadexNodeType {
      internal readonly string item;
      internal CustomNode(string item) : base(Tags.CustomNode) {
        this.item = item;
      }
      [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
      public string Item => item;
    }
    /// <summary>
    /// Tags must match first, then the names are compared with ordinal string.Equals. For
    /// AddNumbers both sides give null, so any two AddNumbers are equal. CustomNode "Adder" equals
    /// another CustomNode "Adder" but not CustomNode "adder".
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp) =>
      obj is TalvadexNodeType other && tagValue == other.tagValue && string.Equals((this as CustomNode)?.item, (other as CustomNode)?.item);
    /// <summary>
    /// The tag XORed with the name's hash. AddNumbers hashes to 0, and CustomNode with a null name
    /// hashes to 1. Equal values read the same tag and name, so they hash alike and work as
    /// dictionary or set keys.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp) => tagValue ^ ((this as CustomNode)?.item?.GetHashCode() ?? 0);
    /// <summary>
    /// Routes through the structural overload. Null, or an object of another type, fails the
    /// pattern test and gives false.
    /// </summary>
    public override bool Equals(object obj) => Equals(obj, LanguagePrimitives.GenericEqualityComparer);
    public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<TalvadexNodeType, string>, Unit, string, string, TalvadexNodeType>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }

  /// <summary>
  /// The kind of value a port carries; a connection is allowed when the target port lists the
  /// source port's kind. CustomPort is told apart by its id.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public class TalvadexPortType : IStructuralEquatable {
    /// <summary>
    /// Port kinds 0 to 5 carry no payload; only CustomPort (6) carries an id.
    /// </summary>
    public static class Tags {
      public const int NumberPort = 0;
      public const int TextPort = 1;
      public const int StringPort = 2;
      public const int BooleanPort = 3;
      public const int ContextPort = 4;
      public const int AnyPort = 5;
      public const int CustomPort = 6;
    }
    internal readonly int tagValue;
    internal TalvadexPortType(int tag) {
      tagValue = tag;
    }
    public int Tag => tagValue;
    /// <summary>
    /// Each payload-free kind is one shared instance, so Type == TalvadexPortType.NumberPort holds
    /// for it. CustomPort values need Equals.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    public static TalvadexPortType NumberPort { get; } = new TalvadexPortType(Tags.NumberPort);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    public static TalvadexPortType TextPort { get; } = new TalvadexPortType(Tags.TextPort);
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
    public static TalvadexPortType StringPort { get; } = new TalvadexPortType(Tags.StringPort);
    [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
    public static TalvadexPortType BooleanPort { get; } = new TalvadexPortType(Tags.BooleanPort);
    [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
    public static TalvadexPortType ContextPort { get; } = new TalvadexPortType(Tags.ContextPort);
    [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
    public static TalvadexPortType AnyPort { get; } = new TalvadexPortType(Tags.AnyPort);
    [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
    public static TalvadexPortType NewCustomPort(string item) => new CustomPort(item);
    /// <summary>
    /// These compare only the tag. IsCustomPort is true for every CustomPort whatever its id.
    /// </summary>
    public bool IsNumberPort => tagValue == Tags.NumberPort;
    public bool IsStringPort => tagValue == Tags.StringPort;
    public bool IsBooleanPort => tagValue == Tags.BooleanPort;
    public bool IsContextPort => tagValue == Tags.ContextPort;
    public bool IsAnyPort => tagValue == Tags.AnyPort;
    public bool IsCustomPort => tagValue == Tags.CustomPort;
    [Serializable]
    public sealed class CustomPort : TalvadexPortType {
      internal readonly string item;
      internal CustomPort(string item) : base(Tags.CustomPort) {
        this.item = item;
      }
      [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
      public string Item => item;
    }
    /// <summary>
    /// Same rule as node kinds: tags first, then ids by ordinal string.Equals. NumberPort (tag 0)
    /// never equals CustomPort "NumberPort" (tag 6), and CustomPort "money" equals any other
    /// CustomPort "money".
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp) =>
      obj is TalvadexPortType other && tagValue == other.tagValue && string.Equals((this as CustomPort)?.item, (other as CustomPort)?.item);
    /// <summary>
    /// Payload-free kinds hash to their tag, for example AnyPort to 5. CustomPort "x" hashes to 6
    /// XOR the hash of "x", and a null id gives 6.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp) => tagValue ^ ((this as CustomPort)?.item?.GetHashCode() ?? 0);
    public override bool Equals(object obj) => Equals(obj, LanguagePrimitives.GenericEqualityComparer);
    public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<TalvadexPortType, string>, Unit, string, string, TalvadexPortType>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }

  /// <summary>
  /// The fixed port names of the built-in nodes, labelled by App.PortLabels.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class PortName {
    /// <summary>
    /// Four payload-free cases numbered 0 to 3.
    /// </summary>
    public static class Tags {
      public const int Input = 0;
      public const int Num1Input = 1;
      public const int Num2Input = 2;
      public const int Sum = 3;
    }
    internal readonly int tagValue;
    internal PortName(int tag) {
      tagValue = tag;
    }
    public int Tag => tagValue;
    /// <summary>
    /// PortName does not override Equals, so values compare by reference. Each property returns the
    /// same single instance on every call, so values taken from these properties compare correctly.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    public static PortName Input { get; } = new PortName(Tags.Input);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    public static PortName Num1Input { get; } = new PortName(Tags.Num1Input);
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
    public static PortName Num2Input { get; } = new PortName(Tags.Num2Input);
    [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
    public static PortName Sum { get; } = new PortName(Tags.Sum);
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<PortName, string>, Unit, string, string, PortName>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }

  /// <summary>
  /// A control, keyed by its Id in TalvadexConfig.Controls.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class Control {
    /// <summary>
    /// Its only data is the id under which TalvadexConfig.Controls files it.
    /// </summary>
    internal string controlId;
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string Id => controlId;
    public Control(string id) {
      controlId = id;
    }
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<Control, string>, Unit, string, string, Control>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }

  /// <summary>
  /// Describes a port: its kind, name and display name, whether it may be deleted, a color, whether
  /// controls may be added, its controls, the kinds it accepts and an optional resolver.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class PortType {
    internal TalvadexPortType portKind;
    internal string portName;
    internal string displayText;
    internal bool canDelete;
    internal string colorText;
    internal bool canAddControl;
    /// <summary>
    /// Stored as passed, like AllowedConnections; neither array is copied.
    /// </summary>
    internal Control[] controlList;
    /// <summary>
    /// The kinds of source port that may connect to this port when it is an input.
    /// </summary>
    internal TalvadexPortType[] acceptedKinds;
    /// <summary>
    /// Curried like TalvadexRootEngine.PortResolver; None falls back to that one.
    /// </summary>
    internal FSharpOption<FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>>> resolverFunc;
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public TalvadexPortType Type => portKind;
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public string Name => portName;
    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public string DisplayName => displayText;
    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public bool CanDelete => canDelete;
    [CompilationMapping(SourceConstructFlags.Field, 4)]
    public string Color => colorText;
    [CompilationMapping(SourceConstructFlags.Field, 5)]
    public bool CanAddControl => canAddControl;
    [CompilationMapping(SourceConstructFlags.Field, 6)]
    public Control[] Controls => controlList;
    [CompilationMapping(SourceConstructFlags.Field, 7)]
    public TalvadexPortType[] AllowedConnections => acceptedKinds;
    [CompilationMapping(SourceConstructFlags.Field, 8)]
    public FSharpOption<FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>>> Resolver => resolverFunc;
    /// <summary>
    /// Assigns everything without checks. Null for resolver means None.
    /// </summary>
    public PortType(TalvadexPortType type, string name, string displayName, bool canDelete, string color, bool canAddControl, Control[] controls, TalvadexPortType[] acceptTypes, FSharpOption<FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>>> resolver) {
      portKind = type;
      portName = name;
      displayText = displayName;
      this.canDelete = canDelete;
      colorText = color;
      this.canAddControl = canAddControl;
      controlList = controls;
      acceptedKinds = acceptTypes;
      resolverFunc = resolver;
    }
    /// <summary>
    /// A port type of its own kind, CustomPort of its name, that accepts only that kind.
    /// </summary>
    public static PortType NewPortType(string name, string label, string description, Func<TalvadexPortType, FSharpMap<string, ControlValue>, object, object> resolver) {
      // The kind is built once and used both as Type and as the one accepted kind, so the port
      // matches itself by reference as well as by Equals.
      var kind = TalvadexPortType.NewCustomPort(name);
      // Not deletable, no color, no controls and controls cannot be added; description is not
      // used. A null resolver becomes None. Otherwise FuncConvert.FromFunc curries the
      // three-argument Func into the same shape the engine's PortResolver has.
      return new PortType(kind, name, label, false, null, false, new Control[0], new[] { kind }, resolver == null ? null : FSharpOption<FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>>>.Some(FuncConvert.FromFunc(resolver)));
    }
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<PortType, string>, Unit, string, string, PortType>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }

  /// <summary>
  /// One node of a graph. Connections are keyed by this node's input port and name the source
  /// node and its output port.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class TalvadexNode {
    internal string nodeId;
    internal TalvadexNodeType nodeKind;
    /// <summary>
    /// Width and position are doubles; the factory widens its float x and y into them.
    /// </summary>
    internal double widthValue;
    internal double xValue;
    internal double yValue;
    /// <summary>
    /// Each node carries its own control values, keyed by string. It is the map that a node
    /// resolver receives as its second argument.
    /// </summary>
    internal FSharpMap<string, ControlValue> inputValues;
    /// <summary>
    /// A key with no entry means that input has no links. An array allows several sources for one
    /// input.
    /// </summary>
    internal FSharpMap<string, TalvadexConnection[]> connectionMap;
    /// <summary>
    /// At most one nested node despite the plural property name. ToString prints it recursively
    /// inside this node's text.
    /// </summary>
    internal FSharpOption<TalvadexNode> childNode;
    internal FSharpOption<bool> rootFlag;
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string Id => nodeId;
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public TalvadexNodeType Type => nodeKind;
    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public double Width => widthValue;
    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public double X => xValue;
    [CompilationMapping(SourceConstructFlags.Field, 4)]
    public double Y => yValue;
    [CompilationMapping(SourceConstructFlags.Field, 5)]
    public FSharpMap<string, ControlValue> InputData => inputValues;
    [CompilationMapping(SourceConstructFlags.Field, 6)]
    public FSharpMap<string, TalvadexConnection[]> Connections => connectionMap;
    [CompilationMapping(SourceConstructFlags.Field, 7)]
    public FSharpOption<TalvadexNode> Children => childNode;
    [CompilationMapping(SourceConstructFlags.Field, 8)]
    public FSharpOption<bool> Root => rootFlag;
    /// <summary>
    /// Stores every value as given. Null for children or root means None.
    /// </summary>
    public TalvadexNode(string id, TalvadexNodeType type, double width, double x, double y, FSharpMap<string, ControlValue> inputData, FSharpMap<string, TalvadexConnection[]> connections, FSharpOption<TalvadexNode> children, FSharpOption<bool> root) {
      nodeId = id;
      nodeKind = type;
      widthValue = width;
      xValue = x;
      yValue = y;
      inputValues = inputData;
      connectionMap = connections;
      childNode = children;
      rootFlag = root;
    }
    /// <summary>
    /// A node of the given node type at (x, y), with no connections.
    /// </summary>
    public static TalvadexNode NewTalvadexNode(string id, NodeType nodeType, float x, float y, FSharpMap<string, ControlValue> inputData) =>
      new TalvadexNode(id, nodeType.Type, 0.0, x, y, inputData, MapModule.Empty<string, TalvadexConnection[]>(), null, null);
    /// <summary>
    /// Nested Children and the arrays in Connections are printed in full as part of this text.
    /// </summary>
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<TalvadexNode, string>, Unit, string, string, TalvadexNode>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }

  /// <summary>
  /// The source end of a link: the node it comes from and that node's output port.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class TalvadexConnection {
    /// <summary>
    /// Together these name the upstream end of a link. For example, if node "b" has Connections
    /// with "in" mapped to [ ("a", "out") ], then b's input "in" is fed from node a's output "out".
    /// </summary>
    internal string sourceNodeId;
    internal string sourcePortName;
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string NodeId => sourceNodeId;
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public string PortName => sourcePortName;
    /// <summary>
    /// Both strings are stored unchecked. Nothing here confirms that the node or port exists.
    /// </summary>
    public TalvadexConnection(string nodeId, string portName) {
      sourceNodeId = nodeId;
      sourcePortName = portName;
    }
    public override string ToString() {
      var format = new PrintfFormat<FSharpFunc<TalvadexConnection, string>, Unit, string, string, TalvadexConnection>("%+A");
      return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
    }
  }
}
