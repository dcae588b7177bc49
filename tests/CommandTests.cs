using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Authorization;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Notifications;
using Xunit;

namespace Ixdalin.MapViewer.Access.Tests
{
    /// <summary>
    /// The rules of the command menu and the command broker (AccessCommandProvider, AccessCommandBroker).
    /// </summary>
    public class CommandTests
    {
        private static TestHost Site(params CommandStatus[] statuses)
        {
            var host = new TestHost().Type("DOOR").Device("door", "DOOR").Device("door2", "DOOR");
            foreach (var id in new[] { "DoorBlock", "DoorUnblock", "EnablePermanentOpen", "Special" })
            {
                host.Data.CommandTypes.Add(new CommandType { Id = id, Name = id + " name", DomainId = "ACE" });
            }

            host.Data.CommandStatuses["door"] = statuses.ToList();
            return host;
        }

        private static CommandStatus Status(string id, bool canExecute, ReasonType reason = ReasonType.None, string reasonText = "reason")
        {
            return new CommandStatus { CommandTypeId = id, CanExecute = canExecute, ReasonType = reason, ReasonText = reasonText };
        }

        [Fact]
        public async Task BlockedCommandsAreHiddenAndReasonsShownOnlyWhenTheyCannotExecute()
        {
            var host = Site(Status("DoorBlock", true), Status("DoorUnblock", false, ReasonType.NotRequested, "Door is not blocked"),
                Status("EnablePermanentOpen", false, ReasonType.Blocked), Status("Special", true));
            await host.StartAsync();

            var commands = (await host.Module.CommandProvider.GetCommandsByDeviceId("door")).ToList();

            Assert.Equal(new[] { ("DoorBlock", "Block", ""), ("DoorUnblock", "Block", "Door is not blocked"), ("Special", "", "") },
                commands.Select(c => (c.Id, c.Group, c.ReasonText)));
        }

        [Fact]
        public async Task CommandWithoutCommandTypeGivesAnEmptyMenu()
        {
            var host = Site(Status("DoorBlock", true), Status("Unknown", true));
            await host.StartAsync();

            Assert.Empty(await host.Module.CommandProvider.GetCommandsByDeviceId("door"));
        }

        [Fact]
        public async Task ClientErrorComesBackWithItsCodeAndMessage()
        {
            var host = Site(Status("DoorBlock", false, ReasonType.None, "Door is offline"));
            await host.StartAsync();

            var result = await host.Module.CommandBroker.ExecuteAsync("DoorBlock", "door");

            Assert.Equal((false, 409, "Door is offline"), (result.Success, result.Error.Code, result.Error.Message));
        }

        [Fact]
        public async Task NoSessionOrASessionWithoutClientGivesError500()
        {
            foreach (var session in new[] { null, new Session(null) })
            {
                var module = new TestHost().Module;
                await module.InitializeAsync(new ModuleOptionsProvider(new Dictionary<string, string>()), null, null, new SessionProvider(session), null, new NotificationProxy());

                var result = await module.CommandBroker.ExecuteAsync("DoorBlock", "door");

                Assert.Equal((false, 500), (result.Success, result.Error.Code));
            }
        }

        [Fact]
        public async Task BulkGivesTheFirstFailureAfterRunningEveryElement()
        {
            var host = Site(Status("DoorBlock", true));
            await host.StartAsync();

            var result = await host.Module.CommandBroker.ExecuteBulkAsync("DoorBlock", new[] { "door", "door2", "ghost" }, null);

            Assert.Equal(new[] { "door", "door2", "ghost" }, host.Client.ExecutedCommands.Select(c => c.DeviceId));
            Assert.Equal((false, 404), (result.Success, result.Error.Code));
            Assert.Contains("door2", result.Error.Message);
        }

        [Fact]
        public async Task BulkWithoutCommandOrElementsGivesError400()
        {
            var host = Site(Status("DoorBlock", true));
            await host.StartAsync();

            var noElements = await host.Module.CommandBroker.ExecuteBulkAsync("DoorBlock", new string[0], null);
            var noCommand = await host.Module.CommandBroker.ExecuteBulkAsync(null, new[] { "door" }, null);

            Assert.Equal((400, "Incomplete parameter."), (noElements.Error.Code, noElements.Error.Message));
            Assert.Equal((400, "Incomplete parameter."), (noCommand.Error.Code, noCommand.Error.Message));
            Assert.Empty(host.Client.ExecutedCommands);
        }
    }
}
