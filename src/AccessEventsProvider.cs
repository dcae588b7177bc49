/*
 * Lists the event types of the access domain by querying the current session's client and mapping
 * each type to a descriptor with its id, name and domain id. A null query result yields an empty
 * array. Any exception, including one raised when there is no current session, is logged and
 * yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Extensions;
using Ixdalin.MapView.Core.Events;
using Serilog;

namespace Ixdalin.MapViewer.Access
{
    public class AccessEventsProvider : IEventsProvider
    {
        private readonly AccessModuleContext _context;
        private static readonly ILogger Logger = Log.ForContext<AccessEventsProvider>();

        /// <summary>
        /// Events Provider for Access module.
        /// </summary>
        public AccessEventsProvider(AccessModuleContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public async Task<IEnumerable<EventTypeDescriptor>> GetEventTypes()
        {
            try
            {
                var eventTypes = await _context.SessionProvider.GetCurrentSession().MapViewClient.EventTypes.QueryAllAsync(AccessConstants.DomainId);
                return eventTypes?.Select(e => new EventTypeDescriptor(e.Id, e.Name, e.DomainId)) ?? Array.Empty<EventTypeDescriptor>();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Could not retrieve event types");
                return new List<EventTypeDescriptor>();
            }
        }
    }
}
