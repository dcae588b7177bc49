/*
 * Covers how published states are stored and turned into state visuals. The tests check which
 * values get a visual, how an older timestamp loses to a newer one, how threat levels get names,
 * what is dropped, and how state and state type lists are read page by page. Each test publishes
 * through the host's proxy or stores states before the start, then reads the State of a node
 * visual.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Desktop.States;
using Xunit;

namespace Ixdalin.MapViewer.Access.Tests
{
    /// <summary>
    /// The rules of the device states (StatesRepository, StateVisualMetadataProvider, the paging extensions).
    /// </summary>
    public class StatesTests
    {
        private static async Task<TestHost> StartAsync()
        {
            var host = new TestHost().Type("DOOR").Device("door", "DOOR");
            await host.StartAsync();
            return host;
        }

        /// <summary>
        /// Returns null when the node has no stored state.
        /// </summary>
        private static async Task<StateModel> StateAsync(TestHost host, string id, string typeId = "DOOR")
        {
            return (await host.VisualAsync(typeId, id)).State;
        }

        [Fact]
        public async Task StateWithoutSpecificationIsKeptWithoutVisual()
        {
            var host = await StartAsync();

            await host.PublishAsync("door", "DOOR", "CLOSED");

            // CLOSED has no specification, so the value is stored but carries no visual.
            var state = await StateAsync(host, "door");
            Assert.Equal("CLOSED", state.State.Value);
            Assert.Empty(state.StateVisuals);
        }

        [Fact]
        public async Task ThreatLevelIsNamedFromTheThreatLevelsOrByItsNumber()
        {
            var host = new TestHost().Type("MAC").Device("mac", "MAC").Device("mac2", "MAC");
            host.Data.ThreatLevels.Add(new ThreatLevel { Number = 3, Name = "Lockdown" });
            await host.StartAsync();

            // Level 3 takes its name from the registered threat level; level 4 has none and falls
            // back to its number.
            await host.PublishAsync("mac", "MAC_THREAT_LEVEL", "3");
            await host.PublishAsync("mac2", "MAC_THREAT_LEVEL", "4");

            Assert.Equal("Lockdown", (await StateAsync(host, "mac", "MAC")).StateVisuals.Single().Specification.LocalizedName);
            Assert.Equal("4", (await StateAsync(host, "mac2", "MAC")).StateVisuals.Single().Specification.LocalizedName);
        }

        [Fact]
        public async Task OlderStateKeepsTheNewerVisualAndANewerOneReplacesIt()
        {
            var host = await StartAsync();

            await host.PublishAsync("door", "DOOR", "OPEN", minute: 10);
            // Minute 5 is older than minute 10, so CLOSED does not replace the OPEN visual; the
            // newer CLOSED at minute 20 does, and it leaves no visual because CLOSED has none.
            await host.PublishAsync("door", "DOOR", "CLOSED", minute: 5);
            var afterOlder = (await StateAsync(host, "door")).StateVisuals.ToList();
            await host.PublishAsync("door", "DOOR", "CLOSED", minute: 20);

            Assert.Equal("OPEN", afterOlder.Single().Specification.Descriptor.StateValue);
            Assert.Empty((await StateAsync(host, "door")).StateVisuals);
        }

        [Fact]
        public async Task EachStateKeyHoldsItsOwnVisual()
        {
            var host = await StartAsync();

            await host.PublishAsync("door", "DOOR", "OPEN");
            // DOOR and TAMPER are separate keys on one device, so the second publish adds a visual
            // instead of replacing the first.
            await host.PublishAsync("door", "TAMPER", "ALERT");

            Assert.Equal(new[] { "DOOR", "TAMPER" }, (await StateAsync(host, "door")).StateVisuals.Select(v => v.Specification.Descriptor.StateKey));
        }

        [Fact]
        public async Task EmptyStateIsIgnored()
        {
            var host = await StartAsync();
            var calls = 0;
            await host.Module.SceneNodeVisualProvider.SubscribeAsync(_ => { calls++; return Task.CompletedTask; });

            // An empty value and a null type id are both dropped before they reach subscribers or
            // storage.
            await host.PublishAsync("door", "DOOR", "");
            await host.PublishAsync("door", null, "OPEN");

            Assert.Equal(0, calls);
            Assert.Null(await StateAsync(host, "door"));
        }

        [Fact]
        public async Task RootIdsHaveNoState()
        {
            var host = await StartAsync();

            // This source id is published, yet no state is kept for it.
            await host.PublishAsync("ROOT-1-ID", "DOOR", "OPEN");

            Assert.Null(await StateAsync(host, "ROOT-1-ID"));
        }

        [Fact]
        public async Task StatesAndStateTypesAreReadAcrossSeveralPages()
        {
            var host = new TestHost().Type("DOOR");
            // With a page size of 2, the five states take three pages, and the six state types put
            // DOOR last, on page 3 (T0 T1, T2 T3, T4 DOOR).
            host.Client.PageSize = 2;
            for (var i = 0; i < 5; i++)
            {
                host.Device("door" + i, "DOOR").State("door" + i, "DOOR", "OPEN");
                host.Data.StateTypes.Add(new StateType { Id = "T" + i });
            }

            host.Data.StateTypes.Add(new StateType { Id = "DOOR", StateValueTypes = { new StateValueType { StateTypeId = "DOOR", Id = "OPEN", Name = "Open, from page 3" } } });
            await host.StartAsync();

            for (var i = 0; i < 5; i++)
            {
                Assert.Equal("Open, from page 3", (await StateAsync(host, "door" + i)).StateVisuals.Single().Specification.LocalizedName);
            }
        }
    }
}
