/*
 * Builds a DBContext for Entity Framework design-time tooling, such as migrations, against a fixed
 * local PostgreSQL database, with NodaTime type mapping enabled and logging discarded.
 */
using Npgsql;

using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreRex.Enterprise.Storage;

public class DBContextFactory : IDesignTimeDbContextFactory<DBContext>
{
    private static string CreateConnectionString()
    {
        var config = new NpgsqlConnectionStringBuilder();
        config.Username = "analytics";
        config.Password = "<password>";
        config.Host = "localhost";
        config.Port = 5432;
        config.Database = "ENTERPRISE_STORAGE";

        return config.ConnectionString;   
    }

    public DBContext CreateDbContext(string[] args)
    {
        return new DBContext(
            builder => 
            {
                // The connection string is rebuilt on each call, and the args passed by the
                // tooling are ignored.
                builder.UseNpgsql(CreateConnectionString(), options => options.UseNodaTime());
            }, 
            NullLoggerFactory.Instance
        );
    }
}
