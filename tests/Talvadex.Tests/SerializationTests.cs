/*
 * Round-trips a graph through exportGraph and importGraph, and checks which bad documents
 * importGraph rejects and with what error. Import turns each node's saved Type text back into a
 * node type from the given catalogue, so a kind absent from it fails. Decode failures carry a
 * common message prefix, while a bad number and an unknown control type fail with their own
 * exceptions.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Talvadex.Core;
using Xunit;
using static Talvadex.Tests.Graphs;

namespace Talvadex.Tests
{
    public class SerializationTests
    {
        /// <summary>
        /// The node types importGraph may resolve; both kinds used by these tests are listed.
        /// </summary>
        private static readonly FSharpMap<string, NodeType> Catalogue = MapModule.OfArray(new[]
        {
            Tuple.Create("add-numbers", Type("add-numbers", TalvadexNodeType.AddNumbers)),
            Tuple.Create("concat-text", Type("concat-text", TalvadexNodeType.NewCustomNode("concatText"))),
        });

        /// <summary>
        /// A one-node document with the given Type text and InputData body; everything else is
        /// fixed.
        /// </summary>
        private static string Document(string type, string inputs) =>
            "{\"Nodes\":[{\"Id\":\"n\",\"Type\":\"" + type + "\",\"X\":1,\"Y\":2,\"Width\":3,\"InputData\":{" + inputs + "},\"Connections\":{}}],\"Version\":\"1.0\"}";

        [Fact]
        public void ExportThenImportKeepsEveryValueKindTheConnectionsAndRoot()
        {
            // One value of each ControlValue case, each with awkward content: an inexact double
            // from 0.1 + 0.2, quotes inside text and a comma inside a multi-select item.
            var values = Inputs(
                ("n", ControlValue.NewNumberValue(0.1 + 0.2)),
                ("t", ControlValue.NewTextValue("Hello \"you\"")),
                ("b", ControlValue.NewBooleanValue(false)),
                ("s", ControlValue.NewSelectValue("red")),
                ("m", ControlValue.NewMultiSelectValue(new[] { "a", "b,c" })),
                ("o", ControlValue.NewObjectValue("thing")));
            var node = Node("node2", TalvadexNodeType.NewCustomNode("concatText"), values,
                Links(("a", new[] { new TalvadexConnection("node1", "output") })), FSharpOption<bool>.Some(true));
            var plain = Node("node1", TalvadexNodeType.AddNumbers, Inputs());

            var loaded = GraphSerialization.importGraph(GraphSerialization.exportGraph(Graph(node, plain)), Catalogue);

            var back = loaded["node2"];
            Assert.Equal(values.Count, back.InputData.Count);
            foreach (var pair in values)
            {
                // Values are compared by their printed forms, which show both case and content.
                Assert.Equal(pair.Value.ToString(), back.InputData[pair.Key].ToString());
            }
            // This is exact equality, so the export has to keep the double's full precision.
            Assert.Equal(0.1 + 0.2, Number(back.InputData["n"]));
            Assert.Equal(("node1", "output"), (back.Connections["a"][0].NodeId, back.Connections["a"][0].PortName));
            // Kind, width, position and root all survive the round trip.
            Assert.Equal((TalvadexNodeType.NewCustomNode("concatText"), 120.0, 10.0, 20.0, true), (back.Type, back.Width, back.X, back.Y, back.Root.Value));
            Assert.Equal(TalvadexNodeType.AddNumbers, loaded["node1"].Type);
            // A node saved without Root comes back with None, which C# sees as null.
            Assert.Null(loaded["node1"].Root);
        }

        [Fact]
        public void ImportFailsOnAMissingNodeListOrAWrongFieldShape()
        {
            // A document with no Nodes list fails with the decode prefix.
            Assert.StartsWith("Failed to decode graph: ", Assert.Throws<Exception>(() => GraphSerialization.importGraph("{\"Version\":\"1.0\"}", Catalogue)).Message);
            // Here the document parses, but X holds a string instead of a number.
            Assert.StartsWith("Failed to decode graph: ", Assert.Throws<Exception>(() => GraphSerialization.importGraph(Document("AddNumbers", "").Replace("\"X\":1", "\"X\":\"left\""), Catalogue)).Message);
            // Truncated JSON fails with the same prefix.
            Assert.StartsWith("Failed to decode graph: ", Assert.Throws<Exception>(() => GraphSerialization.importGraph("{\"Nodes\":", Catalogue)).Message);
        }

        [Fact]
        public void ImportFailsOnANodeTypeNotInTheCatalogue()
        {
            // The escapes make the saved Type read CustomNode "unknown", the printed form of a
            // kind the catalogue lacks.
            var error = Assert.Throws<Exception>(() => GraphSerialization.importGraph(Document("CustomNode \\\"unknown\\\"", ""), Catalogue));

            Assert.Equal("Node type CustomNode \"unknown\" not found", error.Message);
        }

        [Fact]
        public void ImportFailsOnABadNumberOrAnUnknownControlType()
        {
            // A number value that doesn't parse surfaces as FormatException, without the decode
            // message.
            Assert.Throws<FormatException>(() => GraphSerialization.importGraph(Document("AddNumbers", "\"a\":{\"Type\":\"number\",\"Value\":\"five\"}"), Catalogue));
            var error = Assert.Throws<Exception>(() => GraphSerialization.importGraph(Document("AddNumbers", "\"a\":{\"Type\":\"color\",\"Value\":\"red\"}"), Catalogue));
            // An unknown control type is named in the message.
            Assert.Equal("Unknown control value type: color", error.Message);
        }
    }
}
