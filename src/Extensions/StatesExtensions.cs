/*
 * Gathers every state for the given source and state-type IDs. The query is rebuilt on each page
 * with the latest cursor, and results are appended until the service returns a null cursor.
 */
using Ixdalin.MapView.Client;
using Ixdalin.MapView.Client.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.MapViewer.Access.Extensions
{
    public static class StatesExtensions
    {
        public static async Task<IList<State>> GetAllAsync(this IStates operations, IEnumerable<string> sourceIds, IEnumerable<string> stateTypeIds, string apiVersion = null, CancellationToken cancellationToken = default)
        {
            List<State> states = new List<State>();

            string cursor = null;

            do
            {
                // The ID sequences become new lists on every page, so a lazy sequence is
                // enumerated again each pass. A null argument stays null through the
                // null-conditional.
                var queryInput = new StateQuery(
                    sourceIds?.ToList(),
                    stateTypeIds?.ToList(),
                    cursor: cursor);

                StateQueryResponse response = await operations.QueryAsync(apiVersion, queryInput, cancellationToken).ConfigureAwait(false);
                states.AddRange(response.States);
                cursor = response.NextCursor;
            }
            while (cursor != null);

            return states;
        }
    }
}
