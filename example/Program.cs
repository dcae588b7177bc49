// Plays the map-viewer host's part: loads the Access Control module with the stand-in services of stubs/
// over a site file, prints what the module gives, and runs one command a line from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core.Authorization;
using Ixdalin.MapView.Core.Desktop;
using Ixdalin.MapView.Core.Desktop.SceneNodes;
using Ixdalin.MapView.Core.Notifications;
using Ixdalin.MapView.Core.SceneNodes;
using Ixdalin.MapViewer.Access.Extensions;
using Newtonsoft.Json;
using Serilog;
using CommandContext = Ixdalin.MapView.Core.Commands.CommandContext;
using CommandResult = Ixdalin.MapView.Core.Commands.CommandResult;

namespace Ixdalin.MapViewer.Access.Example
{
    /// <summary>
    /// The site file: the server's data set and the host's values for the module's options.
    /// </summary>
    public class Site
    {
        /// <summary>
        /// Option values as plain strings by option name; Main hands the whole dictionary to
        /// ModuleOptionsProvider when the module is initialized, and a key absent from the JSON
        /// simply leaves the dictionary empty of it.
        /// </summary>
        public Dictionary<string, string> Options { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The in-memory client answers every query from this data set, and the "state" command
        /// edits its States list in place, so later queries by the module see the change.
        /// </summary>
        public ClientDataSet Data { get; set; } = new ClientDataSet();
    }

    public static class Program
    {
        /// <summary>
        /// Printed for an unknown command and also for a known one with the wrong number of words,
        /// because each case in RunAsync is guarded by a word count and falls through to default
        /// otherwise.
        /// </summary>
        private const string Help = "commands: nodes | visual ID | commands ID | exec COMMAND ID [key=value ...] | bulk COMMAND ID,ID,... | events | areas | state SOURCE TYPE VALUE | refresh | quit";

        /// <summary>
        /// A short label per icon set instance: the placeholder art is blank, so this tells two sets apart.
        /// </summary>
        private static readonly Dictionary<IconSet, string> _iconSetLabels = new Dictionary<IconSet, string>();

        /// <summary>
        /// Returns 2 on a wrong argument count and 0 after "quit" or end of input. The proxy is
        /// connected before the module is initialized: NotificationProxy runs a subscriber's
        /// onConnected inside SubscribeAsync once connected, so anything the module subscribes
        /// during InitializeAsync gets its onConnected at once.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Ixdalin.MapViewer.Access.Example.exe SITE.json");
                return 2;
            }

            var site = JsonConvert.DeserializeObject<Site>(File.ReadAllText(args[0]));
            // Set before the module is built, since the module takes Log.Logger in its
            // constructor; only warnings and errors reach the console, so they don't drown the
            // command output.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Warning().WriteTo.Console().CreateLogger();
            // The same client instance goes to RunAsync, so the "state" command changes the very
            // data set the module's session queries.
            var client = new InMemoryMapViewClient(site.Data);
            var proxy = new NotificationProxy();
            var module = new AccessMapViewerModule(Log.Logger);

            // Name, id and options are read before initialization, so they must not depend on the
            // site's option values.
            Console.WriteLine($"module {module.ModuleId} \"{module.ModuleName}\"");
            foreach (var option in module.ModuleOptions)
            {
                Console.WriteLine($"  option \"{option.Name}\" ({option.OptionType}{(option.IsRequired ? ", required" : "")}): {option.Description}");
            }

            await proxy.ConnectAsync();
            // The session provider always returns this one session, whose client is the in-memory
            // client over the site's data.
            var initialized = await module.InitializeAsync(new ModuleOptionsProvider(site.Options), null, null, new SessionProvider(new Session(client)), null, proxy);
            Console.WriteLine($"initialized: {initialized}");
            PrintOptions(module);

            await module.SceneNodeVisualProvider.SubscribeAsync(visual =>
            {
                Console.WriteLine("visual callback: " + Describe(visual));
                return Task.CompletedTask;
            });
            await module.AccessAreasProvider.SubscribeAsync(
                (areaId, counter) => Print($"area callback: {areaId} counter {counter}"),
                (areaId, armed) => Print($"area callback: {areaId} armed {armed}"));

            string line;
            // The loop ends at end of input, where ReadLine gives null, or on a line that is
            // "quit" after trimming; TerminateAsync runs in both cases.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Only spaces separate words and runs of them collapse, so "exec  open  D1" gives
                // three words; a tab stays inside a word.
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Blank or all-space lines give no words and are skipped without printing help.
                if (words.Length > 0)
                {
                    await RunAsync(module, client, proxy, words);
                }
            }

