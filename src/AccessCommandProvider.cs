/*
 * Builds the list of commands offered for one device by joining three sources: the current
 * session's device-command query, the cached command types that supply names and descriptions, and
 * a fixed table that assigns each command id a menu group. GetCommandsByDeviceId drives the flow
 * and converts each remaining status through AsCommandDescriptor. The session must already be
 * active; until then the caller receives null, while any exception during the lookup yields an
 * empty list.
 */
using Ixdalin.MapView.Core.Authorization;
using Ixdalin.MapView.Core.Commands;
using Ixdalin.MapViewer.Access.Caching;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Client = Ixdalin.MapView.Client;

namespace Ixdalin.MapViewer.Access
{
    /// <summary>
    /// Provides available core commands for ACS.
    /// </summary>
    internal class AccessCommandProvider : ICommandProvider
    {
        /// <summary>
        /// Supplies the session whose client performs the device-command query; it is read again on
        /// every call, so a session that starts later is picked up.
        /// </summary>
        private readonly ISessionProvider _sessionProvider;
        /// <summary>
        /// Source of the command type definitions, keyed by Id before use so each status can be
        /// resolved to a name and description.
        /// </summary>
        private readonly AccessCache _cache;

        private static readonly ILogger _logger = Log.ForContext<AccessCommandProvider>();

