/*
 * Checks that registering a plugin calls its initialize hook with the config the manager then
 * hands out. Lookups by an unregistered id come back empty.
 */
using Microsoft.FSharp.Core;
using Talvadex.Core;
using Xunit;
using static Talvadex.Tests.Graphs;

namespace Talvadex.Tests
{
    public class PluginManagerTests
    {
        [Fact]
        public void RegisterPluginRunsItsInitializeHookAndGetConfigAndGetEngineFindOnlyRegisteredIds()
        {
            TalvadexConfig seen = null;
            var initialize = FSharpOption<FSharpFunc<TalvadexConfig, Unit>>.Some(FuncConvert.FromAction<TalvadexConfig>(config => seen = config));
            var manager = new PluginManager();

            manager.RegisterPlugin(Plugin("hooked", new[] { Type("add-numbers", TalvadexNodeType.AddNumbers) }, initialize: initialize));

            // The hook has already run by the time RegisterPlugin returns.
            Assert.NotNull(seen);
            Assert.Same(seen, manager.GetConfig("hooked").Value);
            Assert.Same(seen, manager.GetEngine("hooked").Value.Config);
            Assert.True(seen.NodeTypes.ContainsKey("add-numbers"));
            // F# None shows up as null from C#.
            Assert.Null(manager.GetEngine("never-registered"));
            Assert.Null(manager.GetConfig("never-registered"));
        }
    }
}
