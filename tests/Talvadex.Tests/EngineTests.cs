/*
 * Exercises the TalvadexEngine functions on engines built by Graphs.Engine. The executeNode and
 * resolveRootNode tests fix how a node's result is made: a node type's own resolver wins,
 * otherwise AddNumbers adds its numbers, and a custom kind without a resolver hands back its
 * inputs. The update tests check that a changed graph comes back as a new map and that the old one
 * stays as it was. validateConnection is checked against the target port's accepted kinds.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Talvadex.Core;
using Xunit;
using static Talvadex.Tests.Graphs;

namespace Talvadex.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// A node type of the built-in AddNumbers kind with no resolver, so the engine's own
        /// handling runs.
        /// </summary>
        private static readonly NodeType Add = Type("add-numbers", TalvadexNodeType.AddNumbers);
        /// <summary>
        /// A custom kind without a resolver; in these tests its output map echoes its inputs,
        /// whether stored or linked.
        /// </summary>
        private static readonly TalvadexNodeType PassKind = TalvadexNodeType.NewCustomNode("pass");
        private static readonly NodeType Pass = Type("pass", PassKind);

        /// <summary>
        /// One connection to the given node's port, in the array shape a Links entry needs.
        /// </summary>
        private static TalvadexConnection[] From(string nodeId, string port) => new[] { new TalvadexConnection(nodeId, port) };

        [Fact]
        public void AddNumbersWithoutItsOwnResolverSumsTheStoredAndTheUpstreamNumbers()
        {
            var engine = Engine(new[] { Add });
            var upstream = Node("up", TalvadexNodeType.AddNumbers, Inputs(("a", ControlValue.NewNumberValue(2)), ("b", ControlValue.NewNumberValue(3))));
            var sum = Node("sum", TalvadexNodeType.AddNumbers, Inputs(("a", ControlValue.NewNumberValue(10))), Links(("a", From("up", "output"))), FSharpOption<bool>.Some(true));
            var graph = Graph(upstream, sum);

            // The upstream node gives 2 + 3 = 5, which is added to the stored 10 for 15.
            Assert.Equal(15.0, Number(TalvadexEngine.executeNode(engine, sum, graph, null)["output"]));
            // The root run replaces the stored 10 with the upstream value.
            Assert.Equal(5.0, Number(TalvadexEngine.resolveRootNode(engine, graph, null)["output"]));
            // A root node gets an upstream ControlValue as it is, not wrapped in an ObjectValue.
            var pass = Node("pass", PassKind, Inputs(), Links(("a", From("up", "output"))), FSharpOption<bool>.Some(true));
            // Number casts straight to NumberValue, so a wrapped value would throw here instead of
            // reading 5.
            Assert.Equal(5.0, Number(TalvadexEngine.resolveRootNode(Engine(new[] { Add, Pass }), Graph(upstream, pass), null)["a"]));
        }

        [Fact]
        public void ExecuteNodePrefersTheNodeTypesOwnResolver()
        {
            // The resolver echoes its context argument, so the result shows that executeNode
            // passes the context through.
            var own = Type("own", TalvadexNodeType.AddNumbers, resolver: (node, inputs, nodeType, context) =>
                MapModule.OfArray(new[] { Tuple.Create("output", (object)ControlValue.NewTextValue("own " + context)) }));
            var node = Node("n", TalvadexNodeType.AddNumbers, Inputs(("a", ControlValue.NewNumberValue(1))));

            var result = TalvadexEngine.executeNode(Engine(new[] { own }), node, Graph(node), "ctx");

            // The node is still of kind AddNumbers, yet no sum appears: the type's resolver
            // replaces the built-in handling.
            Assert.Equal("TextValue \"own ctx\"", result["output"].ToString());
        }

        [Fact]
        public void ExecuteNodeSkipsALinkToAMissingNodeAndKeepsANumberAgainstANonNumber()
        {
            var engine = Engine(new[] { Add, Pass });
            var text = Node("text", PassKind, Inputs(("out", ControlValue.NewTextValue("x"))));
            // Input a links to a text output and b to a node id the graph lacks.
            var sum = Node("sum", TalvadexNodeType.AddNumbers, Inputs(("a", ControlValue.NewNumberValue(10))),
                Links(("a", From("text", "out")), ("b", From("ghost", "output"))));

            var result = TalvadexEngine.executeNode(engine, sum, Graph(text, sum), null);

            // Neither link changes the stored 10: the text is not added, and the ghost link is
            // skipped without an error.
            Assert.Equal(10.0, Number(result["output"]));
            // The pass node returns its stored input unchanged under the same key.
            Assert.Equal("TextValue \"x\"", TalvadexEngine.executeNode(engine, text, Graph(text), null)["out"].ToString());
        }

        [Fact]
        public void ExecuteNodeFailsOnANodeTypeMissingFromTheConfig()
        {
            var node = Node("n", TalvadexNodeType.NewCustomNode("missing"), Inputs());

            // Assert.Throws matches the exact type, so a subclass of Exception would fail this
            // test.
            var error = Assert.Throws<Exception>(() => TalvadexEngine.executeNode(Engine(new[] { Add }), node, Graph(node), null));

            // The message names the node type by its printed form.
            Assert.Equal("Node type CustomNode \"missing\" not found", error.Message);
        }

        [Fact]
        public void ResolveRootNodeRunsOnlyRootNodesAndGivesAnEmptyMapWithoutThem()
        {
            var engine = Engine(new[] { Add });
            var root = Node("root", TalvadexNodeType.AddNumbers, Inputs(("a", ControlValue.NewNumberValue(4))), root: FSharpOption<bool>.Some(true));
            // Running this node would fail: its type is not in the config.
            var notRoot = Node("other", TalvadexNodeType.NewCustomNode("missing"), Inputs(), root: FSharpOption<bool>.Some(false));

            // Only the root runs, and with no links its output is its own stored 4.
            Assert.Equal(4.0, Number(TalvadexEngine.resolveRootNode(engine, Graph(root, notRoot), null)["output"]));
            // Root set to false and a missing Root (the None the Node helper defaults to) both
            // count as not root, so nothing runs.
            Assert.True(TalvadexEngine.resolveRootNode(engine, Graph(notRoot, Node("none", TalvadexNodeType.AddNumbers, Inputs())), null).IsEmpty);
        }

        [Fact]
        public void ResolvePortUsesTheConfiguredPortResolver()
        {
            // The port resolver gets the port type, the inputs and the value; this one prefixes
            // the value.
            var port = Port("custom", TalvadexPortType.NewCustomPort("custom"), new TalvadexPortType[0], (type, inputs, value) => "resolved " + value);

            Assert.Equal("resolved 7", TalvadexEngine.resolvePort(Engine(new[] { Add }, new[] { port }), TalvadexPortType.NewCustomPort("custom"), Inputs(), 7));
        }

        [Fact]
        public void ResolvePortWithoutAResolverConvertsByPortKind()
        {
            var engine = Engine(new[] { Add });
            // Resolves with empty inputs against an engine whose ports have no resolver, so the
            // built-in conversion by port kind is used.
            object Resolve(TalvadexPortType type, object value) => TalvadexEngine.resolvePort(engine, type, Inputs(), value);

            // A number port gives a plain double, not a ControlValue: the int 4 becomes 4.0.
            Assert.Equal(4.0, Resolve(TalvadexPortType.NumberPort, 4));
            Assert.Equal("42.5", Resolve(TalvadexPortType.StringPort, 42.5));
            // Strings come from the .NET text form, so true becomes True.
            Assert.Equal("True", Resolve(TalvadexPortType.StringPort, true));
            Assert.Equal(true, Resolve(TalvadexPortType.BooleanPort, "true"));
            // For a boolean port a nonzero number is true and zero is false; the text "true"
            // counts, but "yes" does not.
            Assert.Equal(true, Resolve(TalvadexPortType.BooleanPort, 2));
            Assert.Equal(false, Resolve(TalvadexPortType.BooleanPort, 0.0));
            Assert.Equal(false, Resolve(TalvadexPortType.BooleanPort, "yes"));
            var passed = new object();
            // An any port returns the very same object, not a copy.
            Assert.Same(passed, Resolve(TalvadexPortType.AnyPort, passed));
            // The text port, unlike the others here, wraps the value as TextValue.
            Assert.Equal("TextValue \"x\"", Resolve(TalvadexPortType.TextPort, "x").ToString());
        }

        [Fact]
        public void UpdateNodeInputReturnsANewGraphAndLeavesTheOldOne()
        {
            var engine = Engine(new[] { Add });
            var graph = Graph(Node("n", TalvadexNodeType.AddNumbers, Inputs(("a", ControlValue.NewNumberValue(1)))));

            var updated = TalvadexEngine.updateNodeInput(engine, "n", "a", ControlValue.NewNumberValue(9), graph);

            Assert.Equal(9.0, Number(updated["n"].InputData["a"]));
            // Position and width carry over from the old node.
            Assert.Equal((120.0, 10.0, 20.0), (updated["n"].Width, updated["n"].X, updated["n"].Y));
            Assert.Equal(1.0, Number(graph["n"].InputData["a"]));
            // An unknown node id leaves each node as the same instance and adds no node.
            Assert.Same(graph["n"], TalvadexEngine.updateNodeInput(engine, "ghost", "a", ControlValue.NewNumberValue(9), graph)["n"]);
            Assert.False(TalvadexEngine.updateNodeInput(engine, "ghost", "a", ControlValue.NewNumberValue(9), graph).ContainsKey("ghost"));
        }

        [Fact]
        public void UpdateNodeConnectionsReplacesThePortsListInANewGraph()
        {
            var engine = Engine(new[] { Add });
            var graph = Graph(Node("n", TalvadexNodeType.AddNumbers, Inputs(), Links(("a", From("old", "output")))));

            // The port's list is replaced, not appended to, so only the new link remains.
            var updated = TalvadexEngine.updateNodeConnections(engine, "n", "a", From("new", "output"), graph);

            Assert.Equal("new", Assert.Single(updated["n"].Connections["a"]).NodeId);
            Assert.Equal((120.0, 10.0, 20.0), (updated["n"].Width, updated["n"].X, updated["n"].Y));
            Assert.Equal("old", Assert.Single(graph["n"].Connections["a"]).NodeId);
            // An unknown node id adds nothing, so the map keeps its single node.
            Assert.Equal(1, TalvadexEngine.updateNodeConnections(engine, "ghost", "a", From("new", "output"), graph).Count);
        }

        [Fact]
        public void ValidateConnectionChecksTheTargetsAllowedKindsAndRejectsUnknownPorts()
        {
            var numberOut = Port("out", TalvadexPortType.NumberPort, new TalvadexPortType[0]);
            var textOut = Port("text", TalvadexPortType.TextPort, new TalvadexPortType[0]);
            var numberIn = Port("in", TalvadexPortType.NumberPort, new[] { TalvadexPortType.NumberPort });
            var source = Type("source", TalvadexNodeType.NewCustomNode("source"), outputs: new[] { numberOut, textOut });
            var target = Type("target", TalvadexNodeType.NewCustomNode("target"), inputs: new[] { numberIn });
            var engine = Engine(new[] { source, target });
            // Nodes are built from the node types' own kinds so the engine can find their port
            // lists.
            var from = Node("from", source.Type, Inputs());
            var to = Node("to", target.Type, Inputs());

            Assert.True(TalvadexEngine.validateConnection(engine, from, to, "out", "in"));
            // A text output is refused because TextPort is not among the input's accepted kinds.
            Assert.False(TalvadexEngine.validateConnection(engine, from, to, "text", "in"));
            // A source port name the node type lacks throws rather than returning false.
            Assert.Throws<KeyNotFoundException>(() => TalvadexEngine.validateConnection(engine, from, to, "nope", "in"));
        }
    }
}
