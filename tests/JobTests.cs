using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Core.SceneNodes;
using Xunit;

namespace Ixdalin.MapViewer.Access.Tests
{
    /// <summary>
    /// One test a job of the module, reached through the module as the host reaches it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public async Task DeviceTreeHasOneNodePerShownDevice()
        {
            var host = new TestHost()
                .Type("MAC", "DeviceFamilies.MainAccessController").Type("AMC_4W", "DeviceFamilies.AccessController")
                .Type("RDR", "DeviceFamilies.Reader").Type("WS_NT")
                .Device("mac", "MAC").Device("amc", "AMC_4W", "mac").Device("reader", "RDR", "amc").Device("ws", "WS_NT", "mac");
            await host.StartAsync();

            var nodes = await host.NodesAsync();

            Assert.Equal(new[] { "amc", "mac", "reader" }, nodes.Keys.OrderBy(k => k));
            Assert.Equal((null, SceneNodeCategory.Controller), (nodes["mac"].ParentId, nodes["mac"].Category));
            Assert.Equal(("mac", SceneNodeCategory.Panel), (nodes["amc"].ParentId, nodes["amc"].Category));
            Assert.Equal(("amc", SceneNodeCategory.Sensor), (nodes["reader"].ParentId, nodes["reader"].Category));
        }

        [Fact]
        public async Task NodeVisualTakesTheIconSetOfItsTypeThenFamilyThenTheGenericIcon()
        {
            var host = new TestHost().Type("BARRIER").Type("RDR_A", "DeviceFamilies.Reader").Type("RDR_B", "DeviceFamilies.Reader").Type("ODD", "Families.Odd");
            await host.StartAsync();

            var own = (await host.VisualAsync("BARRIER")).IconSet;
            var family = (await host.VisualAsync("RDR_A")).IconSet;
            var unknownFamily = (await host.VisualAsync("ODD")).IconSet;

            Assert.All(new[] { own, family, unknownFamily }, Assert.NotNull);
            Assert.Same(family, (await host.VisualAsync("RDR_B")).IconSet);
            Assert.Same(unknownFamily, (await host.VisualAsync("MISSING_TYPE")).IconSet);
            Assert.Equal(3, new[] { own, family, unknownFamily }.Distinct().Count());
            Assert.Null(await host.VisualAsync("BARRIER", moduleId: "another module"));
        }
    }
}