            await module.TerminateAsync();
            Console.WriteLine("terminated");
            return 0;
        }

        private static async Task RunAsync(AccessMapViewerModule module, InMemoryMapViewClient client, NotificationProxy proxy, string[] words)
        {
            switch (words[0])
            {
                case "nodes" when words.Length == 1:
                    // The explicit SceneNode type in foreach casts each ISceneNode, so a node of
                    // another ISceneNode type would throw InvalidCastException here.
                    foreach (SceneNode node in await module.SceneNodeProvider.GetAllAsync())
                    {
                        // A root node has no parent and is printed with "-".
                        Console.WriteLine($"node {node.Id} parent={node.ParentId ?? "-"} type={node.TypeId} family={node.Family} category={node.Category} name=\"{node.Name}\"");
                    }

                    break;
                case "visual" when words.Length == 2:
                    // The visual is asked for by node object, not id, so the node is first found
                    // by a linear search over all nodes.
                    var sceneNode = (await module.SceneNodeProvider.GetAllAsync()).FirstOrDefault(n => n.Id == words[1]);
                    Console.WriteLine(sceneNode == null ? $"no node {words[1]}" : Describe(await module.SceneNodeVisualProvider.GetAsync(sceneNode)));
                    break;
                case "commands" when words.Length == 2:
                    foreach (var command in await module.CommandProvider.GetCommandsByDeviceId(words[1]))
                    {
                        Console.WriteLine($"command {command.Id} \"{command.Name}\" ({command.Description}) group={command.Group} canExecute={command.CanExecute} reason=\"{command.ReasonText}\"");
                    }

                    break;
                case "exec" when words.Length >= 3:
                    // Words after the command and element id become parameters, each split at its
                    // first '=': "a=b=c" gives key "a" with value "b=c", and "flag" gives "flag"
                    // with an empty value; a repeated key makes ToDictionary throw
                    // ArgumentException.
                    var context = new CommandContext { Parameters = words.Skip(3).Select(w => w.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty) };
                    PrintResult(await module.CommandBroker.ExecuteAsync(words[1], words[2], context));
                    break;
                case "bulk" when words.Length == 3:
                    // Ids are split on commas with empty entries kept, so "D1,,D2" passes three
                    // ids, the middle one empty; no command context is given.
                    PrintResult(await module.CommandBroker.ExecuteBulkAsync(words[1], words[2].Split(','), null));
                    break;
                case "events" when words.Length == 1:
                    foreach (var eventType in await module.EventsProvider.GetEventTypes())
                    {
                        Console.WriteLine($"event type {eventType.Id} \"{eventType.Name}\" domain={eventType.DomainId}");
                    }

                    break;
                case "areas" when words.Length == 1:
                    foreach (var area in await module.AccessAreasProvider.GetAllAsync())
                    {
                        Console.WriteLine($"area {area.Id} maxNo={area.MaxNo} counter={area.Counter} armed={area.IsArmed}");
                    }

                    break;
                case "state" when words.Length == 4:
                    // The server keeps the new state, then the proxy delivers it.
                    var state = new State(DateTimeOffset.Now, words[1], null, words[2], words[3]);
                    // Dropping any earlier state of the same source and type keeps one state per
                    // pair, so a later state query returns only this value; the new state has no
                    // source division and is stamped with the local time.
                    client.Data.States.RemoveAll(s => s.SourceId == state.SourceId && s.TypeId == state.TypeId);
                    client.Data.States.Add(state);
                    // Awaits each subscriber's state callback in turn, so any visual or area
                    // callback the module raises from it prints before the next prompt line is
                    // read.
                    await proxy.PublishAsync(state);
                    break;
                case "refresh" when words.Length == 1:
                    await module.RefreshAsync();
                    Console.WriteLine("refreshed");
                    // Printed again to show whether refreshing changed the options the module
                    // holds.
                    PrintOptions(module);
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        private static string Describe(SceneNodeVisual visual)
        {
            if (visual == null)
            {
                return "no visual";
            }

            // Icon sets are shown by label, not content.
            var text = $"visual {visual.Id} type={visual.TypeId} icons={Label(visual.IconSet)}";
            if (visual.State != null)
            {
                text += $" state={visual.State.StateTypeId}:{visual.State.State.Value}";
                foreach (var stateVisual in visual.State.StateVisuals)
                {
                    var specification = stateVisual.Specification;
                    text += $" [{specification.Descriptor} {specification.Style} {specification.Anchor} \"{specification.LocalizedName}\" icons={Label(specification.IconSet)}]";
                }
            }

            return text;
        }

        /// <summary>
        /// Labels are numbered in the order sets are first seen and kept for the whole run: the
        /// right side is computed before the insert, so with an empty dictionary Count is 0 and the
        /// first set gets "#1", the next new one "#2", and a set seen again reuses its label.
        /// </summary>
        private static string Label(IconSet iconSet)
        {
            if (iconSet == null)
            {
                return "none";
            }

            if (!_iconSetLabels.TryGetValue(iconSet, out var label))
            {
                label = _iconSetLabels[iconSet] = "#" + (_iconSetLabels.Count + 1);
            }

            return label;
        }

        /// <summary>
        /// The options that reached the module's context.
        /// </summary>
        private static void PrintOptions(AccessMapViewerModule module)
        {
            // Reads the module's private _context field by reflection; if that field is renamed or
            // removed, GetField returns null and GetValue throws NullReferenceException.
            var context = (AccessModuleContext)typeof(AccessMapViewerModule).GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(module);
            Console.WriteLine($"options: authority={context.Options.Authority} user={context.Options.UserName}");
        }

        private static void PrintResult(CommandResult result)
        {
            // A null result prints "no result"; the error code and message are appended only when
            // Error is set.
            Console.WriteLine(result == null ? "no result" : $"result: success={result.Success}{(result.Error != null ? $" error {result.Error.Code} {result.Error.Message}" : "")}");
        }

        /// <summary>
        /// Returns a completed task so it fits the area provider's task-returning callbacks.
        /// </summary>
        private static Task Print(string text)
        {
            Console.WriteLine(text);
            return Task.CompletedTask;
        }
    }
}
