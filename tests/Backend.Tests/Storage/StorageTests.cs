/*
 * Integration tests that run StorageService against a real PostgreSQL server, giving every test
 * its own newly created and initialized database. CreateAsync builds the database name from the
 * calling test's name and a GUID. QueryAsync reads raw rows back over a separate Npgsql
 * connection, so tests can check what was physically stored. Status turns the errors collected by
 * a reporter into the HTTP status they would produce. The tests here check that migrations
 * reproduce the EF model exactly, and that video and analytics server configurations can be added,
 * updated and removed without their passwords being stored as the plain text given.
 */
using System.Runtime.CompilerServices;
using Guardant;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization;
using TelreRex.Enterprise.Localization.Reporters;
using TelreRex.Enterprise.Storage;
using Xunit;

namespace Backend.Tests.Storage;

/// <summary>
/// Storage on the real PostgreSQL of scripts/test.sh, through StorageService as AuthService creates it; each test its own fresh database.
/// </summary>
public partial class StorageTests
{
    /// <summary>
    /// Reporters made here write into whatever ErrorsList each test passes in; the accessor is
    /// given a DefaultHttpContext because no request pipeline runs in these tests.
    /// </summary>
    private static readonly WebApiReportersFactory<StorageTests> Reporters =
        new(NullLoggerFactory.Instance, new HttpContextAccessor { HttpContext = new DefaultHttpContext() });
    private static readonly CancellationToken Ct = CancellationToken.None;

    private static readonly VideoServerId Video1 = VideoServerId.Parse("01801019009B54D84DFC46");
    private static readonly VideoServerId Video2 = VideoServerId.Parse("01101019006BCD97C12875");
    private static readonly VideoServerId Video3 = VideoServerId.Parse("0110101900AAAAAAAAAAAA");

    /// <summary>
    /// Reads TELREREX_TEST_DB_ plus the given suffix (USER, PASSWORD, PORT or HOST) from the
    /// environment, and uses the local default when that variable is unset.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable("TELREREX_TEST_DB_" + name) ?? fallback;

    /// <summary>
    /// PORT must parse as an int, or every test fails in this call; the two trailing flags are
    /// always passed as false.
    /// </summary>
    private static DataBaseConfiguration Config(string dataBase) => new(dataBase, Env("USER", "telrerex"), Env("PASSWORD", "telrerex"),
        int.Parse(Env("PORT", "55432")), Env("HOST", "127.0.0.1"), false, false);

    /// <summary>
    /// CallerMemberName fills test with the calling test method's name, so each test gets a
    /// database named after itself.
    /// </summary>
    internal static async Task<(StorageService Storage, string DataBase)> CreateAsync([CallerMemberName] string test = "")
    {
        // The name is lowercased and cut to 28 characters, then followed by an underscore and 32
        // hex digits, so it is at most 61 characters. With the _c suffix of the migration test it
        // reaches 63, still within PostgreSQL's identifier limit. For example,
        // EmptyDataBase_MigratesToExactlyTheModel becomes emptydatabase_migratestoexac_ followed
        // by the GUID.
        var dataBase = $"{test.ToLowerInvariant()[..Math.Min(test.Length, 28)]}_{Guid.NewGuid():N}";
        var storage = new StorageService(Config(dataBase), GuardantService.Instance, NullLoggerFactory.Instance);
        // The migration test treats the database left by InitAsync as the migrated one, so this
        // call must finish before any repository is used.
        await storage.InitAsync();
        return (storage, dataBase);
    }

    /// <summary>
    /// The pattern is var c always matches, so it only names the configuration, and the empty
    /// string is never returned.
    /// </summary>
    private static string ConnectionString(string dataBase) => Config(dataBase) is var c
        ? $"Host={c.Host};Port={c.Port};Database={dataBase};Username={c.User};Password={c.Password}" : "";

