/*
 * Checks the structural equality and printed forms of the node kind, port kind and ControlValue
 * unions, and that a registered plugin record prints its ids. Printed forms matter because, as the
 * serialization tests show, saved graphs name node types by them.
 */
using System.Collections;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Talvadex.Core;
using Xunit;

namespace Talvadex.Tests
{
    public class TypeTests
    {
        /// <summary>
        /// Compares through F# structural equality rather than by reference.
        /// </summary>
        private static bool Same(IStructuralEquatable a, object b) => a.Equals(b, LanguagePrimitives.GenericEqualityComparer);

        [Fact]
        public void NodeTypesEqualByCaseAndNameAndPrintAsASavedGraphNamesThem()
        {
            Assert.True(Same(TalvadexNodeType.NewCustomNode("concatText"), TalvadexNodeType.NewCustomNode("concatText")));
            Assert.False(Same(TalvadexNodeType.NewCustomNode("concatText"), TalvadexNodeType.NewCustomNode("other")));
            // Same name but different cases: the built-in kind is not equal to a custom one named
            // after it.
            Assert.False(Same(TalvadexNodeType.AddNumbers, TalvadexNodeType.NewCustomNode("AddNumbers")));
            Assert.Equal("AddNumbers", TalvadexNodeType.AddNumbers.ToString());
            Assert.Equal("CustomNode \"concatText\"", TalvadexNodeType.NewCustomNode("concatText").ToString());
            // The printed forms differ too, so both kinds stay apart in a saved graph.
            Assert.NotEqual(TalvadexNodeType.AddNumbers.ToString(), TalvadexNodeType.NewCustomNode("AddNumbers").ToString());
        }

        [Fact]
        public void PortTypesEqualByCaseAndId()
        {
            Assert.True(Same(TalvadexPortType.NewCustomPort("number"), TalvadexPortType.NewCustomPort("number")));
            Assert.False(Same(TalvadexPortType.NewCustomPort("number"), TalvadexPortType.NewCustomPort("text")));
            Assert.False(Same(TalvadexPortType.NumberPort, TalvadexPortType.TextPort));
            // Contains finds a separately built CustomPort("text") because the comparison is
            // structural.
            Assert.True(ArrayModule.Contains(TalvadexPortType.NewCustomPort("text"), new[] { TalvadexPortType.NumberPort, TalvadexPortType.NewCustomPort("text") }));
        }

        [Fact]
        public void ControlValueOfEachKindPrintsItsCaseAndValue()
        {
            // A whole number prints with .0 in F# float formatting.
            Assert.Equal("NumberValue 8.0", ControlValue.NewNumberValue(8).ToString());
            Assert.Equal("TextValue \"Hello\"", ControlValue.NewTextValue("Hello").ToString());
            Assert.Equal("BooleanValue true", ControlValue.NewBooleanValue(true).ToString());
            Assert.Equal("SelectValue \"red\"", ControlValue.NewSelectValue("red").ToString());
            Assert.Equal("MultiSelectValue [|\"a\"; \"b\"|]", ControlValue.NewMultiSelectValue(new[] { "a", "b" }).ToString());
            // ObjectValue prints the wrapped object in the same F# formatting.
            Assert.Equal("ObjectValue [|10.0; 5.0|]", ControlValue.NewObjectValue(new object[] { 10.0, 5.0 }).ToString());
        }

        [Fact]
        public void RegisteredPluginPrintsItsStructure()
        {
            var manager = new PluginManager();
            var numberPort = Graphs.Port("number", TalvadexPortType.NumberPort, new[] { TalvadexPortType.NumberPort });
            manager.RegisterPlugin(Graphs.Plugin("printed-plugin", new[] { Graphs.Type("printed-add", TalvadexNodeType.AddNumbers, new[] { numberPort }) }, new[] { numberPort }));

            // plugins is indexed by plugin id, and the record's printed form quotes its string
            // fields.
            string text = manager.plugins["printed-plugin"].ToString();

            Assert.Contains("\"printed-plugin\"", text);
            Assert.Contains("\"printed-add\"", text);
        }
    }
}
