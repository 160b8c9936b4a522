/*
 * Converts a graph of TalvadexNode values to and from JSON text with Thoth.Json.Net. exportGraph
 * turns each node into a NodeJson record and wraps them in a GraphJson with version "1.0".
 * importGraph decodes that record, looks up each node's type name in a caller-supplied map of
 * NodeType values, and rebuilds the nodes keyed by Id. encodeNode and encodeConnection produce a
 * JToken for a single value by encoding it to text and parsing it back, while decodeNode returns
 * an object decoder whose NodeBuilder reads the same field names. Control values travel as a type
 * tag plus text, and the many small closure classes compose the Thoth decoders for each tag. The
 * three record classes carry structural equality, ordering and hashing over their fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;
using Thoth.Json.Net;

namespace Talvadex.Core
{
    using DecodeError = Tuple<string, ErrorReason>;
    using StringDecoderFunc = FSharpFunc<string, FSharpFunc<JToken, FSharpResult<string, Tuple<string, ErrorReason>>>>;
    using ControlValueDecoderFunc = FSharpFunc<string, FSharpFunc<JToken, FSharpResult<ControlValue, Tuple<string, ErrorReason>>>>;

    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class GraphSerialization
    {
        /// <summary>
        /// Returns the decoder held in App.Decoders. NodeBuilder passes it to Decode.dict to read
        /// each property of a node's InputData object into a ControlValue.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        internal static ControlValueDecoderFunc decodeControlValue
        {
            get
            {
                return App.Decoders.ControlValueDecoder;
            }
        }

        /// <summary>
        /// Builds the JToken for one connection by serializing a ConnectionJson with the Auto
        /// encoder, without indentation, and parsing that text straight back. The token comes from
        /// the same Auto encoding that exportGraph uses, so its field names are the ones
        /// ConnectionBuilder reads.
        /// </summary>
        internal static JToken encodeConnection(TalvadexConnection conn)
        {
            GraphSerialization.ConnectionJson connectionJson = new GraphSerialization.ConnectionJson(conn.NodeId, conn.PortName);
            string text = Encode.Auto.toString<GraphSerialization.ConnectionJson>(0, connectionJson, null, null, null);
            // Decode.fromString parses the text and runs ConnectionTokenPassthrough on the root
            // token. That decoder accepts anything, so an Error here can only come from text that
            // fails to parse.
            FSharpResult<JToken, string> result = Decode.fromString<JToken>(GraphSerialization.ConnectionTokenPassthrough.Instance, text);
            if (result.IsError)
            {
                // Operators.Failure makes a plain exception carrying the message, so a failure
                // reaches the caller as an exception rather than as a result value.
                throw Operators.Failure(result.ErrorValue);
            }
            return result.ResultValue;
        }

        /// <summary>
        /// Also taken from App.Decoders. NodeBuilder wraps it in ConnectionArrayDecoder so that
        /// each port's array of connections is decoded element by element.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        internal static FSharpFunc<string, FSharpFunc<JToken, FSharpResult<TalvadexConnection, DecodeError>>> decodeConnection
        {
            get
            {
                return App.Decoders.ConnectionDecoder;
            }
        }

        /// <summary>
        /// Produces the JToken for a single node by the same text round trip as encodeConnection.
        /// Each input value goes through ControlValueEncoder and becomes a Type tag with Value
        /// text. Each port's connection array becomes ConnectionJson records. X, Y, Width and Root
        /// are copied unchanged.
        /// </summary>
        internal static JToken encodeNode(TalvadexNode node)
        {
            string id = node.Id;
            // The type is written by name. importGraph and NodeBuilder match it back against
            // NodeType.Type.ToString(), so both sides must print the type the same way for the
            // name to resolve.
            string type = node.Type.ToString();
            double x = node.X;
            double y = node.Y;
            double width = node.Width;
            FSharpMap<string, ControlValue> inputData = node.InputData;
            // MapModule.Map keeps every key and replaces each value. ControlValueEncoder receives
            // the key as well but builds its result from the value alone.
            FSharpMap<string, GraphSerialization.ControlValueJson> inputValues = MapModule.Map<string, ControlValue, GraphSerialization.ControlValueJson>(GraphSerialization.ControlValueEncoder.Instance, inputData);
            FSharpMap<string, TalvadexConnection[]> connections = node.Connections;
            // node.Root is carried as an option. A node without the flag is written as None and
            // comes back as None, not as false.
            GraphSerialization.NodeJson nodeJson = new GraphSerialization.NodeJson(id, type, x, y, width, inputValues, MapModule.Map<string, TalvadexConnection[], GraphSerialization.ConnectionJson[]>(GraphSerialization.ConnectionListEncoder.Instance, connections), node.Root);
            string text = Encode.Auto.toString<GraphSerialization.NodeJson>(0, nodeJson, null, null, null);
            FSharpResult<JToken, string> result = Decode.fromString<JToken>(GraphSerialization.NodeTokenPassthrough.Instance, text);
            if (result.IsError)
            {
                throw Operators.Failure(result.ErrorValue);
            }
            return result.ResultValue;
        }

        /// <summary>
        /// Returns a decoder, not a value. The nodeTypes map is captured in the NodeBuilder, so
        /// each node's Type name is resolved when the decoder runs. The decoder expects the object
        /// shape that encodeNode produces.
        /// </summary>
        internal static FSharpFunc<string, FSharpFunc<JToken, FSharpResult<TalvadexNode, DecodeError>>> decodeNode(FSharpMap<string, NodeType> nodeTypes)
        {
            return new GraphSerialization.NodeObjectDecoder(new GraphSerialization.NodeBuilder(nodeTypes));
        }

        /// <summary>
        /// Serializes the whole graph as a GraphJson with version "1.0" and four-space indentation.
        /// Only the map's values are written, not its keys, and importGraph rebuilds the keys from
        /// each node's Id. An empty map yields an empty Nodes array.
        /// </summary>
        public static string exportGraph(FSharpMap<string, TalvadexNode> nodes)
        {
            // F# maps enumerate in ascending key order. With keys "b" and "a", node "a" comes
            // first in the Nodes array.
            ICollection<TalvadexNode> values = MapModule.Values<string, TalvadexNode>(nodes);
            TalvadexNode[] nodeArray = SeqModule.ToArray<TalvadexNode>(values);
            GraphSerialization.NodeJson[] nodeJsons = new GraphSerialization.NodeJson[nodeArray.Length];
            // Each NodeJson is built field by field as in encodeNode. The records are collected
            // into an array so that the whole graph is encoded in one Encode.Auto call.
            for (int i = 0; i < nodeJsons.Length; i++)
            {
                TalvadexNode n = nodeArray[i];
                string id = n.Id;
                string type = n.Type.ToString();
                double x = n.X;
                double y = n.Y;
                double width = n.Width;
                FSharpMap<string, ControlValue> inputData = n.InputData;
                // The export path uses its own encoder instances; its value encoder shares
                // ControlValueEncoder's body, so export output matches encodeNode.
                FSharpMap<string, GraphSerialization.ControlValueJson> inputValues = MapModule.Map<string, ControlValue, GraphSerialization.ControlValueJson>(GraphSerialization.ControlValueExportEncoder.Instance, inputData);
                FSharpMap<string, TalvadexConnection[]> connections = n.Connections;
                // The argument order here is id, type, x, y, width, which matches NodeJson, not
                // TalvadexNode.
                nodeJsons[i] = new GraphSerialization.NodeJson(id, type, x, y, width, inputValues, MapModule.Map<string, TalvadexConnection[], GraphSerialization.ConnectionJson[]>(GraphSerialization.ConnectionListExportEncoder.Instance, connections), n.Root);
            }
            // The version text is written on every export. importGraph decodes it along with the
            // rest of the record but never checks it.
            GraphSerialization.GraphJson graphJson = new GraphSerialization.GraphJson(nodeJsons, "1.0");
            // An indent of 4 makes the export readable. encodeNode and encodeConnection pass 0
            // because their text is only parsed back at once.
            return Encode.Auto.toString<GraphSerialization.GraphJson>(4, graphJson, null, null, null);
        }

        /// <summary>
        /// Reads text written by exportGraph and returns the nodes keyed by Id. Any of three
        /// problems throws, so the caller gets either the whole graph or an exception: a decode
        /// error, a null Nodes array, or a node whose Type names no entry in nodeTypes.
        /// CompilationArgumentCounts marks the two parameters as separate curried groups for F#
        /// callers.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        public static FSharpMap<string, TalvadexNode> importGraph(string json, FSharpMap<string, NodeType> nodeTypes)
        {
            // Decode.Auto builds its decoder from the GraphJson type itself, so the accepted shape
            // is the one that exportGraph's Encode.Auto writes for the same type.
            FSharpResult<GraphSerialization.GraphJson, string> result = Decode.Auto.fromString<GraphSerialization.GraphJson>(json, null, null);
            if (result.IsError)
            {
                throw Operators.Failure("Failed to decode graph: " + result.ErrorValue);
            }
            GraphSerialization.NodeJson[] nodeJsons = result.ResultValue.NodeList;
            // A null NodeList is rejected with ArgumentNullException before the loop reads its
            // Length.
            if (nodeJsons == null)
            {
                throw new ArgumentNullException("array");
            }
            // entries is filled in the same order as the Nodes array. OfArray adds the entries in
            // turn, so if two nodes share an Id, the later one in the text replaces the earlier
            // one.
            Tuple<string, TalvadexNode>[] entries = new Tuple<string, TalvadexNode>[nodeJsons.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                GraphSerialization.NodeJson n = nodeJsons[i];
                // Each node scans every node type. With N nodes and T types the lookups cost up to
                // N times T name comparisons, and the first type in key order whose printed name
                // matches wins.
                ICollection<NodeType> values = MapModule.Values<string, NodeType>(nodeTypes);
                FSharpOption<NodeType> found = SeqModule.TryFind<NodeType>(new GraphSerialization.NodeTypeMatcher(n), values);
                // TryFind returns None, which is null at runtime, when no type's name equals the
                // node's Type string. For a Type of "Foo" the message reads "Node type Foo not
                // found".
                if (found == null)
                {
                    throw Operators.Failure("Node type " + n.NodeType + " not found");
                }
                NodeType nodeType = found.Value;
                string id = n.NodeId;
                // Only the Type of the matched NodeType is kept. The node stores that registered
                // value, not the string read from JSON.
                TalvadexNodeType type = nodeType.Type;
                double width = n.NodeWidth;
                double x = n.PositionX;
                double y = n.PositionY;
                FSharpMap<string, GraphSerialization.ControlValueJson> inputValues = n.InputValues;
                // Each stored Type/Value pair is turned back into a ControlValue. An unknown tag
                // or unparsable text throws from ControlValueJsonDecoder and aborts the whole
                // import.
                FSharpMap<string, ControlValue> inputData = MapModule.Map<string, GraphSerialization.ControlValueJson, ControlValue>(GraphSerialization.ControlValueJsonDecoder.Instance, inputValues);
                FSharpMap<string, GraphSerialization.ConnectionJson[]> connectionMap = n.ConnectionMap;
                // The TalvadexNode constructor takes width before x and y, while NodeJson takes x,
                // y, width. Keep the argument order when editing either side.
                TalvadexNode talvadexNode = new TalvadexNode(id, type, width, x, y, inputData, MapModule.Map<string, GraphSerialization.ConnectionJson[], TalvadexConnection[]>(GraphSerialization.ConnectionJsonArrayDecoder.Instance, connectionMap), null, n.RootFlag);
                // The map key is the node's own Id, so every key in the returned map equals the Id
                // of the node it holds.
                entries[i] = new Tuple<string, TalvadexNode>(n.NodeId, talvadexNode);
            }
            return MapModule.OfArray<string, TalvadexNode>(entries);
        }

        /// <summary>
        /// Ordering helper for NodeJson's fields. Ordinary values return -1, 1 or 0 from the plain
        /// operators. When x or y is NaN, all three tests are false and the comparison falls back
        /// to F# generic comparison with the given comparer. Example: CompareFloats(c, 1.5, 2.0)
        /// returns -1 at the first test.
        /// </summary>
        private static int CompareFloats(IComparer comp, double x, double y)
        {
            if (x < y)
            {
                return -1;
            }
            if (x > y)
            {
                return 1;
            }
            if (x == y)
            {
                return 0;
            }
            // Reached only when a NaN is involved. Where NaN sorts then depends on the IComparer
            // the caller passed in.
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, x, y);
        }

        /// <summary>
        /// Equality used by Equals(NodeJson). It behaves like == except that two NaN values count
        /// as equal, so a node with NaN coordinates equals itself. Example: FloatsEqual(NaN, NaN)
        /// passes the x != x test and returns true because y == y is false. FloatsEqual(NaN, 1.0)
        /// returns false.
        /// </summary>
        private static bool FloatsEqual(double x, double y)
        {
            if (x == y)
            {
                return true;
            }
            // x != x holds only when x is NaN.
            if (x != x)
            {
                return !(y == y);
            }
            return false;
        }

        /// <summary>
        /// Wire form of one control value: a type tag plus the value as text, so every kind,
        /// numbers and booleans included, is stored as a JSON string. ControlValueEncoder fills it
        /// and ControlValueJsonDecoder reads it back. Equality, ordering and hashing all work on
        /// the two strings with ordinal semantics.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
        internal sealed class ControlValueJson : IEquatable<ControlValueJson>, IStructuralEquatable, IComparable<ControlValueJson>, IComparable, IStructuralComparable
        {
            internal string ControlType;
            internal string ValueText;

            internal ControlValueJson(string type, string value)
            {
                this.ControlType = type;
                this.ValueText = value;
            }

            [CompilationMapping(SourceConstructFlags.Field, 0)]
            internal string Type
            {
                get
                {
                    return this.ControlType;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 1)]
            internal string Value
            {
                get
                {
                    return this.ValueText;
                }
            }

            /// <summary>
            /// %+A is F# structured formatting, which prints the record with its field names. It is
            /// meant for diagnostics, not for the JSON form.
            /// </summary>
            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ControlValueJson, string>>(new PrintfFormat<FSharpFunc<ControlValueJson, string>, Unit, string, string, ControlValueJson>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Orders by tag first, then by value text, both ordinal. A null argument sorts before
            /// this instance, so the result is 1. Example: ("number","2") against ("text","1") is
            /// negative from the tags alone, because 'n' sorts before 't'.
            /// </summary>
            public int CompareTo(ControlValueJson obj)
            {
                if (obj is null)
                {
                    return 1;
                }
                int num = string.CompareOrdinal(this.ControlType, obj.ControlType);
                if (num != 0)
                {
                    return num;
                }
                return string.CompareOrdinal(this.ValueText, obj.ValueText);
            }

            /// <summary>
            /// A non-null argument of another type throws InvalidCastException at the cast. A null
            /// argument casts to null, and the call returns 1.
            /// </summary>
            public int CompareTo(object obj)
            {
                return this.CompareTo((ControlValueJson)obj);
            }

            /// <summary>
            /// Same order as CompareTo(ControlValueJson). The comparer is never consulted because
            /// both fields are strings.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                ControlValueJson controlValueJson = (ControlValueJson)obj;
                if (controlValueJson is null)
                {
                    return 1;
                }
                int num = string.CompareOrdinal(this.ControlType, controlValueJson.ControlType);
                if (num != 0)
                {
                    return num;
                }
                return string.CompareOrdinal(this.ValueText, controlValueJson.ValueText);
            }

            /// <summary>
            /// Folds the field hashes from the last field to the first. Each step adds the field's
            /// hash, the running value shifted left by 6, the running value shifted right by 2, and
            /// a fixed constant. Starting from 0, the first step is just the constant plus the
            /// ValueText hash. A null string contributes 0. comp is ignored, which stays consistent
            /// with the ordinal string equality used by Equals.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int num = 0;
                num = -1640531527 + ((this.ValueText == null ? 0 : this.ValueText.GetHashCode()) + ((num << 6) + (num >> 2)));
                num = -1640531527 + ((this.ControlType == null ? 0 : this.ControlType.GetHashCode()) + ((num << 6) + (num >> 2)));
                return num;
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Reached through Equals(object, IEqualityComparer) for IStructuralEquatable. It
            /// compares exactly as Equals(ControlValueJson) does and ignores comp.
            /// </summary>
            internal bool Equals(ControlValueJson obj, IEqualityComparer comp)
            {
                if (obj is null)
                {
                    return false;
                }
                return string.Equals(this.ControlType, obj.ControlType) && string.Equals(this.ValueText, obj.ValueText);
            }

            /// <summary>
            /// Returns false for null or for any object that is not a ControlValueJson, instead of
            /// throwing.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                ControlValueJson controlValueJson = obj as ControlValueJson;
                if (!(controlValueJson is null))
                {
                    return this.Equals(controlValueJson, comp);
                }
                return false;
            }

            public bool Equals(ControlValueJson obj)
            {
                if (obj is null)
                {
                    return false;
                }
                return string.Equals(this.ControlType, obj.ControlType) && string.Equals(this.ValueText, obj.ValueText);
            }

            /// <summary>
            /// The object overload delegates to the typed Equals, so Equals and GetHashCode agree
            /// for dictionary and set use.
            /// </summary>
            public override bool Equals(object obj)
            {
                ControlValueJson controlValueJson = obj as ControlValueJson;
                if (!(controlValueJson is null))
                {
                    return this.Equals(controlValueJson);
                }
                return false;
            }
        }

        /// <summary>
        /// Decoder that accepts any JSON token and returns it unchanged as an Ok result.
        /// </summary>
        [Serializable]
        internal sealed class RawValueDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<JToken, DecodeError>>
        {
            internal RawValueDecoder()
            {
            }

            public override FSharpResult<JToken, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.value<string, JToken, DecodeError>(path, token);
            }

            internal static readonly RawValueDecoder Instance = new RawValueDecoder();
        }

        /// <summary>
        /// Reads a JSON string. Any other token kind yields a decode error that names the path.
        /// </summary>
        [Serializable]
        internal sealed class StringDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            internal StringDecoder()
            {
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@string(path, token);
            }

            internal static readonly StringDecoder Instance = new StringDecoder();
        }

        /// <summary>
        /// Pairs a field name with a string decoder. Decode.field looks up fieldName on the object
        /// at path and runs decoder on it, so a missing field or a non-string value becomes an
        /// Error.
        /// </summary>
        [Serializable]
        internal sealed class StringFieldDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            public string fieldName;
            public StringDecoderFunc decoder;

            internal StringFieldDecoder(string fieldName, StringDecoderFunc decoder)
            {
                this.fieldName = fieldName;
                this.decoder = decoder;
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.@field<string>(this.fieldName, this.decoder, path, value);
            }
        }

        /// <summary>
        /// Reads the Value content for number control values. The number arrives as a JSON string
        /// and NumberParser converts it later.
        /// </summary>
        [Serializable]
        internal sealed class ValueStringDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            internal ValueStringDecoder()
            {
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@string(path, token);
            }

            internal static readonly ValueStringDecoder Instance = new ValueStringDecoder();
        }

        /// <summary>
        /// Field reader for number values. ControlValueDecoderFactory builds it with "Value" as the
        /// field name and ValueStringDecoder as the inner decoder.
        /// </summary>
        [Serializable]
        internal sealed class NumberValueField : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            public string fieldName;
            public StringDecoderFunc decoder;

            internal NumberValueField(string fieldName, StringDecoderFunc decoder)
            {
                this.fieldName = fieldName;
                this.decoder = decoder;
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.@field<string>(this.fieldName, this.decoder, path, value);
            }
        }

        /// <summary>
        /// Removes every underscore, then parses with NumberStyles.Float in the invariant culture,
        /// so a dot is the decimal separator and exponents are allowed. Example: "1_250.5" becomes
        /// "1250.5" and parses to 1250.5, and "1e3" gives 1000. This style does not allow group
        /// separators, so "1,000" throws FormatException.
        /// </summary>
        [Serializable]
        internal sealed class NumberParser : FSharpFunc<string, double>
        {
            internal NumberParser()
            {
            }

            public override double Invoke(string value)
            {
                // A null value skips Replace and goes straight to double.Parse, which throws
                // ArgumentNullException.
                string text = value == null ? null : value.Replace("_", "");
                return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            internal static readonly NumberParser Instance = new NumberParser();
        }

        /// <summary>
        /// Wraps an already parsed double as the NumberValue case.
        /// </summary>
        [Serializable]
        internal sealed class NumberControlValueFactory : FSharpFunc<double, ControlValue>
        {
            internal NumberControlValueFactory()
            {
            }

            public override ControlValue Invoke(double item)
            {
                return ControlValue.NewNumberValue(item);
            }

            internal static readonly NumberControlValueFactory Instance = new NumberControlValueFactory();
        }

        /// <summary>
        /// Runs parse and then create, so the text "2.5" becomes NumberValue 2.5. An exception
        /// thrown by parse passes straight out of Invoke.
        /// </summary>
        [Serializable]
        internal sealed class NumberParsingControlValue : FSharpFunc<string, ControlValue>
        {
            public FSharpFunc<string, double> parse;
            public FSharpFunc<double, ControlValue> create;

            internal NumberParsingControlValue(FSharpFunc<string, double> parse, FSharpFunc<double, ControlValue> create)
            {
                this.parse = parse;
                this.create = create;
            }

            public override ControlValue Invoke(string x)
            {
                return this.create.Invoke(this.parse.Invoke(x));
            }
        }

        /// <summary>
        /// Runs ValueDecoder to get the Value text and maps it through ctor with Decode.map. An
        /// error from ValueDecoder is returned as it is, and ctor is not called.
        /// </summary>
        [Serializable]
        internal sealed class NumberControlValueDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<ControlValue, DecodeError>>
        {
            public FSharpFunc<string, ControlValue> ctor;
            public StringDecoderFunc ValueDecoder;

            internal NumberControlValueDecoder(FSharpFunc<string, ControlValue> ctor, StringDecoderFunc valueDecoder)
            {
                this.ctor = ctor;
                this.ValueDecoder = valueDecoder;
            }

            public override FSharpResult<ControlValue, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.map<string, ControlValue>(this.ctor, this.ValueDecoder, path, value);
            }
        }

        /// <summary>
        /// Reads a text control's Value as a JSON string. A number or a null there is a decode
        /// error, not an empty text.
        /// </summary>
        [Serializable]
        internal sealed class TextValueDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            internal TextValueDecoder()
            {
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@string(path, token);
            }

            internal static readonly TextValueDecoder Instance = new TextValueDecoder();
        }

        /// <summary>
        /// Field reader for text values. The factory builds it with "Value" and TextValueDecoder.
        /// </summary>
        [Serializable]
        internal sealed class TextValueField : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            public string fieldName;
            public StringDecoderFunc decoder;

            internal TextValueField(string fieldName, StringDecoderFunc decoder)
            {
                this.fieldName = fieldName;
                this.decoder = decoder;
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.@field<string>(this.fieldName, this.decoder, path, value);
            }
        }

        /// <summary>
        /// Text values need no conversion: the decoded string becomes TextValue directly.
        /// </summary>
        [Serializable]
        internal sealed class TextControlValueFactory : FSharpFunc<string, ControlValue>
        {
            internal TextControlValueFactory()
            {
            }

            public override ControlValue Invoke(string item)
            {
                return ControlValue.NewTextValue(item);
            }

            internal static readonly TextControlValueFactory Instance = new TextControlValueFactory();
        }

        /// <summary>
        /// Maps the Value string through TextControlValueFactory. No parsing happens in between, so
        /// any string is accepted.
        /// </summary>
        [Serializable]
        internal sealed class TextControlValueDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<ControlValue, DecodeError>>
        {
            public FSharpFunc<string, ControlValue> ctor;
            public StringDecoderFunc ValueDecoder;

            internal TextControlValueDecoder(FSharpFunc<string, ControlValue> ctor, StringDecoderFunc valueDecoder)
            {
                this.ctor = ctor;
                this.ValueDecoder = valueDecoder;
            }

            public override FSharpResult<ControlValue, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.map<string, ControlValue>(this.ctor, this.ValueDecoder, path, value);
            }
        }

        /// <summary>
        /// Boolean control values are stored as the strings True or False, so the Value field is
        /// read as a string. A JSON true in that field is a decode error.
        /// </summary>
        [Serializable]
        internal sealed class BooleanTextDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            internal BooleanTextDecoder()
            {
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@string(path, token);
            }

            internal static readonly BooleanTextDecoder Instance = new BooleanTextDecoder();
        }

        /// <summary>
        /// Field reader for boolean values. The factory builds it with "Value" and
        /// BooleanTextDecoder.
        /// </summary>
        [Serializable]
        internal sealed class BooleanValueField : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            public string fieldName;
            public StringDecoderFunc decoder;

            internal BooleanValueField(string fieldName, StringDecoderFunc decoder)
            {
                this.fieldName = fieldName;
                this.decoder = decoder;
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.@field<string>(this.fieldName, this.decoder, path, value);
            }
        }

        /// <summary>
        /// bool.Parse accepts True or False in any letter case, with surrounding white space.
        /// ControlValueEncoder writes bool.ToString(), which gives "True" or "False", so exported
        /// values parse back. Other text, such as "1" or "yes", throws FormatException.
        /// </summary>
        [Serializable]
        internal sealed class BooleanParser : FSharpFunc<string, bool>
        {
            internal BooleanParser()
            {
            }

            public override bool Invoke(string value)
            {
                return bool.Parse(value);
            }

            internal static readonly BooleanParser Instance = new BooleanParser();
        }

        /// <summary>
        /// Wraps a parsed bool as the BooleanValue case.
        /// </summary>
        [Serializable]
        internal sealed class BooleanControlValueFactory : FSharpFunc<bool, ControlValue>
        {
            internal BooleanControlValueFactory()
            {
            }

            public override ControlValue Invoke(bool item)
            {
                return ControlValue.NewBooleanValue(item);
            }

            internal static readonly BooleanControlValueFactory Instance = new BooleanControlValueFactory();
        }

        /// <summary>
        /// Runs parse and then create, so "false" becomes BooleanValue false. A FormatException
        /// from parse passes straight through.
        /// </summary>
        [Serializable]
        internal sealed class BooleanControlValueParser : FSharpFunc<string, ControlValue>
        {
            public FSharpFunc<string, bool> parse;
            public FSharpFunc<bool, ControlValue> create;

            internal BooleanControlValueParser(FSharpFunc<string, bool> parse, FSharpFunc<bool, ControlValue> create)
            {
                this.parse = parse;
                this.create = create;
            }

            public override ControlValue Invoke(string x)
            {
                return this.create.Invoke(this.parse.Invoke(x));
            }
        }

        /// <summary>
        /// Maps the Value string through the boolean parser once the string has been decoded. A
        /// non-string Value stops at the decode step.
        /// </summary>
        [Serializable]
        internal sealed class BooleanControlValueDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<ControlValue, DecodeError>>
        {
            public FSharpFunc<string, ControlValue> ctor;
            public StringDecoderFunc ValueDecoder;

            internal BooleanControlValueDecoder(FSharpFunc<string, ControlValue> ctor, StringDecoderFunc valueDecoder)
            {
                this.ctor = ctor;
                this.ValueDecoder = valueDecoder;
            }

            public override FSharpResult<ControlValue, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.map<string, ControlValue>(this.ctor, this.ValueDecoder, path, value);
            }
        }

        /// <summary>
        /// Select values are plain strings, read and wrapped without any parsing.
        /// </summary>
        [Serializable]
        internal sealed class SelectValueDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            internal SelectValueDecoder()
            {
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@string(path, token);
            }

            internal static readonly SelectValueDecoder Instance = new SelectValueDecoder();
        }

        /// <summary>
        /// Field reader for select values. The factory builds it with "Value" and
        /// SelectValueDecoder.
        /// </summary>
        [Serializable]
        internal sealed class SelectValueField : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            public string fieldName;
            public StringDecoderFunc decoder;

            internal SelectValueField(string fieldName, StringDecoderFunc decoder)
            {
                this.fieldName = fieldName;
                this.decoder = decoder;
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.@field<string>(this.fieldName, this.decoder, path, value);
            }
        }

        /// <summary>
        /// The chosen option's text becomes SelectValue unchanged.
        /// </summary>
        [Serializable]
        internal sealed class SelectControlValueFactory : FSharpFunc<string, ControlValue>
        {
            internal SelectControlValueFactory()
            {
            }

            public override ControlValue Invoke(string item)
            {
                return ControlValue.NewSelectValue(item);
            }

            internal static readonly SelectControlValueFactory Instance = new SelectControlValueFactory();
        }

        /// <summary>
        /// Maps the Value string straight to SelectValue through SelectControlValueFactory.
        /// </summary>
        [Serializable]
        internal sealed class SelectControlValueDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<ControlValue, DecodeError>>
        {
            public FSharpFunc<string, ControlValue> ctor;
            public StringDecoderFunc ValueDecoder;

            internal SelectControlValueDecoder(FSharpFunc<string, ControlValue> ctor, StringDecoderFunc valueDecoder)
            {
                this.ctor = ctor;
                this.ValueDecoder = valueDecoder;
            }

            public override FSharpResult<ControlValue, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.map<string, ControlValue>(this.ctor, this.ValueDecoder, path, value);
            }
        }

        /// <summary>
        /// A multiSelect's Value holds a JSON array serialized into a string. This first step reads
        /// only the outer string.
        /// </summary>
        [Serializable]
        internal sealed class MultiSelectValueDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            internal MultiSelectValueDecoder()
            {
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@string(path, token);
            }

            internal static readonly MultiSelectValueDecoder Instance = new MultiSelectValueDecoder();
        }

        /// <summary>
        /// Field reader for multiSelect values. The factory builds it with "Value" and
        /// MultiSelectValueDecoder.
        /// </summary>
        [Serializable]
        internal sealed class MultiSelectValueField : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            public string fieldName;
            public StringDecoderFunc decoder;

            internal MultiSelectValueField(string fieldName, StringDecoderFunc decoder)
            {
                this.fieldName = fieldName;
                this.decoder = decoder;
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.@field<string>(this.fieldName, this.decoder, path, value);
            }
        }

        /// <summary>
        /// Second step for multiSelect: decodes the inner text as a string array. Example: a field
        /// holding the text ["a","b"] yields MultiSelectValue of "a" and "b". Text that is not a
        /// JSON array of strings makes Decode.Auto return Error, and that error is thrown as a
        /// failure from inside the map.
        /// </summary>
        [Serializable]
        internal sealed class MultiSelectControlValueParser : FSharpFunc<string, ControlValue>
        {
            internal MultiSelectControlValueParser()
            {
            }

            public override ControlValue Invoke(string s)
            {
                FSharpResult<string[], string> result = Decode.Auto.fromString<string[]>(s, null, null);
                if (result.IsError)
                {
                    throw Operators.Failure(result.ErrorValue);
                }
                return ControlValue.NewMultiSelectValue(result.ResultValue);
            }

            internal static readonly MultiSelectControlValueParser Instance = new MultiSelectControlValueParser();
        }

        /// <summary>
        /// Maps the outer Value string through MultiSelectControlValueParser, so decoding a
        /// multiSelect parses JSON twice.
        /// </summary>
        [Serializable]
        internal sealed class MultiSelectControlValueDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<ControlValue, DecodeError>>
        {
            public FSharpFunc<string, ControlValue> ctor;
            public StringDecoderFunc ValueDecoder;

            internal MultiSelectControlValueDecoder(FSharpFunc<string, ControlValue> ctor, StringDecoderFunc valueDecoder)
            {
                this.ctor = ctor;
                this.ValueDecoder = valueDecoder;
            }

            public override FSharpResult<ControlValue, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.map<string, ControlValue>(this.ctor, this.ValueDecoder, path, value);
            }
        }

        /// <summary>
        /// Object values are stored as text and read here as a JSON string. A nested JSON object in
        /// this place is a decode error.
        /// </summary>
        [Serializable]
        internal sealed class ObjectValueDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            internal ObjectValueDecoder()
            {
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@string(path, token);
            }

            internal static readonly ObjectValueDecoder Instance = new ObjectValueDecoder();
        }

        /// <summary>
        /// Field reader for object values. The factory builds it with "Value" and
        /// ObjectValueDecoder.
        /// </summary>
        [Serializable]
        internal sealed class ObjectValueField : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            public string fieldName;
            public StringDecoderFunc decoder;

            internal ObjectValueField(string fieldName, StringDecoderFunc decoder)
            {
                this.fieldName = fieldName;
                this.decoder = decoder;
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.@field<string>(this.fieldName, this.decoder, path, value);
            }
        }

        /// <summary>
        /// Keeps the object text unparsed: NewObjectValue receives the raw string.
        /// </summary>
        [Serializable]
        internal sealed class ObjectControlValueFactory : FSharpFunc<string, ControlValue>
        {
            internal ObjectControlValueFactory()
            {
            }

            public override ControlValue Invoke(string s)
            {
                return ControlValue.NewObjectValue(s);
            }

            internal static readonly ObjectControlValueFactory Instance = new ObjectControlValueFactory();
        }

        /// <summary>
        /// Maps the Value string to ObjectValue without interpreting it.
        /// </summary>
        [Serializable]
        internal sealed class ObjectControlValueDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<ControlValue, DecodeError>>
        {
            public FSharpFunc<string, ControlValue> ctor;
            public StringDecoderFunc ValueDecoder;

            internal ObjectControlValueDecoder(FSharpFunc<string, ControlValue> ctor, StringDecoderFunc valueDecoder)
            {
                this.ctor = ctor;
                this.ValueDecoder = valueDecoder;
            }

            public override FSharpResult<ControlValue, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.map<string, ControlValue>(this.ctor, this.ValueDecoder, path, value);
            }
        }

        /// <summary>
        /// Returns a decode error carrying msg at the current path on every call.
        /// ControlValueDecoderFactory uses it for an unrecognised tag, so an unknown tag shows up
        /// as an Error result rather than as an exception.
        /// </summary>
        [Serializable]
        internal sealed class FailingControlValueDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<ControlValue, DecodeError>>
        {
            public string msg;

            internal FailingControlValueDecoder(string msg)
            {
                this.msg = msg;
            }

            public override FSharpResult<ControlValue, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.fail<ControlValue>(this.msg, path, token);
            }
        }

        /// <summary>
        /// Maps a tag string to the decoder for that kind of value. Each known branch reads the
        /// object's Value field as a string and converts it. Example:
        /// {"Type":"number","Value":"3.5"} decoded with the "number" decoder gives NumberValue 3.5.
        /// Tags match exactly and case-sensitively, so "Number" falls through to
        /// FailingControlValueDecoder.
        /// </summary>
        [Serializable]
        internal sealed class ControlValueDecoderFactory : FSharpFunc<string, ControlValueDecoderFunc>
        {
            internal ControlValueDecoderFactory()
            {
            }

            public override ControlValueDecoderFunc Invoke(string t)
            {
                // Each call builds its composite decoder anew. Only the leaf decoders and the
                // factories are shared static instances.
                if (string.Equals(t, "number"))
                {
                    StringDecoderFunc valueField = new NumberValueField("Value", ValueStringDecoder.Instance);
                    FSharpFunc<string, ControlValue> ctor = new NumberParsingControlValue(NumberParser.Instance, NumberControlValueFactory.Instance);
                    return new NumberControlValueDecoder(ctor, valueField);
                }
                if (string.Equals(t, "text"))
                {
                    StringDecoderFunc valueField = new TextValueField("Value", TextValueDecoder.Instance);
                    FSharpFunc<string, ControlValue> ctor = TextControlValueFactory.Instance;
                    return new TextControlValueDecoder(ctor, valueField);
                }
                if (string.Equals(t, "boolean"))
                {
                    StringDecoderFunc valueField = new BooleanValueField("Value", BooleanTextDecoder.Instance);
                    FSharpFunc<string, ControlValue> ctor = new BooleanControlValueParser(BooleanParser.Instance, BooleanControlValueFactory.Instance);
                    return new BooleanControlValueDecoder(ctor, valueField);
                }
                if (string.Equals(t, "select"))
                {
                    StringDecoderFunc valueField = new SelectValueField("Value", SelectValueDecoder.Instance);
                    FSharpFunc<string, ControlValue> ctor = SelectControlValueFactory.Instance;
                    return new SelectControlValueDecoder(ctor, valueField);
                }
                if (string.Equals(t, "multiSelect"))
                {
                    StringDecoderFunc valueField = new MultiSelectValueField("Value", MultiSelectValueDecoder.Instance);
                    FSharpFunc<string, ControlValue> ctor = MultiSelectControlValueParser.Instance;
                    return new MultiSelectControlValueDecoder(ctor, valueField);
                }
                if (string.Equals(t, "object"))
                {
                    StringDecoderFunc valueField = new ObjectValueField("Value", ObjectValueDecoder.Instance);
                    FSharpFunc<string, ControlValue> ctor = ObjectControlValueFactory.Instance;
                    return new ObjectControlValueDecoder(ctor, valueField);
                }
                // The message includes the tag as read. A null tag concatenates as an empty
                // string.
                return new FailingControlValueDecoder("Unknown control value type: " + t);
            }

            internal static readonly ControlValueDecoderFactory Instance = new ControlValueDecoderFactory();
        }

        /// <summary>
        /// Two-stage decoder. decoder extracts the tag string, and Decode.andThen passes it to
        /// Mapper, such as ControlValueDecoderFactory, then runs the returned decoder on the same
        /// JSON value. If the tag cannot be read, Mapper is never called.
        /// </summary>
        [Serializable]
        internal sealed class ControlValueTypeDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<ControlValue, DecodeError>>
        {
            public FSharpFunc<string, ControlValueDecoderFunc> Mapper;
            public StringDecoderFunc decoder;

            internal ControlValueTypeDecoder(FSharpFunc<string, ControlValueDecoderFunc> mapper, StringDecoderFunc decoder)
            {
                this.Mapper = mapper;
                this.decoder = decoder;
            }

            public override FSharpResult<ControlValue, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.andThen<string, ControlValue>(this.Mapper, this.decoder, path, value);
            }
        }

        /// <summary>
        /// Wire form of a connection: the node id and port name it refers to. Equality, hashing and
        /// ordering use NodeId first, then PortName, with ordinal string semantics.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
        internal sealed class ConnectionJson : IEquatable<ConnectionJson>, IStructuralEquatable, IComparable<ConnectionJson>, IComparable, IStructuralComparable
        {
            internal string SourceNodeId;
            internal string SourcePortName;

            internal ConnectionJson(string nodeId, string portName)
            {
                this.SourceNodeId = nodeId;
                this.SourcePortName = portName;
            }

            [CompilationMapping(SourceConstructFlags.Field, 0)]
            internal string NodeId
            {
                get
                {
                    return this.SourceNodeId;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 1)]
            internal string PortName
            {
                get
                {
                    return this.SourcePortName;
                }
            }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ConnectionJson, string>>(new PrintfFormat<FSharpFunc<ConnectionJson, string>, Unit, string, string, ConnectionJson>("%+A")).Invoke(this);
            }

            /// <summary>
            /// A null argument returns 1. Otherwise the result is decided by NodeId alone unless
            /// the ids are equal.
            /// </summary>
            public int CompareTo(ConnectionJson obj)
            {
                if (obj is null)
                {
                    return 1;
                }
                int num = string.CompareOrdinal(this.SourceNodeId, obj.SourceNodeId);
                if (num != 0)
                {
                    return num;
                }
                return string.CompareOrdinal(this.SourcePortName, obj.SourcePortName);
            }

            public int CompareTo(object obj)
            {
                return this.CompareTo((ConnectionJson)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                ConnectionJson connectionJson = (ConnectionJson)obj;
                if (connectionJson is null)
                {
                    return 1;
                }
                int num = string.CompareOrdinal(this.SourceNodeId, connectionJson.SourceNodeId);
                if (num != 0)
                {
                    return num;
                }
                return string.CompareOrdinal(this.SourcePortName, connectionJson.SourcePortName);
            }

            /// <summary>
            /// The same last-to-first shift-and-add fold as ControlValueJson, over PortName and
            /// then NodeId. A null field contributes 0.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int num = 0;
                num = -1640531527 + ((this.SourcePortName == null ? 0 : this.SourcePortName.GetHashCode()) + ((num << 6) + (num >> 2)));
                num = -1640531527 + ((this.SourceNodeId == null ? 0 : this.SourceNodeId.GetHashCode()) + ((num << 6) + (num >> 2)));
                return num;
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            internal bool Equals(ConnectionJson obj, IEqualityComparer comp)
            {
                if (obj is null)
                {
                    return false;
                }
                return string.Equals(this.SourceNodeId, obj.SourceNodeId) && string.Equals(this.SourcePortName, obj.SourcePortName);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                ConnectionJson connectionJson = obj as ConnectionJson;
                if (!(connectionJson is null))
                {
                    return this.Equals(connectionJson, comp);
                }
                return false;
            }

            public bool Equals(ConnectionJson obj)
            {
                if (obj is null)
                {
                    return false;
                }
                return string.Equals(this.SourceNodeId, obj.SourceNodeId) && string.Equals(this.SourcePortName, obj.SourcePortName);
            }

            public override bool Equals(object obj)
            {
                ConnectionJson connectionJson = obj as ConnectionJson;
                if (!(connectionJson is null))
                {
                    return this.Equals(connectionJson);
                }
                return false;
            }
        }

        /// <summary>
        /// Identity decoder that lets encodeConnection recover the parsed JToken from
        /// Decode.fromString. It never fails.
        /// </summary>
        [Serializable]
        internal sealed class ConnectionTokenPassthrough : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<JToken, DecodeError>>
        {
            internal ConnectionTokenPassthrough()
            {
            }

            public override FSharpResult<JToken, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.value<string, JToken, DecodeError>(path, token);
            }

            internal static readonly ConnectionTokenPassthrough Instance = new ConnectionTokenPassthrough();
        }

        /// <summary>
        /// Reads the NodeId field of a connection object as a JSON string.
        /// </summary>
        [Serializable]
        internal sealed class NodeIdDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            internal NodeIdDecoder()
            {
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@string(path, token);
            }

            internal static readonly NodeIdDecoder Instance = new NodeIdDecoder();
        }

        /// <summary>
        /// Reads the PortName field of a connection object as a JSON string.
        /// </summary>
        [Serializable]
        internal sealed class PortNameDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            internal PortNameDecoder()
            {
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@string(path, token);
            }

            internal static readonly PortNameDecoder Instance = new PortNameDecoder();
        }

        /// <summary>
        /// Builds a TalvadexConnection from the object getters. NodeId and PortName are both
        /// required strings, matching the fields ConnectionJson writes. A missing or non-string
        /// field is recorded by the getters, and Decode.object reports it as the Error of the
        /// result.
        /// </summary>
        [Serializable]
        internal sealed class ConnectionBuilder : FSharpFunc<Decode.IGetters, TalvadexConnection>
        {
            internal ConnectionBuilder()
            {
            }

            public override TalvadexConnection Invoke(Decode.IGetters getters)
            {
                return new TalvadexConnection(getters.Required.Field<string>("NodeId", NodeIdDecoder.Instance), getters.Required.Field<string>("PortName", PortNameDecoder.Instance));
            }

            internal static readonly ConnectionBuilder Instance = new ConnectionBuilder();
        }

        /// <summary>
        /// Runs builder over the object at path through Decode.object. A token that is not an
        /// object is a decode error.
        /// </summary>
        [Serializable]
        internal sealed class ConnectionObjectDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<TalvadexConnection, DecodeError>>
        {
            public FSharpFunc<Decode.IGetters, TalvadexConnection> builder;

            internal ConnectionObjectDecoder(FSharpFunc<Decode.IGetters, TalvadexConnection> builder)
            {
                this.builder = builder;
            }

            public override FSharpResult<TalvadexConnection, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.@object<TalvadexConnection>(this.builder, path, value);
            }
        }

        /// <summary>
        /// Wire form of one node, used both for the export and import text and by encodeNode. It
        /// holds the node type by name, the input values as tag and text pairs, and the connections
        /// as ConnectionJson arrays keyed by port; Root is optional. Equality, ordering and hashing
        /// cover all eight fields.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
        internal sealed class NodeJson : IEquatable<NodeJson>, IStructuralEquatable, IComparable<NodeJson>, IComparable, IStructuralComparable
        {
            internal string NodeId;
            internal string NodeType;
            internal double PositionX;
            internal double PositionY;
            internal double NodeWidth;
            internal FSharpMap<string, ControlValueJson> InputValues;
            internal FSharpMap<string, ConnectionJson[]> ConnectionMap;
            internal FSharpOption<bool> RootFlag;

            internal NodeJson(string id, string type, double x, double y, double width, FSharpMap<string, ControlValueJson> inputData, FSharpMap<string, ConnectionJson[]> connections, FSharpOption<bool> root)
            {
                this.NodeId = id;
                this.NodeType = type;
                this.PositionX = x;
                this.PositionY = y;
                this.NodeWidth = width;
                this.InputValues = inputData;
                this.ConnectionMap = connections;
                this.RootFlag = root;
            }

            [CompilationMapping(SourceConstructFlags.Field, 0)]
            internal string Id
            {
                get
                {
                    return this.NodeId;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 1)]
            internal string Type
            {
                get
                {
                    return this.NodeType;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 2)]
            internal double X
            {
                get
                {
                    return this.PositionX;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 3)]
            internal double Y
            {
                get
                {
                    return this.PositionY;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 4)]
            internal double Width
            {
                get
                {
                    return this.NodeWidth;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 5)]
            internal FSharpMap<string, ControlValueJson> InputData
            {
                get
                {
                    return this.InputValues;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 6)]
            internal FSharpMap<string, ConnectionJson[]> Connections
            {
                get
                {
                    return this.ConnectionMap;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 7)]
            internal FSharpOption<bool> Root
            {
                get
                {
                    return this.RootFlag;
                }
            }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<NodeJson, string>>(new PrintfFormat<FSharpFunc<NodeJson, string>, Unit, string, string, NodeJson>("%+A")).Invoke(this);
            }

            /// <summary>
            /// A null argument returns 1. Otherwise the work is done by CompareFields with the
            /// default generic comparer.
            /// </summary>
            public int CompareTo(NodeJson obj)
            {
                if (obj is null)
                {
                    return 1;
                }
                return this.CompareFields(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return this.CompareTo((NodeJson)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                NodeJson nodeJson = (NodeJson)obj;
                if (nodeJson is null)
                {
                    return 1;
                }
                return this.CompareFields(nodeJson, comp);
            }

            /// <summary>
            /// Lexicographic over the fields: the first non-zero result wins. Two nodes with equal
            /// Id and Type are ordered by X, then Y, then Width, then the maps and Root. Example:
            /// Ids "a" and "b" decide at once, while equal Ids and types with X of 1.0 and 2.0 give
            /// -1 from CompareFloats.
            /// </summary>
            private int CompareFields(NodeJson other, IComparer comp)
            {
                int num = string.CompareOrdinal(this.NodeId, other.NodeId);
                if (num != 0)
                {
                    return num;
                }
                num = string.CompareOrdinal(this.NodeType, other.NodeType);
                if (num != 0)
                {
                    return num;
                }
                num = CompareFloats(comp, this.PositionX, other.PositionX);
                if (num != 0)
                {
                    return num;
                }
                num = CompareFloats(comp, this.PositionY, other.PositionY);
                if (num != 0)
                {
                    return num;
                }
                num = CompareFloats(comp, this.NodeWidth, other.NodeWidth);
                if (num != 0)
                {
                    return num;
                }
                // The maps and the option fall back to F# generic comparison with the same
                // comparer, which compares their contents structurally.
                num = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpMap<string, ControlValueJson>>(comp, this.InputValues, other.InputValues);
                if (num != 0)
                {
                    return num;
                }
                num = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpMap<string, ConnectionJson[]>>(comp, this.ConnectionMap, other.ConnectionMap);
                if (num != 0)
                {
                    return num;
                }
                return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpOption<bool>>(comp, this.RootFlag, other.RootFlag);
            }

            /// <summary>
            /// Hashes the fields from last to first with the same shift-and-add fold as
            /// ControlValueJson. The doubles, maps and option go through F# generic hashing with
            /// comp, so maps with equal contents hash equally.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int num = 0;
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpOption<bool>>(comp, this.RootFlag) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpMap<string, ConnectionJson[]>>(comp, this.ConnectionMap) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpMap<string, ControlValueJson>>(comp, this.InputValues) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, this.NodeWidth) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, this.PositionY) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, this.PositionX) + ((num << 6) + (num >> 2)));
                num = -1640531527 + ((this.NodeType == null ? 0 : this.NodeType.GetHashCode()) + ((num << 6) + (num >> 2)));
                num = -1640531527 + ((this.NodeId == null ? 0 : this.NodeId.GetHashCode()) + ((num << 6) + (num >> 2)));
                return num;
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Uses == on the doubles, so under this overload a node whose X is NaN is not equal
            /// even to itself. Equals(NodeJson) instead treats NaN as equal to NaN through
            /// FloatsEqual.
            /// </summary>
            internal bool Equals(NodeJson obj, IEqualityComparer comp)
            {
                if (obj is null)
                {
                    return false;
                }
                return string.Equals(this.NodeId, obj.NodeId)
                    && string.Equals(this.NodeType, obj.NodeType)
                    && this.PositionX == obj.PositionX
                    && this.PositionY == obj.PositionY
                    && this.NodeWidth == obj.NodeWidth
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpMap<string, ControlValueJson>>(comp, this.InputValues, obj.InputValues)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpMap<string, ConnectionJson[]>>(comp, this.ConnectionMap, obj.ConnectionMap)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpOption<bool>>(comp, this.RootFlag, obj.RootFlag);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                NodeJson nodeJson = obj as NodeJson;
                if (!(nodeJson is null))
                {
                    return this.Equals(nodeJson, comp);
                }
                return false;
            }

            /// <summary>
            /// Equality-relation form: the doubles use FloatsEqual and the other fields use ER
            /// generic equality. This keeps the overload reflexive even when a coordinate is NaN.
            /// </summary>
            public bool Equals(NodeJson obj)
            {
                if (obj is null)
                {
                    return false;
                }
                return string.Equals(this.NodeId, obj.NodeId)
                    && string.Equals(this.NodeType, obj.NodeType)
                    && FloatsEqual(this.PositionX, obj.PositionX)
                    && FloatsEqual(this.PositionY, obj.PositionY)
                    && FloatsEqual(this.NodeWidth, obj.NodeWidth)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpMap<string, ControlValueJson>>(this.InputValues, obj.InputValues)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpMap<string, ConnectionJson[]>>(this.ConnectionMap, obj.ConnectionMap)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpOption<bool>>(this.RootFlag, obj.RootFlag);
            }

            public override bool Equals(object obj)
            {
                NodeJson nodeJson = obj as NodeJson;
                if (!(nodeJson is null))
                {
                    return this.Equals(nodeJson);
                }
                return false;
            }
        }

        [Serializable]
        internal sealed partial class ControlValueEncoder : OptimizedClosures.FSharpFunc<string, ControlValue, ControlValueJson>
        {
            internal ControlValueEncoder()
            {
            }

            /// <summary>
            /// The inverse of ControlValueJsonDecoder: the same tags, a number as invariant text
            /// that parses back to the same double, a multiSelect as the JSON text of its array.
            /// </summary>
            public override ControlValueJson Invoke(string key, ControlValue value)
            {
                // The tags written here must match the strings that ControlValueJsonDecoder and
                // ControlValueDecoderFactory test. Renaming one breaks reading text written with
                // the other.
                switch (value)
                {
                    case ControlValue.NumberValue number:
                        // R formatting round-trips the double. 0.1 is written as "0.1" and 1e21 as
                        // "1E+21", and NumberStyles.Float parses both back.
                        return new ControlValueJson("number", number.Item.ToString("R", CultureInfo.InvariantCulture));
                    case ControlValue.TextValue text:
                        return new ControlValueJson("text", text.Item);
                    case ControlValue.BooleanValue boolean:
                        // bool.ToString gives "True" or "False", capitalised, which bool.Parse
                        // reads back.
                        return new ControlValueJson("boolean", boolean.Item.ToString());
                    case ControlValue.SelectValue select:
                        return new ControlValueJson("select", select.Item);
                    case ControlValue.MultiSelectValue multiSelect:
                        // The array is serialized to compact JSON text and stored as a string. An
                        // empty array becomes "[]", which decodes back to an empty selection.
                        return new ControlValueJson("multiSelect", Encode.Auto.toString<string[]>(0, multiSelect.Item, null, null, null));
                    default:
                        // Any case not matched above is cast to ObjectValue, and its Item is
                        // turned into text with the invariant culture.
                        return new ControlValueJson("object", Convert.ToString(((ControlValue.ObjectValue)value).Item, CultureInfo.InvariantCulture));
                }
            }

            internal static readonly ControlValueEncoder Instance = new ControlValueEncoder();
        }

        /// <summary>
        /// Converts one port's connection array element by element, keeping the order and length;
        /// the key is ignored. A null array throws ArgumentNullException with the parameter name
        /// "array".
        /// </summary>
        [Serializable]
        internal sealed class ConnectionListEncoder : OptimizedClosures.FSharpFunc<string, TalvadexConnection[], ConnectionJson[]>
        {
            internal ConnectionListEncoder()
            {
            }

            public override ConnectionJson[] Invoke(string key, TalvadexConnection[] connections)
            {
                if (connections == null)
                {
                    throw new ArgumentNullException("array");
                }
                ConnectionJson[] result = new ConnectionJson[connections.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    TalvadexConnection connection = connections[i];
                    result[i] = new ConnectionJson(connection.NodeId, connection.PortName);
                }
                return result;
            }

            internal static readonly ConnectionListEncoder Instance = new ConnectionListEncoder();
        }

        /// <summary>
        /// Identity decoder that lets encodeNode recover the parsed JToken from Decode.fromString.
        /// </summary>
        [Serializable]
        internal sealed class NodeTokenPassthrough : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<JToken, DecodeError>>
        {
            internal NodeTokenPassthrough()
            {
            }

            public override FSharpResult<JToken, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.value<string, JToken, DecodeError>(path, token);
            }

            internal static readonly NodeTokenPassthrough Instance = new NodeTokenPassthrough();
        }

        /// <summary>
        /// Reads a node's Id field as a JSON string.
        /// </summary>
        [Serializable]
        internal sealed class IdDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            internal IdDecoder()
            {
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@string(path, token);
            }

            internal static readonly IdDecoder Instance = new IdDecoder();
        }

        /// <summary>
        /// Reads a node's Type field as a JSON string. The name is resolved to a NodeType
        /// afterwards.
        /// </summary>
        [Serializable]
        internal sealed class TypeDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<string, DecodeError>>
        {
            internal TypeDecoder()
            {
            }

            public override FSharpResult<string, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@string(path, token);
            }

            internal static readonly TypeDecoder Instance = new TypeDecoder();
        }

        /// <summary>
        /// Predicate for the decode path. It holds when a NodeType's Type prints to the given name,
        /// compared ordinally and case-sensitively.
        /// </summary>
        [Serializable]
        internal sealed class NodeTypeNameMatcher : FSharpFunc<NodeType, bool>
        {
            public string TypeName;

            internal NodeTypeNameMatcher(string typeName)
            {
                this.TypeName = typeName;
            }

            public override bool Invoke(NodeType nt)
            {
                return string.Equals(nt.Type.ToString(), this.TypeName);
            }
        }

        /// <summary>
        /// Returns the first node type in the order of source that the predicate accepts, or None
        /// if there is none.
        /// </summary>
        [Serializable]
        internal sealed class NodeTypeFinder : FSharpFunc<ICollection<NodeType>, FSharpOption<NodeType>>
        {
            public FSharpFunc<NodeType, bool> predicate;

            internal NodeTypeFinder(FSharpFunc<NodeType, bool> predicate)
            {
                this.predicate = predicate;
            }

            public override FSharpOption<NodeType> Invoke(ICollection<NodeType> source)
            {
                return SeqModule.TryFind<NodeType>(this.predicate, source);
            }
        }

        /// <summary>
        /// Unwraps the lookup result or throws with the missing type name. It throws rather than
        /// recording a field error through the getters.
        /// </summary>
        [Serializable]
        internal sealed class NodeTypeRequired : FSharpFunc<FSharpOption<NodeType>, NodeType>
        {
            public string TypeName;

            internal NodeTypeRequired(string typeName)
            {
                this.TypeName = typeName;
            }

            public override NodeType Invoke(FSharpOption<NodeType> option)
            {
                if (option == null)
                {
                    throw Operators.Failure("Node type " + this.TypeName + " not found");
                }
                return option.Value;
            }
        }

        /// <summary>
        /// Decode.float reads the X field as a double.
        /// </summary>
        [Serializable]
        internal sealed class XCoordinateDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<double, DecodeError>>
        {
            internal XCoordinateDecoder()
            {
            }

            public override FSharpResult<double, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@float(path, token);
            }

            internal static readonly XCoordinateDecoder Instance = new XCoordinateDecoder();
        }

        /// <summary>
        /// Decode.float reads the Y field as a double.
        /// </summary>
        [Serializable]
        internal sealed class YCoordinateDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<double, DecodeError>>
        {
            internal YCoordinateDecoder()
            {
            }

            public override FSharpResult<double, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@float(path, token);
            }

            internal static readonly YCoordinateDecoder Instance = new YCoordinateDecoder();
        }

        /// <summary>
        /// Decode.float reads the Width field as a double.
        /// </summary>
        [Serializable]
        internal sealed class WidthDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<double, DecodeError>>
        {
            internal WidthDecoder()
            {
            }

            public override FSharpResult<double, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@float(path, token);
            }

            internal static readonly WidthDecoder Instance = new WidthDecoder();
        }

        /// <summary>
        /// Decodes a JSON array by running decoder on each element. A failing element makes the
        /// whole array an Error.
        /// </summary>
        [Serializable]
        internal sealed class ConnectionArrayDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<TalvadexConnection[], DecodeError>>
        {
            public FSharpFunc<string, FSharpFunc<JToken, FSharpResult<TalvadexConnection, DecodeError>>> decoder;

            internal ConnectionArrayDecoder(FSharpFunc<string, FSharpFunc<JToken, FSharpResult<TalvadexConnection, DecodeError>>> decoder)
            {
                this.decoder = decoder;
            }

            public override FSharpResult<TalvadexConnection[], DecodeError> Invoke(string path, JToken value)
            {
                return Decode.array<TalvadexConnection>(this.decoder, path, value);
            }
        }

        /// <summary>
        /// Reads Root as a real JSON boolean, unlike boolean control values, which are stored as
        /// text.
        /// </summary>
        [Serializable]
        internal sealed class BooleanDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<bool, DecodeError>>
        {
            internal BooleanDecoder()
            {
            }

            public override FSharpResult<bool, DecodeError> Invoke(string path, JToken token)
            {
                return Decode.@bool(path, token);
            }

            internal static readonly BooleanDecoder Instance = new BooleanDecoder();
        }

        /// <summary>
        /// Object-getter builder behind decodeNode. It reads Id and Type first and resolves Type
        /// against the captured nodeTypes map the same way importGraph does. It then reads the
        /// coordinates, InputData as an object of control values, and Connections as an object of
        /// connection arrays. Root is optional, so an absent field gives None.
        /// </summary>
        [Serializable]
        internal sealed class NodeBuilder : FSharpFunc<Decode.IGetters, TalvadexNode>
        {
            public FSharpMap<string, NodeType> nodeTypes;

            internal NodeBuilder(FSharpMap<string, NodeType> nodeTypes)
            {
                this.nodeTypes = nodeTypes;
            }

            public override TalvadexNode Invoke(Decode.IGetters getters)
            {
                string id = getters.Required.Field<string>("Id", IdDecoder.Instance);
                string typeName = getters.Required.Field<string>("Type", TypeDecoder.Instance);
                // The type lookup runs before the remaining fields are read, so an unknown type
                // throws even when later fields are wrong too.
                ICollection<NodeType> values = MapModule.Values<string, NodeType>(this.nodeTypes);
                FSharpOption<NodeType> found = new NodeTypeFinder(new NodeTypeNameMatcher(typeName)).Invoke(values);
                NodeType nodeType = new NodeTypeRequired(typeName).Invoke(found);
                TalvadexNodeType type = nodeType.Type;
                double x = getters.Required.Field<double>("X", XCoordinateDecoder.Instance);
                double y = getters.Required.Field<double>("Y", YCoordinateDecoder.Instance);
                double width = getters.Required.Field<double>("Width", WidthDecoder.Instance);
                // Decode.dict reads a JSON object into a map keyed by property name and runs
                // decodeControlValue on each property's value.
                FSharpMap<string, ControlValue> inputData = getters.Required.Field<FSharpMap<string, ControlValue>>("InputData", Decode.dict<ControlValue>(GraphSerialization.decodeControlValue));
                // Each port's value must be a JSON array of connection objects. An empty array
                // gives a port with no connections.
                FSharpMap<string, TalvadexConnection[]> connections = getters.Required.Field<FSharpMap<string, TalvadexConnection[]>>("Connections", Decode.dict<TalvadexConnection[]>(new ConnectionArrayDecoder(GraphSerialization.decodeConnection)));
                // The argument order is id, type, width, x, y, as in importGraph.
                return new TalvadexNode(id, type, width, x, y, inputData, connections, null, getters.Optional.Field<bool>("Root", BooleanDecoder.Instance));
            }
        }

        /// <summary>
        /// Runs builder over the object at path through Decode.object.
        /// </summary>
        [Serializable]
        internal sealed class NodeObjectDecoder : OptimizedClosures.FSharpFunc<string, JToken, FSharpResult<TalvadexNode, DecodeError>>
        {
            public FSharpFunc<Decode.IGetters, TalvadexNode> builder;

            internal NodeObjectDecoder(FSharpFunc<Decode.IGetters, TalvadexNode> builder)
            {
                this.builder = builder;
            }

            public override FSharpResult<TalvadexNode, DecodeError> Invoke(string path, JToken value)
            {
                return Decode.@object<TalvadexNode>(this.builder, path, value);
            }
        }

        /// <summary>
        /// Top-level wire record: the node array plus the schema version text. Equality and
        /// ordering compare the array structurally, element by element, and then the version
        /// ordinally.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
        internal sealed class GraphJson : IEquatable<GraphJson>, IStructuralEquatable, IComparable<GraphJson>, IComparable, IStructuralComparable
        {
            internal NodeJson[] NodeList;
            internal string SchemaVersion;

            internal GraphJson(NodeJson[] nodes, string version)
            {
                this.NodeList = nodes;
                this.SchemaVersion = version;
            }

            [CompilationMapping(SourceConstructFlags.Field, 0)]
            internal NodeJson[] Nodes
            {
                get
                {
                    return this.NodeList;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 1)]
            internal string Version
            {
                get
                {
                    return this.SchemaVersion;
                }
            }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<GraphJson, string>>(new PrintfFormat<FSharpFunc<GraphJson, string>, Unit, string, string, GraphJson>("%+A")).Invoke(this);
            }

            public int CompareTo(GraphJson obj)
            {
                if (obj is null)
                {
                    return 1;
                }
                // Uses the default generic comparer, so this overload and CompareTo(object, comp)
                // agree when the caller passes that same comparer.
                int num = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<NodeJson[]>(LanguagePrimitives.GenericComparer, this.NodeList, obj.NodeList);
                if (num != 0)
                {
                    return num;
                }
                return string.CompareOrdinal(this.SchemaVersion, obj.SchemaVersion);
            }

            public int CompareTo(object obj)
            {
                return this.CompareTo((GraphJson)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                GraphJson graphJson = (GraphJson)obj;
                if (graphJson is null)
                {
                    return 1;
                }
                int num = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<NodeJson[]>(comp, this.NodeList, graphJson.NodeList);
                if (num != 0)
                {
                    return num;
                }
                return string.CompareOrdinal(this.SchemaVersion, graphJson.SchemaVersion);
            }

            /// <summary>
            /// Folds the version hash first and then the array's structural hash, so two graphs
            /// with equal nodes and equal versions hash equally.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int num = 0;
                num = -1640531527 + ((this.SchemaVersion == null ? 0 : this.SchemaVersion.GetHashCode()) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<NodeJson[]>(comp, this.NodeList) + ((num << 6) + (num >> 2)));
                return num;
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            internal bool Equals(GraphJson obj, IEqualityComparer comp)
            {
                if (obj is null)
                {
                    return false;
                }
                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<NodeJson[]>(comp, this.NodeList, obj.NodeList) && string.Equals(this.SchemaVersion, obj.SchemaVersion);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                GraphJson graphJson = obj as GraphJson;
                if (!(graphJson is null))
                {
                    return this.Equals(graphJson, comp);
                }
                return false;
            }

            public bool Equals(GraphJson obj)
            {
                if (obj is null)
                {
                    return false;
                }
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<NodeJson[]>(this.NodeList, obj.NodeList) && string.Equals(this.SchemaVersion, obj.SchemaVersion);
            }

            public override bool Equals(object obj)
            {
                GraphJson graphJson = obj as GraphJson;
                if (!(graphJson is null))
                {
                    return this.Equals(graphJson);
                }
                return false;
            }
        }

        [Serializable]
        internal sealed partial class ControlValueExportEncoder : OptimizedClosures.FSharpFunc<string, ControlValue, ControlValueJson>
        {
            internal ControlValueExportEncoder()
            {
            }

            public override ControlValueJson Invoke(string key, ControlValue value)
            {
                return ControlValueEncoder.Instance.Invoke(key, value);
            }

            internal static readonly ControlValueExportEncoder Instance = new ControlValueExportEncoder();
        }

        /// <summary>
        /// Copies connections for exportGraph with the same element-by-element conversion as
        /// ConnectionListEncoder. The two must stay identical for exportGraph and encodeNode to
        /// write the same connection data.
        /// </summary>
        [Serializable]
        internal sealed class ConnectionListExportEncoder : OptimizedClosures.FSharpFunc<string, TalvadexConnection[], ConnectionJson[]>
        {
            internal ConnectionListExportEncoder()
            {
            }

            public override ConnectionJson[] Invoke(string key, TalvadexConnection[] connections)
            {
                if (connections == null)
                {
                    throw new ArgumentNullException("array");
                }
                ConnectionJson[] result = new ConnectionJson[connections.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    TalvadexConnection connection = connections[i];
                    result[i] = new ConnectionJson(connection.NodeId, connection.PortName);
                }
                return result;
            }

            internal static readonly ConnectionListExportEncoder Instance = new ConnectionListExportEncoder();
        }

        /// <summary>
        /// importGraph's predicate. It holds the whole NodeJson and compares its NodeType string
        /// with each candidate's Type printed by ToString.
        /// </summary>
        [Serializable]
        internal sealed class NodeTypeMatcher : FSharpFunc<NodeType, bool>
        {
            public NodeJson Node;

            internal NodeTypeMatcher(NodeJson node)
            {
                this.Node = node;
            }

            public override bool Invoke(NodeType nt)
            {
                return string.Equals(nt.Type.ToString(), this.Node.NodeType);
            }
        }

        /// <summary>
        /// Turns a decoded ControlValueJson back into a ControlValue by its tag.
        /// ControlValueDecoderFactory returns a failing decoder for an unknown tag, but here an
        /// unknown tag throws. Bad number, boolean or multiSelect text throws as well.
        /// </summary>
        [Serializable]
        internal sealed class ControlValueJsonDecoder : OptimizedClosures.FSharpFunc<string, ControlValueJson, ControlValue>
        {
            internal ControlValueJsonDecoder()
            {
            }

            public override ControlValue Invoke(string key, ControlValueJson v)
            {
                string controlType = v.ControlType;
                if (string.Equals(controlType, "number"))
                {
                    // Same conversion as NumberParser. "3.25" parses to 3.25, and "1_000" becomes
                    // "1000" before parsing.
                    string text = v.ValueText == null ? null : v.ValueText.Replace("_", "");
                    return ControlValue.NewNumberValue(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
                }
                if (string.Equals(controlType, "text"))
                {
                    return ControlValue.NewTextValue(v.ValueText);
                }
                if (string.Equals(controlType, "boolean"))
                {
                    // bool.Parse throws FormatException for any text other than True or False in
                    // some letter case.
                    return ControlValue.NewBooleanValue(bool.Parse(v.ValueText));
                }
                if (string.Equals(controlType, "select"))
                {
                    return ControlValue.NewSelectValue(v.ValueText);
                }
                if (string.Equals(controlType, "multiSelect"))
                {
                    // The stored text must itself be a JSON array of strings, for example ["a"].
                    // The text "[]" gives an empty selection.
                    FSharpResult<string[], string> result = Decode.Auto.fromString<string[]>(v.ValueText, null, null);
                    if (result.IsError)
                    {
                        throw Operators.Failure(result.ErrorValue);
                    }
                    return ControlValue.NewMultiSelectValue(result.ResultValue);
                }
                if (string.Equals(controlType, "object"))
                {
                    return ControlValue.NewObjectValue(v.ValueText);
                }
                // Reached for any tag outside the six known ones, including a differently cased
                // one such as "Text".
                throw Operators.Failure("Unknown control value type: " + controlType);
            }

            internal static readonly ControlValueJsonDecoder Instance = new ControlValueJsonDecoder();
        }

        /// <summary>
        /// Rebuilds TalvadexConnection values from one port's ConnectionJson array, in order.
        /// importGraph calls it through MapModule.Map, so the port keys are kept. A null array
        /// throws ArgumentNullException.
        /// </summary>
        [Serializable]
        internal sealed class ConnectionJsonArrayDecoder : OptimizedClosures.FSharpFunc<string, ConnectionJson[], TalvadexConnection[]>
        {
            internal ConnectionJsonArrayDecoder()
            {
            }

            public override TalvadexConnection[] Invoke(string key, ConnectionJson[] connections)
            {
                if (connections == null)
                {
                    throw new ArgumentNullException("array");
                }
                TalvadexConnection[] result = new TalvadexConnection[connections.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    ConnectionJson connection = connections[i];
                    result[i] = new TalvadexConnection(connection.SourceNodeId, connection.SourcePortName);
                }
                return result;
            }

            internal static readonly ConnectionJsonArrayDecoder Instance = new ConnectionJsonArrayDecoder();
        }
    }
}
