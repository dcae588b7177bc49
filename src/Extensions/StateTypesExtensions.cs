/*
 * Collects every state type by querying one page at a time. Each response's cursor is fed into the
 * next call until the service returns a null cursor.
 */
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.MapViewer.Access.Extensions
{
    public static class StateTypesExtensions
    {
        public static async Task<IList<StateType>> GetAllAsync(this IStateTypes operations, string apiVersion = null, CancellationToken cancellationToken = default)
        {
            List<StateType> stateTypes = new List<StateType>();

            // A null cursor on the first call asks for the first page.
            string cursor = null;

            do
            {
                StateTypeQueryResponse response = await operations.QueryAsync(cursor: cursor, apiVersion: apiVersion, cancellationToken: cancellationToken).ConfigureAwait(false);
                stateTypes.AddRange(response.StateTypes);
                // Only a null NextCursor ends the loop. Pages are appended as they arrive, so the
                // result keeps the service's page order.
                cursor = response.NextCursor;
            }
            while (cursor != null);

            return stateTypes;
        }
    }
}
