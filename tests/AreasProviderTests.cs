using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client.Models;
using Xunit;

namespace Ixdalin.MapViewer.Access.Tests
{
    /// <summary>
    /// The rules of the access areas (AccessAreasProvider).
    /// </summary>
    public class AreasProviderTests
    {
        private static async Task<TestHost> StartAsync()
        {
            var host = new TestHost();
            host.Data.Areas.Add(new Area { Id = "A1", DomainId = "ACE" });
            await host.StartAsync();
            return host;
        }

        [Fact]
        public async Task AreaWithoutStatesOrMaxNoCountsZeroAndIsNotArmed()
        {
            var host = new TestHost().State("A1", "AREA_IDS", "DISARMED");
            host.Data.Areas.Add(new Area { Id = "A1", DomainId = "ACE" });
            await host.StartAsync();

            var area = Assert.Single(await host.Module.AccessAreasProvider.GetAllAsync());

            Assert.Equal((0, 0, false), (area.MaxNo, area.Counter, area.IsArmed));
        }

        [Fact]
        public async Task UnparsableCounterIsZeroWhenLoadedAndWhenLive()
        {
            var host = new TestHost().State("A1", "AREA_RANGE", "many");
            host.Data.Areas.Add(new Area { Id = "A1", DomainId = "ACE" });
            await host.StartAsync();
            var counters = new List<int>();
            await host.Module.AccessAreasProvider.SubscribeAsync((_, c) => { counters.Add(c); return Task.CompletedTask; }, (_, _) => Task.CompletedTask);

            Assert.Equal(0, Assert.Single(await host.Module.AccessAreasProvider.GetAllAsync()).Counter);
            await host.PublishAsync("A1", "AREA_RANGE", "many");

            Assert.Equal(new[] { 0 }, counters);
        }

        [Fact]
        public async Task AreasBeforeASessionIsActiveAreNull()
        {
            var host = new TestHost { Session = null };
            host.Data.Areas.Add(new Area { Id = "A1", DomainId = "ACE" });
            await host.StartAsync();

            Assert.Null(await host.Module.AccessAreasProvider.GetAllAsync());
        }

        [Fact]
        public async Task FailingSubscriberDoesNotStopTheOthers()
        {
            var host = await StartAsync();
            var armed = new List<bool>();
            await host.Module.AccessAreasProvider.SubscribeAsync((_, _) => Task.CompletedTask, (_, _) => throw new InvalidOperationException());
            await host.Module.AccessAreasProvider.SubscribeAsync((_, _) => Task.CompletedTask, (_, a) => { armed.Add(a); return Task.CompletedTask; });

            await host.PublishAsync("A1", "AREA_IDS", "DISARMED");

            Assert.Equal(new[] { false }, armed);
        }

        [Fact]
        public async Task DisposingTwiceLeavesOtherSubscriptions()
        {
            var host = await StartAsync();
            var armed = new List<bool>();
            var handle = await host.Module.AccessAreasProvider.SubscribeAsync((_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask);
            await host.Module.AccessAreasProvider.SubscribeAsync((_, _) => Task.CompletedTask, (_, a) => { armed.Add(a); return Task.CompletedTask; });

            await handle.DisposeAsync();
            await handle.DisposeAsync();
            await host.PublishAsync("A1", "AREA_IDS", "ARMED");

            Assert.Equal(new[] { true }, armed);
        }
    }
}
