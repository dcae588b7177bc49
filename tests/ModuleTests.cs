/*
 * Drives each service the module offers through TestHost, as the host reaches it: scene nodes,
 * visuals, commands, events, access areas, options and lifecycle. TestHost registers site data,
 * initializes the module with a notification proxy and reads the services back. Most tests start
 * from DoorSite, publish state notifications through the proxy and assert what reaches subscribers
 * or the client. StartAsync runs before any service is read, and the Refresh and Terminate tests
 * act on a module that has already started.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Commands;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.Desktop.States;
using Ixdalin.MapView.Core.SceneNodes;
using Xunit;
using CommandContext = Ixdalin.MapView.Core.Commands.CommandContext;

namespace Ixdalin.MapViewer.Access.Tests
{
    /// <summary>
    /// One test for each service that the module gives the host, reached as the host reaches it.
    /// </summary>
    public class ModuleTests
    {
        /// <summary>
        /// Builds a site whose DOOR device has an OPEN value named "Door open", an executable
        /// DoorBlock command in the ACE domain and area A1 with MaxNo "10"; tests add states or
        /// devices before starting.
        /// </summary>
        private static TestHost DoorSite()
        {
            var host = new TestHost().Type("DOOR").Device("door", "DOOR");
            host.Data.StateTypes.Add(new StateType { Id = "DOOR", StateValueTypes = { new StateValueType { StateTypeId = "DOOR", Id = "OPEN", Name = "Door open" } } });
            host.Data.CommandTypes.Add(new CommandType { Id = "DoorBlock", Name = "Block", Description = "Blocks the door", DomainId = "ACE" });
            host.Data.CommandStatuses["door"] = new List<CommandStatus> { new CommandStatus { CommandTypeId = "DoorBlock", CanExecute = true } };
            host.Data.Areas.Add(new Area { Id = "A1", Name = "Hall", DomainId = "ACE", Properties = { ["MaxNo"] = "10" } });
            return host;
        }

        [Fact]
        public async Task ModuleDeclaresItsIdentityAndReadsTheHostsOptionValues()
        {
            var host = new TestHost();
            host.Options["Authority address"] = "https://identity.test/";
            host.Options["User name"] = "operator";

            await host.StartAsync();

            // Option names are compared in order, and the values set in host.Options before the
            // start must reach the module's context.
            Assert.Equal((AccessConstants.ModuleGuid, "Access Control"), (host.Module.ModuleId, host.Module.ModuleName));
            Assert.Equal(new[] { "Authority address", "User name" }, host.Module.ModuleOptions.Select(o => o.Name));
            Assert.Equal(("https://identity.test/", "operator"), (host.ModuleOptions.Authority, host.ModuleOptions.UserName));
        }

        [Fact]
        public async Task InitializeSubscribesAndLoadsTheCurrentStatesOnConnect()
        {
            var host = DoorSite().State("door", "DOOR", "OPEN");

            // Initialization succeeds without a connection, but no state is loaded until the proxy
            // connects.
            Assert.True(await host.StartAsync(connect: false));
            Assert.Null((await host.VisualAsync("DOOR", "door")).State);

            // Connecting afterwards loads the current states, so OPEN appears without any publish.
            await host.Proxy.ConnectAsync();

            Assert.Equal("OPEN", (await host.VisualAsync("DOOR", "door")).State.State.Value);
        }

        [Fact]
        public async Task DeviceTreeHasOneNodePerShownDevice()
        {
            var host = new TestHost()
                .Type("MAC", "DeviceFamilies.MainAccessController").Type("AMC_4W", "DeviceFamilies.AccessController")
                .Type("RDR", "DeviceFamilies.Reader").Type("WS_NT")
                .Device("mac", "MAC").Device("amc", "AMC_4W", "mac").Device("reader", "RDR", "amc").Device("ws", "WS_NT", "mac");
            await host.StartAsync();

            var nodes = await host.NodesAsync();

            // WS_NT is a registered type, yet its device gets no node; mac is the root Controller,
            // amc a Panel under it and reader a Sensor under amc.
            Assert.Equal(new[] { "amc", "mac", "reader" }, nodes.Keys.OrderBy(k => k));
            Assert.Equal((null, SceneNodeCategory.Controller), (nodes["mac"].ParentId, nodes["mac"].Category));
            Assert.Equal(("mac", SceneNodeCategory.Panel), (nodes["amc"].ParentId, nodes["amc"].Category));
            Assert.Equal(("amc", SceneNodeCategory.Sensor), (nodes["reader"].ParentId, nodes["reader"].Category));
        }

        [Fact]
        public async Task NodeVisualTakesTheIconSetOfItsTypeThenFamilyThenTheGenericIcon()
        {
            // BARRIER has its own set, RDR_A and RDR_B share the set of their Reader family, and
            // ODD falls through to the generic icon.
            var host = new TestHost().Type("BARRIER").Type("RDR_A", "DeviceFamilies.Reader").Type("RDR_B", "DeviceFamilies.Reader").Type("ODD", "Families.Odd");
            await host.StartAsync();

            var own = (await host.VisualAsync("BARRIER")).IconSet;
            var family = (await host.VisualAsync("RDR_A")).IconSet;
            var unknownFamily = (await host.VisualAsync("ODD")).IconSet;

            Assert.All(new[] { own, family, unknownFamily }, Assert.NotNull);
            Assert.Same(family, (await host.VisualAsync("RDR_B")).IconSet);
            // A type id with no registered type gets the same generic set as ODD, and three
            // distinct instances show that the three levels differ.
            Assert.Same(unknownFamily, (await host.VisualAsync("MISSING_TYPE")).IconSet);
            Assert.Equal(3, new[] { own, family, unknownFamily }.Distinct().Count());
            // A node of another module gets no visual at all.
            Assert.Null(await host.VisualAsync("BARRIER", moduleId: "another module"));
        }

        [Fact]
        public async Task StateNotificationReachesVisualSubscribers()
        {
            var host = DoorSite();
            await host.StartAsync();
            var visuals = new List<SceneNodeVisual>();
            await host.Module.SceneNodeVisualProvider.SubscribeAsync(v => { visuals.Add(v); return Task.CompletedTask; });

            // Of the three notifications only the one for the known device produces a visual; the
            // area range and the DOOR state for an id with no device reach no subscriber.
            await host.PublishAsync("door", "DOOR", "OPEN");
            await host.PublishAsync("A1", "AREA_RANGE", "3");
            await host.PublishAsync("nowhere", "DOOR", "OPEN");

            var visual = Assert.Single(visuals);
            Assert.Equal(("door", "DOOR", "DOOR", "OPEN"), (visual.Id, visual.TypeId, visual.State.StateTypeId, visual.State.State.Value));
            Assert.NotNull(visual.IconSet);
        }

        [Fact]
        public async Task DeviceStateGetsTheSpecificationOfItsTypeAndValueWithTheLocalizedName()
        {
            var host = DoorSite().State("door", "DOOR", "OPEN");
            await host.StartAsync();

            var stateVisual = Assert.Single((await host.VisualAsync("DOOR", "door")).State.StateVisuals);

            // The descriptor pairs the state key with the value, and the localized name comes from
            // the StateValueType registered by DoorSite.
            Assert.Equal(new StateDescriptor("DOOR", "OPEN"), stateVisual.Specification.Descriptor);
            Assert.Equal((OverlayStyle.Replace, OverlayAnchorStyle.Center, "Door open"),
                (stateVisual.Specification.Style, stateVisual.Specification.Anchor, stateVisual.Specification.LocalizedName));
        }

        [Fact]
        public async Task CommandMenuListsTheDevicesCommands()
        {
            var host = DoorSite();
            await host.StartAsync();

            // The status list stored for door yields exactly one menu entry.
            var command = Assert.Single(await host.Module.CommandProvider.GetCommandsByDeviceId("door"));

            // Group repeats the command name, and ReasonText is empty when CanExecute is true.
            Assert.Equal(("DoorBlock", "Block", "Blocks the door", "Block", true, ""),
                (command.Id, command.Name, command.Description, command.Group, command.CanExecute, command.ReasonText));
        }

        [Fact]
        public async Task ExecutedCommandReachesTheClientWithItsParameters()
        {
            var host = DoorSite();
            await host.StartAsync();
            var context = new CommandContext { Parameters = new Dictionary<string, string> { ["duration"] = "5" } };

            var result = await host.Module.CommandBroker.ExecuteAsync("DoorBlock", "door", context);
            // A null command type id fails with error code 400 and executes nothing, so
            // ExecutedCommands holds a single entry.
            var missing = await host.Module.CommandBroker.ExecuteAsync(null, "door");

            Assert.True(result.Success);
            var executed = Assert.Single(host.Client.ExecutedCommands);
            Assert.Equal(("DoorBlock", "door", "5"), (executed.CommandTypeId, executed.DeviceId, executed.Parameters["duration"]));
            Assert.Equal((false, 400), (missing.Success, missing.Error.Code));
        }

        [Fact]
        public async Task BulkCommandRunsForEachElement()
        {
            var host = DoorSite().Device("door2", "DOOR");
            // door2 shares door's status list, so DoorBlock can execute on both.
            host.Data.CommandStatuses["door2"] = host.Data.CommandStatuses["door"];
            await host.StartAsync();
            var context = new CommandContext { Parameters = new Dictionary<string, string> { ["duration"] = "5" } };

            var result = await host.Module.CommandBroker.ExecuteBulkAsync("DoorBlock", new[] { "door", "door2" }, context);

            Assert.True(result.Success);
            // Commands run in the order of the id array, and each one gets the same parameters.
            Assert.Equal(new[] { "door", "door2" }, host.Client.ExecutedCommands.Select(c => c.DeviceId));
            Assert.All(host.Client.ExecutedCommands, c => Assert.Equal("5", c.Parameters["duration"]));
        }

        [Fact]
        public async Task EventTypesAreThoseOfTheAccessDomain()
        {
            var host = new TestHost();
            host.Data.EventTypes.Add(new EventType { Id = "DOOR_FORCED", Name = "Door forced", DomainId = "ACE" });
            host.Data.EventTypes.Add(new EventType { Id = "FIRE", Name = "Fire", DomainId = "FIRE" });
            await host.StartAsync();

            // Only event types of the ACE domain are returned; FIRE is filtered out.
            var eventType = Assert.Single(await host.Module.EventsProvider.GetEventTypes());

            Assert.Equal(("DOOR_FORCED", "Door forced", "ACE"), (eventType.Id, eventType.Name, eventType.DomainId));
        }

        [Fact]
        public async Task AccessAreasCarryMaxNoCounterAndArmedFlag()
        {
            var host = DoorSite().State("A1", "AREA_RANGE", "4").State("A1", "AREA_IDS", "ARMED");
            // FF01 is in the ACE domain but has no name or properties, and it is not among the
            // returned areas.
            host.Data.Areas.Add(new Area { Id = "FF01", DomainId = "ACE" });
            await host.StartAsync();

            var area = Assert.Single(await host.Module.AccessAreasProvider.GetAllAsync());

            // MaxNo is parsed from the "10" property, Counter comes from the AREA_RANGE value "4",
            // and IsArmed is true from the AREA_IDS value "ARMED".
            Assert.Equal(("A1", 10, 4, true), (area.Id, area.MaxNo, area.Counter, area.IsArmed));
        }

        [Fact]
        public async Task AreaNotificationsReachTheCallbacksUntilTheHandleIsDisposed()
        {
            var host = DoorSite();
            await host.StartAsync();
            var calls = new List<string>();
            var handle = await host.Module.AccessAreasProvider.SubscribeAsync(
                (id, counter) => { calls.Add($"{id} counter {counter}"); return Task.CompletedTask; },
                (id, armed) => { calls.Add($"{id} armed {armed}"); return Task.CompletedTask; });

            await host.PublishAsync("A1", "AREA_RANGE", "5");
            await host.PublishAsync("A1", "AREA_IDS", "ARMED");
            // After the handle is disposed, counter 6 reaches no callback; the earlier ARMED value
            // arrives as true.
            await handle.DisposeAsync();
            await host.PublishAsync("A1", "AREA_RANGE", "6");

            Assert.Equal(new[] { "A1 counter 5", "A1 armed True" }, calls);
        }

        [Fact]
        public async Task RefreshFetchesDevicesAgainRereadsOptionsAndReloadsStates()
        {
            var host = DoorSite();
            await host.StartAsync();
            // Nodes are read once before the change, so the later read must come from the refresh
            // rather than from a first load.
            await host.NodesAsync();

            host.Device("door2", "DOOR").State("door2", "DOOR", "OPEN");
            host.Options["User name"] = "second operator";
            // The refresh picks up the new device, the changed option value and door2's stored
            // OPEN state.
            await host.Module.RefreshAsync();

            Assert.Contains("door2", (await host.NodesAsync()).Keys);
            Assert.Equal("second operator", host.ModuleOptions.UserName);
            Assert.Equal("OPEN", (await host.VisualAsync("DOOR", "door2")).State.State.Value);
        }

        [Fact]
        public async Task TerminateDropsSubscriptions()
        {
            var host = DoorSite();
            await host.StartAsync();
            var calls = 0;
            await host.Module.SceneNodeVisualProvider.SubscribeAsync(_ => { calls++; return Task.CompletedTask; });
            await host.Module.AccessAreasProvider.SubscribeAsync((_, _) => { calls++; return Task.CompletedTask; }, (_, _) => { calls++; return Task.CompletedTask; });

            // Terminating removes both the visual and the area subscriptions, so neither publish
            // calls back.
            await host.Module.TerminateAsync();
            await host.PublishAsync("door", "DOOR", "OPEN");
            await host.PublishAsync("A1", "AREA_RANGE", "2");

            Assert.Equal(0, calls);
        }
    }
}
