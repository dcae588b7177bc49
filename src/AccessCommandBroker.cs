/*
 * Runs access commands through the current session's client and translates between the core
 * command types and the client's models. ExecuteAsync checks its inputs and the session, converts
 * the optional context's parameters, runs the command and maps the result back. ExecuteBulkAsync
 * calls ExecuteAsync once per element, in order, and reduces the results to a single one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using Ixdalin.MapView.Core;
using Ixdalin.MapView.Core.Commands;
using Serilog;
using CommandContext = Ixdalin.MapView.Core.Commands.CommandContext;
using CommandResult = Ixdalin.MapView.Core.Commands.CommandResult;
using Error = Ixdalin.MapView.Core.Commands.Error;

namespace Ixdalin.MapViewer.Access
{
    public class AccessCommandBroker : ICommandBroker
    {
        private static readonly ILogger _logger = Log.ForContext<AccessCommandBroker>();

        private readonly AccessModuleContext _context;

        public AccessCommandBroker(AccessModuleContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public Task<CommandResult> ExecuteAsync(string commandId, string elementId)
        {
            // Overload without a context; the client then receives an empty context.
            return ExecuteAsync(commandId, elementId, null);
        }

        public async Task<CommandResult> ExecuteAsync(string commandId, string elementId, CommandContext context)
        {
            // A null or empty command or element id returns a 400 result without contacting the
            // client.
            if (string.IsNullOrEmpty(commandId) || string.IsNullOrEmpty(elementId))
            {
                return new CommandResult
                {
                    Success = false,
                    Error = new Error(400, "Incomplete parameter.")
                };
            }

            var client = _context.SessionProvider.GetCurrentSession()?.MapViewClient;
            // A missing session or client gives a 500 result instead of an exception.
            if (client == null)
            {
                return new CommandResult
                {
                    Success = false,
                    Error = new Error(500, "Client could not be created.")
                };
            }

            try
            {
                var commandContext = context is null ? new Ixdalin.MapView.Client.Models.CommandContext() : AsAccessCommandContext(context);

                var commandResult = await client.Commands.ExecuteAsync(commandId, elementId, null, commandContext);

                return AsCommandResult(commandResult);
            }
            catch (TaskCanceledException)
            {
                // A canceled request returns null, not a failed result, so callers must handle a
                // null result.
                _logger.Warning("Task was canceled, but will be ignored for now.");
                return null;
            }
        }

        public async Task<CommandResult> ExecuteBulkAsync(string commandId, string[] elementIds, CommandContext context)
        {
            // Without element ids, ExecuteAsync gives its 400 result for the missing id.
            if (elementIds == null || elementIds.Length == 0)
            {
                return await ExecuteAsync(commandId, null, context);
            }

            // Every element is commanded through ExecuteAsync; the first failure is returned, else
            // the last success.
            var results = new List<CommandResult>();
            foreach (var elementId in elementIds)
            {
                results.Add(await ExecuteAsync(commandId, elementId, context));
            }

            // Example: results ok, failed 404, failed 500 return the 404 result, and all ok
            // returns the last one. A null result from a canceled call counts as no failure, since
            // its Success lookup gives null, so it can be returned when it is last.
            return results.FirstOrDefault(r => r?.Success == false) ?? results.Last();
        }

        /// <summary>
        /// Copies the context's parameters into a new dictionary for the client model; a null
        /// parameter collection yields an empty one.
        /// </summary>
        private Ixdalin.MapView.Client.Models.CommandContext AsAccessCommandContext(CommandContext commandContext)
        {
            var parameters = new Dictionary<string, string>();

            if (commandContext.Parameters != null)
            {
                foreach (var kvp in commandContext.Parameters)
                {
                    parameters.Add(kvp.Key, kvp.Value);
                }
            }

            return new Ixdalin.MapView.Client.Models.CommandContext
            {
                Parameters = parameters
            };
        }

        /// <summary>
        /// Copies the success flag and, when present, the error code and message; a missing client
        /// error stays null.
        /// </summary>
        private CommandResult AsCommandResult(Ixdalin.MapView.Client.Models.CommandResult commandResult)
        {
            return new CommandResult
            {
                Success = commandResult.Success,
                Error = commandResult.Error != null ? new Error(commandResult.Error.Code, commandResult.Error.Message) : null
            };
        }
    }
}
