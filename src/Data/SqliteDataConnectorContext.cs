/*
 * Selects SQLite as the provider for DataConnectorContext, connecting with the context's
 * SqliteConnectionString.
 */
using Microsoft.EntityFrameworkCore;

namespace BellaLin.Quavovio.DataConnectorClasses.Data;

public class SqliteDataConnectorContext : DataConnectorContext
{
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlite(SqliteConnectionString);
    }
}