    /// <summary>
    /// Opens a separate connection per call and returns every row as an array of all its column
    /// values in reader order; SQL NULLs come back as DBNull.Value, as GetValues gives them.
    /// </summary>
    private static async Task<List<object?[]>> QueryAsync(string dataBase, string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString(dataBase));
        await connection.OpenAsync();
        await using var reader = await new NpgsqlCommand(sql, connection).ExecuteReaderAsync();
        var rows = new List<object?[]>();
        while (await reader.ReadAsync())
        {
            var row = new object?[reader.FieldCount];
            reader.GetValues(row!);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Null when the built result is not an ObjectResult; otherwise it is the status code the
    /// collected errors would send, such as the 409 and 404 checked below.
    /// </summary>
    private static int? Status(ErrorsList errors) => (errors.BuildResult() as ObjectResult)?.StatusCode;

    [Fact]
    public async Task EmptyDataBase_MigratesToExactlyTheModel()
    {
        // Only the database that InitAsync migrated is needed here, not the storage.
        var (_, migrated) = await CreateAsync();
        var created = migrated + "_c";
        // A second database is created straight from the EF model with EnsureCreated and no
        // migrations; it serves as the expected schema.
        await using (var context = new DBContext(o => o.UseNpgsql(ConnectionString(created), n => n.UseNodaTime()), null))
            await context.Database.EnsureCreatedAsync();

        // Produces one text line per column, constraint and index. coalesce turns a missing
        // character_maximum_length into 0, because concatenating NULL would null the whole line.
        // ORDER BY 1 lets both lists be compared line by line.
        const string schema = """
            SELECT table_name || '.' || column_name || ' ' || data_type || ' ' || is_nullable || ' ' || coalesce(character_maximum_length, 0)
            FROM information_schema.columns WHERE table_schema = 'public' AND table_name <> '__EFMigrationsHistory'
            UNION ALL SELECT conname || ' ' || pg_get_constraintdef(oid) FROM pg_constraint WHERE connamespace = 'public'::regnamespace
            UNION ALL SELECT indexdef FROM pg_indexes WHERE schemaname = 'public' ORDER BY 1
            """;
        var expected = (await QueryAsync(created, schema)).Select(r => r[0]).ToList();
        // The columns query already skips the history table, but its primary key and index still
        // show up through pg_constraint and pg_indexes in the migrated database only, so lines
        // mentioning EFMigrations are dropped on that side.
        Assert.Equal(expected, (await QueryAsync(migrated, schema)).Select(r => r[0]).Where(d => !$"{d}".Contains("EFMigrations")));
    }

    [Fact]
    public async Task VideoServersConfiguration_AddUpdateRemove_WithThePasswordStoredEncrypted()
    {
        var (storage, dataBase) = await CreateAsync();
        var errors = new ErrorsList();
        IVideoServersConfigurationRepository repository = storage;
        var key = new byte[] { 4, 1, 2, 3 };

        // The second add reuses Video1, so it must fail with 409 without replacing the stored
        // entry.
        Assert.True(await repository.TryAddServerConfigurationAsync(new(Video1, key, "secret", "one"),
            Reporters.CreateAddConfigurationReporter(Video1, errors), Ct));
        Assert.False(await repository.TryAddServerConfigurationAsync(new(Video1, key, "other", "one"),
            Reporters.CreateAddConfigurationReporter(Video1, errors), Ct));
        Assert.Equal(409, Status(errors));

        // Reads straight from the table to check what is on disk; Single also shows that the
        // rejected add inserted no second row.
        var stored = Assert.Single(await QueryAsync(dataBase, """SELECT "Password", "PublicKey" FROM "ServerConfigurations" """));
        Assert.NotEqual("secret", stored[0]);
        Assert.NotEqual(key, stored[1]);

        // The assignment inside the call starts a fresh ErrorsList, so the 409 above does not make
        // HasErrors true further down.
        var reporter = Reporters.CreateServerConfigurationReporter(Video1, errors = new ErrorsList());
        Assert.True(await repository.TryUpdatePasswordAsync(Video1, "new secret", reporter, Ct));
        Assert.True(await repository.TryUpdatePublicKeyAsync(Video1, [9, 9], reporter, Ct));
        Assert.True(await repository.TryUpdateLastKnownTitleAsync(Video1, "first", reporter, Ct));
        // After the id change, the entry is reachable only under Video2. The read shows the
        // password and key coming back as the updated values, not in stored form.
        Assert.True(await repository.TryUpdateIdAsync(Video1, Video2, new UpdateServerIdReporter(NullLogger.Instance, errors), Ct));
        var read = await repository.TryGetServerConfigurationAsync(Video2, reporter, Ct);
        Assert.Equal((Video2, "new secret", "first"), (read.ServerId, read.Password, read.LastKnownTitle));
        Assert.Equal([9, 9], read.PublicKey);
        Assert.Equal([new VideoServerIdentity(Video2, "first")], await repository.GetAllAsync(reporter, Ct));
        Assert.False(errors.HasErrors);

        Assert.True(await repository.TryRemoveServerConfigurationAsync(Video2, reporter, Ct));
        Assert.Null(await repository.TryGetServerConfigurationAsync(Video2, reporter, Ct));
        // Updating a removed server returns false and leaves 404 in errors.
        Assert.False(await repository.TryUpdatePasswordAsync(Video2, "x", reporter, Ct));
        Assert.Equal(404, Status(errors));
    }

    [Fact]
    public async Task AnalyticsServersConfiguration_AddUpdateRemove_WithThePasswordStoredEncrypted()
    {
        var (storage, dataBase) = await CreateAsync();
        var errors = new ErrorsList();
        IAnalyticsServersConfigurationRepository repository = storage;
        var id = new AnalyticsServerId(Guid.NewGuid());
        var address = new ServerAddress(new Uri("http://127.0.0.1:5000/"));

        Assert.True(await repository.TryAddServerConfigurationAsync(new(id, address, "secret", "analytics"),
            Reporters.CreateAddConfigurationReporter(id, errors), Ct));
        // This add uses a new id and has only the address in common with the first, yet it is
        // still rejected with 409.
        Assert.False(await repository.TryAddServerConfigurationAsync(new(new AnalyticsServerId(Guid.NewGuid()), address, "x", null),
            Reporters.CreateAddConfigurationReporter(id, errors), Ct));
        Assert.Equal(409, Status(errors));
        Assert.NotEqual("secret", Assert.Single(await QueryAsync(dataBase, """SELECT "Password" FROM "AnalyticsServerConfigurations" """))[0]);

        var reporter = Reporters.CreateServerConfigurationReporter(id, errors = new ErrorsList());
        var newAddress = new ServerAddress(new Uri("http://127.0.0.1:5001/"));
        AnalyticsServerConfiguration? updated = null;
        // The handler keeps only the last configuration raised. The assertion below expects it to
        // still carry the old title, so the title update is expected not to raise it with the new
        // title.
        repository.ServerUpdated += (_, _, configuration) => updated = configuration;
        Assert.True(await repository.TryUpdateUriAsync(id, newAddress, reporter, Ct));
        Assert.True(await repository.TryUpdatePasswordAsync(id, "new secret", reporter, Ct));
        Assert.True(await repository.TryUpdateLastKnownTitleAsync(id, "renamed", reporter, Ct));
        Assert.Equal(new AnalyticsServerConfiguration(id, newAddress, "new secret", "analytics"), updated);
        Assert.Equal(new AnalyticsServerConfiguration(id, newAddress, "new secret", "renamed"),
            await repository.TryGetServerConfigurationAsync(id, reporter, Ct));
        Assert.Equal([new AnalyticsServerIdentity(id, newAddress, "renamed")], await repository.GetAllAsync(reporter, Ct));
        Assert.False(errors.HasErrors);

        Assert.True(await repository.TryRemoveServerConfigurationAsync(id, reporter, Ct));
        // Removing the same id a second time returns false and records 404.
        Assert.False(await repository.TryRemoveServerConfigurationAsync(id, reporter, Ct));
        Assert.Equal(404, Status(errors));
    }
}
