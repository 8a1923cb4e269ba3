/*
 * Maps the storage DTOs to an EF Core model with PostgreSQL-specific jsonb columns. The caller's
 * callback picks and configures the database provider, and an optional logger factory is layered
 * on top. OnModelCreating declares unique indexes, join tables, delete behaviours and single-table
 * inheritance for the trigger, channel, history and history-action hierarchies.
 * DeclareDetailsColumn stores each user-action subtype's Details as JSON using one shared
 * NodaTime-aware serializer setup. ConfigureConventions stores every EncryptMethod value as an
 * integer.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using NodaTime.Serialization.SystemTextJson;
using Npgsql.NameTranslation;
using System.Text.Json;

namespace TelreRex.Enterprise.Storage;

public class DBContext : DbContext
{
    /// <summary>
    /// Name given to the composite primary key of the role-entry table, kept internal so code
    /// elsewhere in this assembly can refer to the same constraint name.
    /// </summary>
    internal const string EventsHandlingRolesConstraintName = "PK_EventsHandlingRolesEntries";

    private readonly ILoggerFactory? _loggerFactory;
    /// <summary>
    /// Runs on every OnConfiguring call, so it must set up the provider and connection each time
    /// the context is configured.
    /// </summary>
    private readonly Action<DbContextOptionsBuilder> _configure;

    /// <summary>
    /// DbContext fills these DbSet properties itself when it is constructed; the null! initializers
    /// only silence nullable warnings.
    /// </summary>
    public DbSet<UserDTO> Users { get; set; } = null!;
    public DbSet<ServerPermissionDTO> ServerPermissions { get; set; } = null!;
    public DbSet<AnalyticsServerPermissionDTO> AnalyticsServerPermissions { get; set; } = null!;
    public DbSet<ChannelPermissionDTO> ChannelPermissions { get; set; } = null!;
    public DbSet<ServerConfigurationDTO> ServerConfigurations { get; set; } = null!;
    public DbSet<AnalyticsServerConfigurationDTO> AnalyticsServerConfigurations { get; set; } = null!;
    public DbSet<GroupDTO> Groups { get; set; } = null!;
    public DbSet<RoleDTO> Roles { get; set; } = null!;
    public DbSet<ReservationHistoryDTO> ReservationHistories { get; set; } = null!;
    public DbSet<ReservingChannelDTO> ReservingChannels { get; set; } = null!;
    public DbSet<ChannelReplacementDTO> ChannelsReplacement { get; set; } = null!;
    public DbSet<UserActionDTO> UserActions { get; set; } = null!;

    public DbSet<EventsHandlingConfigGroupDTO> EventsHandlingConfigGroups { get; set; } = null!;
    public DbSet<RoleEntryDTO> EventsHandlingRolesEntries { get; set; } = null!;
    public DbSet<TriggerDTO> EventsHandlingTriggers { get; set; } = null!;
    public DbSet<ChannelsDTO> EventsHandlingTriggersChannels { get; set; } = null!;
    public DbSet<ToDoListDTO> EventsHandlingToDoLists { get; set; } = null!;
    public DbSet<HandlingEventHistoryDTO> EventsHandlingHistory { get; set; } = null!;
    public DbSet<HistoryActionBaseDTO> EventsHandlingHistoryActions { get; set; } = null!;


    public DBContext(Action<DbContextOptionsBuilder> configure, ILoggerFactory? loggerFactory)
    {
        _configure = configure;
        _loggerFactory = loggerFactory;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The callback runs first, so a logger factory passed to the constructor replaces any that
        // the callback set.
        _configure(optionsBuilder);
        if (_loggerFactory is not null)
            optionsBuilder.UseLoggerFactory(_loggerFactory);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<UserDTO>()
            .HasIndex(r => r.Login)
            .IsUnique();

        // Implicit many-to-many with no join entity class; EF creates the RolesOfUser table
        // holding the two keys.
        modelBuilder.Entity<UserDTO>().HasMany(r => r.Roles).WithMany(r => r.Users)
                .UsingEntity(j => j.ToTable("RolesOfUser"));

        // Deleting a role removes its server permissions, which in turn removes their channel
        // permissions through the next rule, so the cascade goes two levels down.
        modelBuilder.Entity<ServerPermissionDTO>().HasOne(w => w.Role).WithMany(e => e.ServerPermissions)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ChannelPermissionDTO>().HasOne(w => w.ServerPermission).WithMany(e => e.ChannelPermissions)
            .OnDelete(DeleteBehavior.Cascade);


        modelBuilder.Entity<ServerConfigurationDTO>()
            .HasIndex(r => r.InternalId)
            .IsUnique();

        modelBuilder.Entity<ServerConfigurationDTO>().Property(x => x.Salt).HasMaxLength(16);


        // Two separate unique indexes, so Url and InternalId must each be unique by themselves,
        // not only as a pair.
        modelBuilder.Entity<AnalyticsServerConfigurationDTO>()
            .HasIndex(r => r.Url)
            .IsUnique();
        modelBuilder.Entity<AnalyticsServerConfigurationDTO>()
            .HasIndex(r => r.InternalId)
            .IsUnique();

        modelBuilder.Entity<AnalyticsServerConfigurationDTO>().Property(x => x.Salt).HasMaxLength(16);


        // The enum is stored by member name; Enum.Parse throws on a stored name that no longer
        // exists in the enum, so renaming a member breaks reading older rows.
        modelBuilder.Entity<AnalyticsServerPermissionDTO>().Property(r => r.AnalyticsServerPermissions).HasConversion(r => r.ToString(),
            r => Enum.Parse<AnalyticsServerPermissions>(r));

        modelBuilder.Entity<AnalyticsServerPermissionDTO>().HasOne(w => w.Role).WithMany(e => e.AnalyticsServerPermissions)
            .OnDelete(DeleteBehavior.Cascade);


        modelBuilder.Entity<GroupDTO>()
            .HasIndex(r => r.Name)
            .IsUnique();


        modelBuilder.Entity<RoleDTO>()
            .HasIndex(r => r.Name)
            .IsUnique();

        // Self-referencing many-to-many: each RoleGraph row links a role to one of its child
        // roles, and the same rows give ParentRoles from the other side.
        modelBuilder.Entity<RoleDTO>().HasMany(r => r.Roles).WithMany(r => r.ParentRoles)
                .UsingEntity(j => j.ToTable("RoleGraph"));

        modelBuilder.Entity<UserActionDTO>().HasIndex(nameof(UserActionDTO.ServerTime));

        // Registers these types as entities without extra configuration, so they enter the model
        // even though no DbSet exposes them.
        modelBuilder.Entity<FailedToLogin>();
        modelBuilder.Entity<LoggedIn>();
        modelBuilder.Entity<LoggedOut>();

        // Each pair ties an action type to the shape of JSON held in its Details column; a type
        // not listed here gets no jsonb mapping.
        DeclareDetailsColumn<WatchedChannelsInRealtime, ChannelsDetails>(modelBuilder);
        DeclareDetailsColumn<WatchedChannelsInArchive, ChannelsAndRangeDetails>(modelBuilder);
        DeclareDetailsColumn<ExportedChannels, ChannelsAndRangeDetails>(modelBuilder);
        DeclareDetailsColumn<RotatedCamera, ChannelDetails>(modelBuilder);
        DeclareDetailsColumn<SwitchedOutPin, SwitchedOutPinDetails>(modelBuilder);
        DeclareDetailsColumn<RanEvent, RanEventDetails>(modelBuilder);
        DeclareDetailsColumn<GotServersLog, RangeDetails>(modelBuilder);
        DeclareDetailsColumn<TookSnapshoot, SnapshootDetails>(modelBuilder);


        modelBuilder.Entity<EventsHandlingConfigGroupDTO>()
            .HasIndex(g => g.Name)
            .IsUnique();

        // Deleting a group deletes its role entries, while its triggers survive with GroupId set
        // to null.
        modelBuilder.Entity<EventsHandlingConfigGroupDTO>()
            .HasMany(g => g.Roles)
            .WithOne(r => r.Group)
            .HasForeignKey(r => r.GroupId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<EventsHandlingConfigGroupDTO>()
            .HasMany(g => g.Triggers)
            .WithOne(t => t.Group)
            .HasForeignKey(r => r.GroupId)
            .OnDelete(DeleteBehavior.SetNull);

        // The composite key allows at most one entry per role within a group, so adding the same
        // role twice to a group fails.
        modelBuilder.Entity<RoleEntryDTO>()
            .HasKey(r => new { r.GroupId, r.RoleId })
            .HasName(EventsHandlingRolesConstraintName);

        // Column names come from enum member names, so renaming Low, Medium, High or Critical
        // renames a column and needs a migration.
        modelBuilder.Entity<RoleEntryDTO>()
            .Property(r => r.LowSeverityEscalateTime)
            .HasColumnName(nameof(HandlingEventSeverity.Low));

        modelBuilder.Entity<RoleEntryDTO>()
            .Property(r => r.MediumSeverityEscalateTime)
            .HasColumnName(nameof(HandlingEventSeverity.Medium));

        modelBuilder.Entity<RoleEntryDTO>()
            .Property(r => r.HighSeverityEscalateTime)
            .HasColumnName(nameof(HandlingEventSeverity.High));

        modelBuilder.Entity<RoleEntryDTO>()
            .Property(r => r.CriticalSeverityEscalateTime)
            .HasColumnName(nameof(HandlingEventSeverity.Critical));


        // All trigger types share one table, and the Discriminator column holds "Analytics" or
        // "External" to tell which subtype a row is.
        modelBuilder.Entity<TriggerDTO>()
            .HasDiscriminator<string>("Discriminator")
            .HasValue<AnalyticsEventTriggerDTO>("Analytics")
            .HasValue<ExternalSignalEventTriggerDTO>("External");

        modelBuilder.Entity<TriggerDTO>().Property(t => t.Severity)
            .HasConversion(r => r.ToString(), r => Enum.Parse<HandlingEventSeverity>(r));

        // Trigger channels have no navigation back to their trigger and are deleted along with it.
        modelBuilder.Entity<TriggerDTO>()
            .HasMany(t => t.Channels)
            .WithOne()
            .HasForeignKey(c => c.TriggerId)
            .OnDelete(DeleteBehavior.Cascade);

        // NoAction leaves the foreign key to the database, so deleting a to-do list that a trigger
        // still references is rejected.
        modelBuilder.Entity<TriggerDTO>()
            .HasOne(t => t.ToDoList)
            .WithMany()
            .HasForeignKey(t => t.ToDoListId)
            .OnDelete(DeleteBehavior.NoAction);

        // Both trigger subtypes declare EventKind and Args, and naming the columns explicitly
        // makes them share two columns instead of EF giving each subtype its own type-prefixed
        // column.
        modelBuilder.Entity<AnalyticsEventTriggerDTO>().Property(t => t.EventKind).HasColumnName("EventKind");
        modelBuilder.Entity<AnalyticsEventTriggerDTO>().Property(t => t.Args).HasColumnName("Args");

        modelBuilder.Entity<ExternalSignalEventTriggerDTO>().Property(t => t.EventKind).HasColumnName("EventKind");
        modelBuilder.Entity<ExternalSignalEventTriggerDTO>().Property(t => t.Args).HasColumnName("Args");


        modelBuilder.Entity<ChannelsDTO>().ToTable("EventsHandlingTriggersChannels").HasDiscriminator<string>(nameof(ChannelsDTO.Discriminator))
            .HasValue<AnalyticsServerChannelsDTO>("Analytics")
            .HasValue<VideoServerChannelsDTO>("Video");

        modelBuilder.Entity<ToDoListDTO>();

        // "A" is the only subtype value mapped, so analytics-server history is the only derived
        // kind this table stores.
        modelBuilder.Entity<HandlingEventHistoryDTO>()
            .HasDiscriminator<string>(nameof(HandlingEventHistoryDTO.Discriminator))
            .HasValue<AnalyticsServerHandlingEventHistoryDTO>("A");

        modelBuilder.Entity<HandlingEventHistoryDTO>().HasIndex(h => h.TimeStamp);
        // Because of NoAction, a trigger cannot be deleted while history rows still point at it.
        modelBuilder.Entity<HandlingEventHistoryDTO>().HasOne(h => h.Trigger).WithMany().HasForeignKey(h => h.TriggerId).OnDelete(DeleteBehavior.NoAction);

        // These strings are what gets stored, so changing one leaves existing rows with a
        // discriminator that EF can no longer map to a type.
        modelBuilder.Entity<HistoryActionBaseDTO>()
            .HasDiscriminator<string>(nameof(HistoryActionBaseDTO.Discriminator))
            .HasValue<EventMarkedAsFalseActionDTO>("False")
            .HasValue<EventMarkedAsDoubleActionDTO>("Double")
            .HasValue<EventCapturedActionDTO>("Captured")
            .HasValue<EventReleasedActionDTO>("Released")
            .HasValue<EventProcessingActionDTO>("Process")
            .HasValue<EventHandledActionDTO>("Handled")
            .HasValue<EventReleasedBecauseOfExpiredActionDTO>("Expired")
            .HasValue<EventEscalatedActionDTO>("Escalated")
            ;

        // Deleting a history entry deletes all of its recorded actions.
        modelBuilder.Entity<HistoryActionBaseDTO>().HasOne(a => a.HistoryEntry).WithMany(h => h.Actions).HasForeignKey(a => a.HistoryEntryId)
            .OnDelete(DeleteBehavior.Cascade);

        base.OnModelCreating(modelBuilder);
    }

    /// <summary>
    /// Built once and shared by every Details converter; TZDB time zones let NodaTime values inside
    /// the details round-trip through JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptionsForNodaTime = new JsonSerializerOptions().ConfigureForNodaTime(NodaTime.DateTimeZoneProviders.Tzdb);

    /// <summary>
    /// Looks up the property by the name "Details", so TEntity must have a property with that name
    /// whose type is TDetails. JSON that deserializes to null, such as the literal null, is read
    /// back as a fresh TDetails, which is why the new() constraint is needed.
    /// </summary>
    private static void DeclareDetailsColumn<TEntity, TDetails>(ModelBuilder modelBuilder)
        where TEntity : class
        where TDetails : new()
    {
        modelBuilder.Entity<TEntity>()
            .Property("Details")
            .HasColumnType("jsonb")
            .HasColumnName("Details")
            .HasConversion(new ValueConverter<TDetails, string>(
                v => JsonSerializer.Serialize(v, JsonSerializerOptionsForNodaTime),
                v => JsonSerializer.Deserialize<TDetails>(v, JsonSerializerOptionsForNodaTime) ?? new TDetails()));
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);

        // Applies model-wide, so every EncryptMethod property in any entity is stored as an
        // integer without a per-property conversion.
        configurationBuilder.Properties<EncryptMethod>().HaveConversion<int>();
    }
}
