/*
 * Entity Framework Core migration that extends the PostgreSQL schema with local security flags on
 * roles and users, a backup flag on server configurations, ordering for channel permissions, and
 * five new tables for analytics servers, their role permissions and channel reservation. Up adds
 * columns and deletes the rows that would block making ChannelPermissionsDTO.ServerPermissionId
 * not null, then tightens that column. It then drops a unique index and creates the tables and
 * their indexes. Down undoes these steps roughly in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TelreRex.Enterprise.Storage.Migrations
{
    // Шаг между InitalCreate и NewNameTable, которого не было: создает таблицы *DTO, которые NewNameTable переименовывает,
    // и столбцы и ограничения модели NewNameTable (локальные ограничения, IsBackup, порядок прав каналов).
    [DbContext(typeof(DBContext))]
    [Migration("20220801000000_ReservingAndAnalyticsServers")]
    public partial class ReservingAndAnalyticsServers : Migration
    {
        /// <summary>
        /// Shared by Up and Down, so both touch the same five columns on each of the two tables,
        /// ten columns in all.
        /// </summary>
        private static readonly string[] LocalSecurityColumns =
            { "PutWatermark", "ForbidSnapshots", "ForbidArchiveExport", "ForbidReports", "ForbidSettings" };

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // defaultValue false fills the new non-null columns for rows that already exist, so
            // the migration switches on no local restriction.
            foreach (var table in new[] { "RolesDTO", "UsersDTO" })
                foreach (var column in LocalSecurityColumns)
                    migrationBuilder.AddColumn<bool>(name: column, table: table, type: "boolean", nullable: false, defaultValue: false);

            // Existing server configurations get IsBackup false.
            migrationBuilder.AddColumn<bool>(name: "IsBackup", table: "ServerConfigurationsDTO", type: "boolean", nullable: false, defaultValue: false);

            // Existing channel permissions all get OrderNumber 0.
            migrationBuilder.AddColumn<int>(name: "OrderNumber", table: "ChannelPermissionsDTO", type: "integer", nullable: false, defaultValue: 0);
            // Rows without a server permission must be removed first: changing the column to NOT
            // NULL fails in PostgreSQL while any null remains.
            migrationBuilder.Sql("DELETE FROM \"ChannelPermissionsDTO\" WHERE \"ServerPermissionId\" IS NULL;");
            migrationBuilder.AlterColumn<Guid>(name: "ServerPermissionId", table: "ChannelPermissionsDTO", type: "uuid", nullable: false,
                oldClrType: typeof(Guid), oldType: "uuid", oldNullable: true);

            // After this, InternalId values in ServerPermissionsDTO are no longer required to be
            // unique.
            migrationBuilder.DropIndex(name: "IX_ServerPermissionsDTO_InternalId", table: "ServerPermissionsDTO");

            // Analytics server configurations use a Guid key; InternalId and Url are made unique
            // by indexes created at the end of Up.
            migrationBuilder.CreateTable(
                name: "AnalyticsServerConfigurationsDTO",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InternalId = table.Column<string>(type: "text", nullable: false),
                    LastKnowTitle = table.Column<string>(type: "text", nullable: true),
                    Password = table.Column<string>(type: "text", nullable: true),
                    Url = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_AnalyticsServerConfigurationsDTO", x => x.Id));

            migrationBuilder.CreateTable(
                name: "AnalyticsServerPermissionsDTO",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AnalyticsServerPermissions = table.Column<string>(type: "text", nullable: false),
                    InternalId = table.Column<string>(type: "text", nullable: false),
                    RoleId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnalyticsServerPermissionsDTO", x => x.Id);
                    // Deleting a role cascades to its analytics server permissions.
                    table.ForeignKey(
                        name: "FK_AnalyticsServerPermissionsDTO_RolesDTO_RoleId",
                        column: x => x.RoleId,
                        principalTable: "RolesDTO",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Servers are referenced here by their internal id text with no foreign key, so the
            // database does not link these rows to ServerConfigurationsDTO.
            migrationBuilder.CreateTable(
                name: "ChannelsReplacementDTO",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BackupChannelIndex = table.Column<long>(type: "bigint", nullable: false),
                    BackupVideoServerInternalId = table.Column<string>(type: "text", nullable: false),
                    OwnStartTime = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ReservedChannelIndex = table.Column<long>(type: "bigint", nullable: false),
                    ReservedVideoServerInternalId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_ChannelsReplacementDTO", x => x.Id));

            // The date-time columns use timestamp without time zone, so stored values carry no
            // offset.
            migrationBuilder.CreateTable(
                name: "ReservationHistoriesDTO",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BackupChannelDateTimeEnd = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    BackupChannelDateTimeStart = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    BackupChannelIndex = table.Column<long>(type: "bigint", nullable: false),
                    BackupVideoServerInternalId = table.Column<string>(type: "text", nullable: false),
                    OwnStartTime = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ReservedChannelDateTimeEnd = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ReservedChannelDateTimeStart = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ReservedChannelIndex = table.Column<long>(type: "bigint", nullable: false),
                    ReservedVideoServerInternalId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_ReservationHistoriesDTO", x => x.Id));

            migrationBuilder.CreateTable(
                name: "ReservingChannelsDTO",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Index = table.Column<long>(type: "bigint", nullable: false),
                    Priority = table.Column<long>(type: "bigint", nullable: false),
                    ServerConfigurationId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReservingChannelsDTO", x => x.Id);
                    // The constraint name ends in ~ because it is shortened to PostgreSQL's
                    // 63-character identifier limit; removing a server configuration cascades to
                    // its reserving channels.
                    table.ForeignKey(
                        name: "FK_ReservingChannelsDTO_ServerConfigurationsDTO_ServerConfigur~",
                        column: x => x.ServerConfigurationId,
                        principalTable: "ServerConfigurationsDTO",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique indexes reject two analytics servers with the same InternalId or the same
            // Url; the other two indexes are non-unique and back the foreign key columns.
            migrationBuilder.CreateIndex(name: "IX_AnalyticsServerConfigurationsDTO_InternalId", table: "AnalyticsServerConfigurationsDTO",
                column: "InternalId", unique: true);
            migrationBuilder.CreateIndex(name: "IX_AnalyticsServerConfigurationsDTO_Url", table: "AnalyticsServerConfigurationsDTO",
                column: "Url", unique: true);
            migrationBuilder.CreateIndex(name: "IX_AnalyticsServerPermissionsDTO_RoleId", table: "AnalyticsServerPermissionsDTO", column: "RoleId");
            migrationBuilder.CreateIndex(name: "IX_ReservingChannelsDTO_ServerConfigurationId", table: "ReservingChannelsDTO",
                column: "ServerConfigurationId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The new tables are dropped first, which also removes their indexes and foreign keys.
            foreach (var table in new[] { "ReservingChannelsDTO", "ReservationHistoriesDTO", "ChannelsReplacementDTO",
                         "AnalyticsServerPermissionsDTO", "AnalyticsServerConfigurationsDTO" })
                migrationBuilder.DropTable(name: table);

            // Recreating the index as unique fails if duplicate InternalId values were stored
            // while it was absent.
            migrationBuilder.CreateIndex(name: "IX_ServerPermissionsDTO_InternalId", table: "ServerPermissionsDTO", column: "InternalId", unique: true);

            // Only the constraint is relaxed; the rows deleted in Up are not brought back.
            migrationBuilder.AlterColumn<Guid>(name: "ServerPermissionId", table: "ChannelPermissionsDTO", type: "uuid", nullable: true,
                oldClrType: typeof(Guid), oldType: "uuid");
            migrationBuilder.DropColumn(name: "OrderNumber", table: "ChannelPermissionsDTO");
            migrationBuilder.DropColumn(name: "IsBackup", table: "ServerConfigurationsDTO");

            // Removes the same ten security columns that Up added, together with their values.
            foreach (var table in new[] { "RolesDTO", "UsersDTO" })
                foreach (var column in LocalSecurityColumns)
                    migrationBuilder.DropColumn(name: column, table: table);
        }
    }
}
