/*
 * Checks how plain values and ControlValue cases convert. toNumber reads text it can't parse as
 * zero, fromObj picks a case from the value's runtime type, and toObj hands the wrapped value
 * back.
 */
using Talvadex.Core;
using Xunit;

namespace Talvadex.Tests
{
    public class ControlValueModuleTests
    {
        [Fact]
        public void ToNumberOfTextThatDoesNotParseIsZero()
        {
            Assert.Equal(0.0, ControlValueModule.toNumber(ControlValue.NewTextValue("five")));
        }

        [Fact]
        public void FromObjMapsEachKindAndToObjGivesTheValueBack()
        {
            Assert.Equal("TextValue \"a\"", ControlValueModule.fromObj("a").ToString());
            Assert.Equal("NumberValue 2.5", ControlValueModule.fromObj(2.5).ToString());
            // An int is widened, so 3 lands in the same NumberValue case as a double and prints as
            // 3.0.
            Assert.Equal("NumberValue 3.0", ControlValueModule.fromObj(3).ToString());
            Assert.Equal("BooleanValue true", ControlValueModule.fromObj(true).ToString());
            Assert.Equal("MultiSelectValue [|\"a\"; \"b\"|]", ControlValueModule.fromObj(new[] { "a", "b" }).ToString());
            // A decimal gets no number case of its own and falls to ObjectValue.
            Assert.Equal("ObjectValue 1.5M", ControlValueModule.fromObj(1.5m).ToString());
            Assert.Equal(new[] { "a", "b" }, ControlValueModule.toObj(ControlValueModule.fromObj(new[] { "a", "b" })));
            Assert.Equal("a", ControlValueModule.toObj(ControlValueModule.fromObj("a")));
        }
    }
}
