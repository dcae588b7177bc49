/*
 * Pins down which devices become nodes of the device tree, where they hang and which category they
 * get. Each test builds a small site with TestHost, registering device types first and then
 * devices with an optional parent id and key/value properties. It then starts the module and
 * checks node ids, parent ids, order or category.
 */
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Core.SceneNodes;
using Xunit;

namespace Ixdalin.MapViewer.Access.Tests
{
    /// <summary>
    /// The rules of the device tree (AccessElementProvider).
    /// </summary>
    public class ElementProviderTests
    {
        /// <summary>
        /// A 05R device with grpid "12" drops out while a 03R device with the same grpid stays, so
        /// the type and the group id decide together.
        /// </summary>
        [Fact]
        public async Task ZoneMembersWithALongGroupIdAreLeftOut()
        {
            var host = new TestHost().Type("05R").Type("07B").Type("03R")
                .Device("member", "05R", null, ("grpid", "12")).Device("zone", "07B", null, ("grpid", "1"))
                .Device("other", "03R", null, ("grpid", "12"));
            await host.StartAsync();

            Assert.Equal(new[] { "other", "zone" }, (await host.NodesAsync()).Keys.OrderBy(k => k));
        }

        [Fact]
        public async Task NormDoorsUnder07aOr07cControllersAreLeftOutInAnyCase()
        {
            // The type ids "07a" and "07C" differ in case, so both matches show that the check
            // ignores case; the controllers themselves stay and only the NORMDOOR devices under
            // them drop out.
            var host = new TestHost().Type("07a").Type("07C").Type("AMC_4W").Type("NORMDOOR")
                .Device("lift", "07a").Device("lift2", "07C").Device("amc", "AMC_4W")
                .Device("hidden", "NORMDOOR", "lift").Device("hidden2", "NORMDOOR", "lift2").Device("shown", "NORMDOOR", "amc");
            await host.StartAsync();

            Assert.Equal(new[] { "amc", "lift", "lift2", "shown" }, (await host.NodesAsync()).Keys.OrderBy(k => k));
        }

        [Fact]
        public async Task RedundantMacGoesUnderItsMainMacBeforeTheFirstChildOrRightAfterIt()
        {
            // rmac1 and rmac2 find their MAC through an equal parentmac value; rmac3's "z" matches
            // no MAC, so it stays as a root node with a null parent.
            var host = new TestHost().Type("MAC").Type("REDUNDANT_MAC").Type("AMC_4W")
                .Device("mac1", "MAC", null, ("parentmac", "x")).Device("rmac1", "REDUNDANT_MAC", null, ("parentmac", "x"))
                .Device("amc", "AMC_4W", "mac1")
                .Device("mac2", "MAC", null, ("parentmac", "y")).Device("rmac2", "REDUNDANT_MAC", null, ("parentmac", "y"))
                .Device("rmac3", "REDUNDANT_MAC", null, ("parentmac", "z"));
            await host.StartAsync();

            // Order matters here: rmac1 must sit directly before amc, the first child of mac1, and
            // rmac2 directly after mac2, which has no children.
            var nodes = (await host.SceneNodesAsync()).ToList();
            var ids = nodes.Select(n => n.Id).ToList();

            Assert.Equal(("mac1", "mac2", (string)null), (nodes.Single(n => n.Id == "rmac1").ParentId, nodes.Single(n => n.Id == "rmac2").ParentId, nodes.Single(n => n.Id == "rmac3").ParentId));
            Assert.Equal(ids.IndexOf("amc") - 1, ids.IndexOf("rmac1"));
            Assert.Equal(ids.IndexOf("mac2") + 1, ids.IndexOf("rmac2"));
        }

        [Fact]
        public async Task CategoryFollowsTheDeviceType()
        {
            var host = new TestHost().Type("DMS").Type("REDUNDANT_MAC").Type("SVSICTRL").Type("AMC_2W")
                .Device("dms", "DMS").Device("rmac", "REDUNDANT_MAC").Device("svs", "SVSICTRL").Device("amc", "AMC_2W");
            await host.StartAsync();

            var nodes = await host.NodesAsync();

            Assert.Equal(new[] { SceneNodeCategory.Location, SceneNodeCategory.Controller, SceneNodeCategory.Panel, SceneNodeCategory.Panel },
                new[] { "dms", "rmac", "svs", "amc" }.Select(id => nodes[id].Category).ToArray());
        }

        [Fact]
        public async Task DeviceOfAnUnknownTypeIsLeftOut()
        {
            // No DeviceType has the id NOT_A_TYPE, so that device yields no node.
            var host = new TestHost().Type("DOOR").Device("door", "DOOR").Device("stray", "NOT_A_TYPE");
            await host.StartAsync();

            Assert.Equal(new[] { "door" }, (await host.NodesAsync()).Keys);
        }
    }
}
