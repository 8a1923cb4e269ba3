/*
 * Binds the storage layer to PostgreSQL. StorageService hands a PostgreSqlStorage to its base
 * class and forwards InitAsync to it. PostgreSqlStorage builds the Npgsql connection string once,
 * creates a new DBContext on each GetContext call, and classifies PostgreSQL errors.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using TelreRex.Enterprise.Domain.Infrastructure;

namespace TelreRex.Enterprise.Storage;

/// <summary>
/// Хранилища сервера предприятия в PostgreSQL
/// </summary>
public sealed class StorageService : BaseStorageService
{
    public StorageService(DataBaseConfiguration configuration, IGuardantService guardantService, ILoggerFactory loggerFactory)
        : base(new PostgreSqlStorage(configuration, guardantService, loggerFactory))
    {
    }

    public override Task InitAsync(CancellationToken cancellationToken = default)
    {
        return Imp.InitAsync(cancellationToken);
    }
}

internal sealed class PostgreSqlStorage : BaseImplementationStorage
{
    private readonly DataBaseConfiguration _configuration;
    private readonly string _connectionString;

    public PostgreSqlStorage(DataBaseConfiguration configuration, IGuardantService guardantService, ILoggerFactory loggerFactory)
        : base(guardantService, loggerFactory)
    {
        _configuration = configuration;
        // NpgsqlConnectionStringBuilder escapes the values, including a password that contains ;
        // or =.
        _connectionString = new NpgsqlConnectionStringBuilder
        {
            Host = configuration.Host, Port = configuration.Port, Database = configuration.DataBaseName,
            Username = configuration.User, Password = configuration.Password
        }.ConnectionString;
    }

    protected override DBContext GetContext()
    {
        return new DBContext(builder =>
        {
            // UseNodaTime maps NodaTime types to PostgreSQL date and time columns; sensitive data
            // logging, which puts parameter values into logs, is turned on only by configuration.
            builder.UseNpgsql(_connectionString, options => options.UseNodaTime());
            if (_configuration.EnableSensitiveDataLogging)
                builder.EnableSensitiveDataLogging();
        }, LoggerFactory);
    }

    /// <summary>
    /// Only the exception passed in is tested, not its InnerException; the constraint check matches
    /// by name whatever the SqlState.
    /// </summary>
    protected override bool CheckUniqueViolation(Exception exception) =>
        exception is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation };

    protected override bool CheckForeignKeyViolation(Exception exception) =>
        exception is PostgresException { SqlState: PostgresErrorCodes.ForeignKeyViolation };

    protected override bool CheckConstraintViolation(Exception exception, string constraintName) =>
        exception is PostgresException postgresException && postgresException.ConstraintName == constraintName;
}
