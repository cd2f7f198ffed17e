/*
 * Optionally narrows an IClubId query to one club; with includeClubId false the query is returned
 * unchanged, so callers can filter conditionally.
 */
using System.Linq;
using System.Linq.Expressions;

namespace BellaLin.Quavovio.DataConnectorClasses.Entities;

public static class QueryableExtensions
{
    public static IQueryable<T> WhereClubId<T>(this IQueryable<T> query, bool includeClubId, string clubId) where T : IClubId
    {
        if (includeClubId)
        {
            query = query.Where(x => x.ClubId == clubId);
        }
        return query;
    }

}
