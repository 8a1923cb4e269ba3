/*
 * Builds the PostgreSQL schema for users, groups, roles, per-server and per-channel permissions
 * and server configurations, and tears it down again. Up creates each table only after every table
 * its foreign keys point at, then adds all indexes once the tables exist. Down drops in the
 * reverse dependency order, so no table is removed while another still references it. Groups and
 * users are linked to roles through two many-to-many join tables, and roles own server
 * permissions, which in turn own channel permissions.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TelreRex.Enterprise.Storage.Migrations
{
    public partial class InitalCreate : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Created first because its only foreign key points back at itself, forming a tree
            // through ParentGroupId. Id has no database default, so every insert must carry its
            // own uuid.
            migrationBuilder.CreateTable(
                name: "GroupsDTO",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    ParentGroupId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupsDTO", x => x.Id);
                    // Restrict means a group that still has child groups cannot be deleted; a null
                    // ParentGroupId marks a top-level group.
                    table.ForeignKey(
                        name: "FK_GroupsDTO_GroupsDTO_ParentGroupId",
                        column: x => x.ParentGroupId,
                        principalTable: "GroupsDTO",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Has no foreign keys, so it only needs to exist before the tables that reference it:
            // the two join tables and ServerPermissionsDTO.
            migrationBuilder.CreateTable(
                name: "RolesDTO",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    ProfileName = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RolesDTO", x => x.Id);
                });

            // Stands alone with no foreign keys. PublicKey is required raw bytes in bytea, while
            // Password and LastKnowTitle may be null.
            migrationBuilder.CreateTable(
                name: "ServerConfigurationsDTO",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InternalId = table.Column<string>(type: "text", nullable: false),
                    PublicKey = table.Column<byte[]>(type: "bytea", nullable: false),
                    Password = table.Column<string>(type: "text", nullable: true),
                    LastKnowTitle = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServerConfigurationsDTO", x => x.Id);
                });

            // Must follow GroupsDTO because of the GroupId foreign key; a null GroupId leaves the
            // user outside any group.
            migrationBuilder.CreateTable(
                name: "UsersDTO",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Login = table.Column<string>(type: "text", nullable: false),
                    PasswordHash = table.Column<string>(type: "text", nullable: false),
                    ProfileName = table.Column<string>(type: "text", nullable: true),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsersDTO", x => x.Id);
                    // Restrict here also blocks deleting a group while any user still points at
                    // it, so users must be moved or detached first.
                    table.ForeignKey(
                        name: "FK_UsersDTO_GroupsDTO_GroupId",
                        column: x => x.GroupId,
                        principalTable: "GroupsDTO",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Join table linking roles to roles; both columns reference RolesDTO, so a role can be
            // nested under other roles.
            migrationBuilder.CreateTable(
                name: "RoleDTORoleDTO",
                columns: table => new
                {
                    ParentRolesId = table.Column<Guid>(type: "uuid", nullable: false),
                    RolesId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a given parent and child pair be stored once only;
                    // its leading column ParentRolesId also serves lookups by parent, which is why
                    // only RolesId gets a separate index below.
                    table.PrimaryKey("PK_RoleDTORoleDTO", x => new { x.ParentRolesId, x.RolesId });
                    // Cascade on both sides removes the link rows when either role in the pair is
                    // deleted.
                    table.ForeignKey(
                        name: "FK_RoleDTORoleDTO_RolesDTO_ParentRolesId",
                        column: x => x.ParentRolesId,
                        principalTable: "RolesDTO",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RoleDTORoleDTO_RolesDTO_RolesId",
                        column: x => x.RolesId,
                        principalTable: "RolesDTO",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every flag and number is non-nullable, so each row must state all of them
            // explicitly. Created after RolesDTO because each permission set belongs to exactly
            // one role.
            migrationBuilder.CreateTable(
                name: "ServerPermissionsDTO",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InternalId = table.Column<string>(type: "text", nullable: false),
                    CanConnectLog = table.Column<bool>(type: "boolean", nullable: false),
                    CanConnectServer = table.Column<bool>(type: "boolean", nullable: false),
                    CanControlServer = table.Column<bool>(type: "boolean", nullable: false),
                    CanPlayArchiveLog = table.Column<bool>(type: "boolean", nullable: false),
                    CanPlayArchiveServer = table.Column<bool>(type: "boolean", nullable: false),
                    CanSetupServer = table.Column<bool>(type: "boolean", nullable: false),
                    AccessLevelForEvents = table.Column<int>(type: "integer", nullable: false),
                    TxLimit = table.Column<long>(type: "bigint", nullable: false),
                    RoleId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServerPermissionsDTO", x => x.Id);
                    // Deleting a role cascades to its server permission rows. Because
                    // ChannelPermissionsDTO refers to these rows with Restrict, a role whose
                    // server permissions still have channel permission rows cannot be deleted
                    // until those rows are removed or detached.
                    table.ForeignKey(
                        name: "FK_ServerPermissionsDTO_RolesDTO_RoleId",
                        column: x => x.RoleId,
                        principalTable: "RolesDTO",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table between roles and users; it needs both RolesDTO and UsersDTO to exist
            // first.
            migrationBuilder.CreateTable(
                name: "RoleDTOUserDTO",
                columns: table => new
                {
                    RolesId = table.Column<Guid>(type: "uuid", nullable: false),
                    UsersId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // A user holds a given role at most once; deleting either the role or the user
                    // removes the link through the cascades below.
                    table.PrimaryKey("PK_RoleDTOUserDTO", x => new { x.RolesId, x.UsersId });
                    table.ForeignKey(
                        name: "FK_RoleDTOUserDTO_RolesDTO_RolesId",
                        column: x => x.RolesId,
                        principalTable: "RolesDTO",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RoleDTOUserDTO_UsersDTO_UsersId",
                        column: x => x.UsersId,
                        principalTable: "UsersDTO",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created last because its foreign key needs ServerPermissionsDTO. ServerPermissionId
            // is nullable, so a channel permission row may exist without an owning server
            // permission.
            migrationBuilder.CreateTable(
                name: "ChannelPermissionsDTO",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CanConnectAudio = table.Column<bool>(type: "boolean", nullable: false),
                    CanConnectChannel = table.Column<bool>(type: "boolean", nullable: false),
                    CanControlChannel = table.Column<bool>(type: "boolean", nullable: false),
                    CanPlayArchiveAudio = table.Column<bool>(type: "boolean", nullable: false),
                    CanPlayArchiveChannel = table.Column<bool>(type: "boolean", nullable: false),
                    CanSetupChannel = table.Column<bool>(type: "boolean", nullable: false),
                    ServerPermissionId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChannelPermissionsDTO", x => x.Id);
                    // The constraint name is truncated to exactly 63 characters, ending in the
                    // tilde, which matches the identifier length limit declared for this model;
                    // any later migration that renames or drops it must use this exact string.
                    table.ForeignKey(
                        name: "FK_ChannelPermissionsDTO_ServerPermissionsDTO_ServerPermission~",
                        column: x => x.ServerPermissionId,
                        principalTable: "ServerPermissionsDTO",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // PostgreSQL does not index foreign key columns on its own, so this and the other
            // non-unique foreign key indexes support joins and the checks run when a referenced
            // row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ChannelPermissionsDTO_ServerPermissionId",
                table: "ChannelPermissionsDTO",
                column: "ServerPermissionId");

            // Group names are unique across the whole tree, not only among siblings; PostgreSQL
            // compares text case-sensitively, so names differing only in case are both accepted.
            migrationBuilder.CreateIndex(
                name: "IX_GroupsDTO_Name",
                table: "GroupsDTO",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_GroupsDTO_ParentGroupId",
                table: "GroupsDTO",
                column: "ParentGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_RoleDTORoleDTO_RolesId",
                table: "RoleDTORoleDTO",
                column: "RolesId");

            migrationBuilder.CreateIndex(
                name: "IX_RoleDTOUserDTO_UsersId",
                table: "RoleDTOUserDTO",
                column: "UsersId");

            // Role names are unique in the same case-sensitive way.
            migrationBuilder.CreateIndex(
                name: "IX_RolesDTO_Name",
                table: "RolesDTO",
                column: "Name",
                unique: true);

            // InternalId identifies one server configuration; a second insert with the same value
            // fails with a unique violation.
            migrationBuilder.CreateIndex(
                name: "IX_ServerConfigurationsDTO_InternalId",
                table: "ServerConfigurationsDTO",
                column: "InternalId",
                unique: true);

            // Each InternalId may appear in only one server permission row, even across different
            // roles.
            migrationBuilder.CreateIndex(
                name: "IX_ServerPermissionsDTO_InternalId",
                table: "ServerPermissionsDTO",
                column: "InternalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ServerPermissionsDTO_RoleId",
                table: "ServerPermissionsDTO",
                column: "RoleId");

            migrationBuilder.CreateIndex(
                name: "IX_UsersDTO_GroupId",
                table: "UsersDTO",
                column: "GroupId");

            // Login is the unique handle for a user, with the same case-sensitive comparison as
            // the other unique text indexes.
            migrationBuilder.CreateIndex(
                name: "IX_UsersDTO_Login",
                table: "UsersDTO",
                column: "Login",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropped first since nothing references it and it references ServerPermissionsDTO.
            migrationBuilder.DropTable(
                name: "ChannelPermissionsDTO");

            // Both join tables go before RolesDTO and UsersDTO because their foreign keys point at
            // those tables.
            migrationBuilder.DropTable(
                name: "RoleDTORoleDTO");

            migrationBuilder.DropTable(
                name: "RoleDTOUserDTO");

            migrationBuilder.DropTable(
                name: "ServerConfigurationsDTO");

            // Dropped only after ChannelPermissionsDTO is gone, and before RolesDTO, which it
            // references.
            migrationBuilder.DropTable(
                name: "ServerPermissionsDTO");

            migrationBuilder.DropTable(
                name: "UsersDTO");

            // Safe to drop only once ServerPermissionsDTO and both join tables have been removed.
            migrationBuilder.DropTable(
                name: "RolesDTO");

            // Dropped last because UsersDTO referenced it; dropping the tables also removes the
            // indexes created in Up.
            migrationBuilder.DropTable(
                name: "GroupsDTO");
        }
    }
}