        /// <summary>
        /// Initializes a new instance of the <see cref="AccessCommandProvider"/> class.
        /// </summary>
        /// <param name="sessionProvider">The session provider.</param>
        /// <param name="cache">Access (client) cache</param>
        public AccessCommandProvider(ISessionProvider sessionProvider, AccessCache cache)
        {
            // Both dependencies are mandatory; a null here fails construction rather than the
            // first query.
            _sessionProvider = sessionProvider ?? throw new ArgumentNullException(nameof(sessionProvider));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        /// <inheritdoc/>
        public async Task<IEnumerable<CommandDescriptor>> GetCommandsByDeviceId(string deviceId)
        {
            // Every failure below, including a missing command type in the dictionary lookups of
            // AsCommandDescriptor, ends in the catch and returns an empty list.
            try
            {
                var session = _sessionProvider.GetCurrentSession();
                // A missing session returns null, not an empty list, so callers must tell these
                // two results apart.
                if (session == null)
                {
                    _logger.Warning("Session not yet active when retrieving command mapping!");
                    return null;
                }

                // ToDictionary throws if two cached command types share an Id, which sends the
                // call to the empty-list path.
                var commands = (await _cache.GetCommandTypesAsync())
                    .ToDictionary(z => z.Id, y => y);

                // Only statuses whose ReasonType is None or NotRequested are kept; every other
                // reason type drops the command from the result entirely.
                var response = (await session.MapViewClient.DeviceCommands.QueryContextAsync(AccessConstants.DomainId, deviceId))
                    .Results
                    .Where(c => c.ReasonType == Client.Models.ReasonType.None || c.ReasonType == Client.Models.ReasonType.NotRequested) // Filter NOT_REQUESTED command when state if changing
                    .Select(x => AsCommandDescriptor(x, commands))
                    .ToArray();

                // The mapped array is copied into a List to match the declared return type.
                return new List<CommandDescriptor>(response);
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Error retrieving commands descriptors for device: {deviceId} and domain: {AccessConstants.DomainId}");
                return new List<CommandDescriptor>();
            }
        }

        /// <summary>
        /// Map command from Core to internal ACS command.
        /// </summary>
        /// <param name="commandStatus">The device command status.</param>
        /// <param name="commandTypes">Map to be used for command translation.</param>
        private static CommandDescriptor AsCommandDescriptor(Client.Models.CommandStatus commandStatus, IDictionary<string, Client.Models.CommandType> commandTypes)
        {
            // An unknown id only logs a warning; group stays null and becomes an empty Group
            // below, so the descriptor is still produced.
            if (!CommandIdToGroupMap.TryGetValue(commandStatus.CommandTypeId, out var group))
            {
                _logger.Warning($"Could not get command info (menu group) for {commandStatus.CommandTypeId}");
            }

            // Name and Description use the dictionary indexer, which throws for a CommandTypeId
            // missing from the cache. Example: a status with id "ReaderBlock", CanExecute false
            // and ReasonText "busy" gives Group "Block" and ReasonText "busy"; with CanExecute
            // true, ReasonText is empty.
            return new CommandDescriptor()
            {
                Id = commandStatus.CommandTypeId,
                Name = commandTypes[commandStatus.CommandTypeId].Name,
                Description = commandTypes[commandStatus.CommandTypeId].Description,
                Group = !string.IsNullOrEmpty(group) ? group : string.Empty,
                CanExecute = commandStatus.CanExecute,
                ReasonText = commandStatus.CanExecute ? string.Empty : commandStatus.ReasonText
            };
        }

        /// <summary>
        /// Fixed mapping from command type id to menu group; lookups are case-sensitive and need an
        /// exact match, so "MacActivateThreatLevel-07" maps to "TLM" but any id not listed gets an
        /// empty group.
        /// </summary>
        private static Dictionary<string, string> CommandIdToGroupMap
        {
            get
            {
                // A new dictionary is built on every access, so each mapped status allocates its
                // own copy and no instance is shared between calls.
                return new Dictionary<string, string>
                {
                    {"MacColdStart", "Restart"},
                    {"MacWarmStart", "Restart"},
                    {"MacSwitch", "Switch"},
                    {"MacSynchronize", "Sync"},
                    {"MacEnableAccessSequenceMonitoring", "ASM"},
                    {"MacDisableAccessSequenceMonitoring", "ASM"},
                    {"MacActivateThreatLevel", "TLM"},
                    {"MacDeactivateThreatLevel", "TLM"},
                    {"MacActivateThreatLevel-01", "TLM"},
                    {"MacActivateThreatLevel-02", "TLM"},
                    {"MacActivateThreatLevel-03", "TLM"},
                    {"MacActivateThreatLevel-04", "TLM"},
                    {"MacActivateThreatLevel-05", "TLM"},
                    {"MacActivateThreatLevel-06", "TLM"},
                    {"MacActivateThreatLevel-07", "TLM"},
                    {"MacActivateThreatLevel-08", "TLM"},
                    {"MacActivateThreatLevel-09", "TLM"},
                    {"MacActivateThreatLevel-10", "TLM"},
                    {"MacActivateThreatLevel-11", "TLM"},
                    {"MacActivateThreatLevel-12", "TLM"},
                    {"MacActivateThreatLevel-13", "TLM"},
                    {"MacActivateThreatLevel-14", "TLM"},
                    {"MacActivateThreatLevel-15", "TLM"},
                    {"AmcColdStart", "Restart"},
                    {"AmcWarmStart", "Restart"},
                    {"ReaderGrantAccessNormal", "Grant"},
                    {"ReaderGrantAccessExtended", "Grant"},
                    {"EnableAccessSequenceMonitoring", "ASM"},
                    {"DisableAccessSequenceMonitoring", "ASM"},
                    {"EnableManualMode", "Manual"},
                    {"DisableManualMode", "Manual"},
                    {"ReaderBlock", "Block"},
                    {"ReaderUnblock", "Block"},
                    {"DoorGrantAccessInboundNormal", "Grant"},
                    {"DoorGrantAccessInboundDoorExtended", "Grant"},
                    {"DoorGrantAccessOutboundNormal", "Grant"},
                    {"DoorGrantAccessOutboundDoorExtended", "Grant"},
                    {"EnablePermanentOpen", "Perm"},
                    {"DisablePermanentOpen", "Perm"},
                    {"EnableManualModeDoor", "Manual"},
                    {"DisableManualModeDoor", "Manual"},
                    {"DoorBlock", "Block"},
                    {"DoorUnblock", "Block"},
                    {"GetDigitalInput", "DIP"},
                    {"GetDigitalOutput", "DOP"},
                    {"SetDigitalOutput", "DOP"},
                    {"ClearDigitalOutput", "DOP"},
                    {"ActivateWhitelist", "SVR_Whitelist"},
                    {"DeactivateWhitelist", "SVR_Whitelist"},
                    {"DeleteWhitelist", "SVR_Whitelist"},
                    {"SynchronizeWhitelist", "SVR_Whitelist"},
                    {"ConfigureSimonsVossReader", "SVR_Config"}
                };
            }
        }
    }
}
