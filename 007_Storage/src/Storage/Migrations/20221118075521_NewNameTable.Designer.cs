using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using TelreRex.Enterprise.Storage;

#nullable disable

namespace TelreRex.Enterprise.Storage.Migrations
{
    [DbContext(typeof(DBContext))]
    [Migration("20221118075521_NewNameTable")]
    public partial class NewNameTable : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_AnalyticsServerPermissionsDTO_RolesDTO_RoleId",
                table: "AnalyticsServerPermissionsDTO");

            migrationBuilder.DropForeignKey(
                name: "FK_ChannelPermissionsDTO_ServerPermissionsDTO_ServerPermission~",
                table: "ChannelPermissionsDTO");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupsDTO_GroupsDTO_ParentGroupId",
                table: "GroupsDTO");

            migrationBuilder.DropForeignKey(
                name: "FK_ReservingChannelsDTO_ServerConfigurationsDTO_ServerConfigur~",
                table: "ReservingChannelsDTO");

            migrationBuilder.DropForeignKey(
                name: "FK_RoleDTORoleDTO_RolesDTO_ParentRolesId",
                table: "RoleDTORoleDTO");

            migrationBuilder.DropForeignKey(
                name: "FK_RoleDTORoleDTO_RolesDTO_RolesId",
                table: "RoleDTORoleDTO");

            migrationBuilder.DropForeignKey(
                name: "FK_RoleDTOUserDTO_RolesDTO_RolesId",
                table: "RoleDTOUserDTO");

            migrationBuilder.DropForeignKey(
                name: "FK_RoleDTOUserDTO_UsersDTO_UsersId",
                table: "RoleDTOUserDTO");

            migrationBuilder.DropForeignKey(
                name: "FK_ServerPermissionsDTO_RolesDTO_RoleId",
                table: "ServerPermissionsDTO");

            migrationBuilder.DropForeignKey(
                name: "FK_UsersDTO_GroupsDTO_GroupId",
                table: "UsersDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_UsersDTO",
                table: "UsersDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ServerPermissionsDTO",
                table: "ServerPermissionsDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ServerConfigurationsDTO",
                table: "ServerConfigurationsDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_RolesDTO",
                table: "RolesDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_RoleDTOUserDTO",
                table: "RoleDTOUserDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_RoleDTORoleDTO",
                table: "RoleDTORoleDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ReservingChannelsDTO",
                table: "ReservingChannelsDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ReservationHistoriesDTO",
                table: "ReservationHistoriesDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_GroupsDTO",
                table: "GroupsDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ChannelsReplacementDTO",
                table: "ChannelsReplacementDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ChannelPermissionsDTO",
                table: "ChannelPermissionsDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_AnalyticsServerPermissionsDTO",
                table: "AnalyticsServerPermissionsDTO");

            migrationBuilder.DropPrimaryKey(
                name: "PK_AnalyticsServerConfigurationsDTO",
                table: "AnalyticsServerConfigurationsDTO");

            migrationBuilder.RenameTable(
                name: "UsersDTO",
                newName: "Users");

            migrationBuilder.RenameTable(
                name: "ServerPermissionsDTO",
                newName: "ServerPermissions");

            migrationBuilder.RenameTable(
                name: "ServerConfigurationsDTO",
                newName: "ServerConfigurations");

            migrationBuilder.RenameTable(
                name: "RolesDTO",
                newName: "Roles");

            migrationBuilder.RenameTable(
                name: "RoleDTOUserDTO",
                newName: "RolesOfUser");

            migrationBuilder.RenameTable(
                name: "RoleDTORoleDTO",
                newName: "RoleGraph");

            migrationBuilder.RenameTable(
                name: "ReservingChannelsDTO",
                newName: "ReservingChannels");

            migrationBuilder.RenameTable(
                name: "ReservationHistoriesDTO",
                newName: "ReservationHistories");

            migrationBuilder.RenameTable(
                name: "GroupsDTO",
                newName: "Groups");

            migrationBuilder.RenameTable(
                name: "ChannelsReplacementDTO",
                newName: "ChannelsReplacement");

            migrationBuilder.RenameTable(
                name: "ChannelPermissionsDTO",
                newName: "ChannelPermissions");

            migrationBuilder.RenameTable(
                name: "AnalyticsServerPermissionsDTO",
                newName: "AnalyticsServerPermissions");

            migrationBuilder.RenameTable(
                name: "AnalyticsServerConfigurationsDTO",
                newName: "AnalyticsServerConfigurations");

            migrationBuilder.RenameIndex(
                name: "IX_UsersDTO_Login",
                table: "Users",
                newName: "IX_Users_Login");

            migrationBuilder.RenameIndex(
                name: "IX_UsersDTO_GroupId",
                table: "Users",
                newName: "IX_Users_GroupId");

            migrationBuilder.RenameIndex(
                name: "IX_ServerPermissionsDTO_RoleId",
                table: "ServerPermissions",
                newName: "IX_ServerPermissions_RoleId");

            migrationBuilder.RenameIndex(
                name: "IX_ServerConfigurationsDTO_InternalId",
                table: "ServerConfigurations",
                newName: "IX_ServerConfigurations_InternalId");

            migrationBuilder.RenameIndex(
                name: "IX_RolesDTO_Name",
                table: "Roles",
                newName: "IX_Roles_Name");

            migrationBuilder.RenameIndex(
                name: "IX_RoleDTOUserDTO_UsersId",
                table: "RolesOfUser",
                newName: "IX_RolesOfUser_UsersId");

            migrationBuilder.RenameIndex(
                name: "IX_RoleDTORoleDTO_RolesId",
                table: "RoleGraph",
                newName: "IX_RoleGraph_RolesId");

            migrationBuilder.RenameIndex(
                name: "IX_ReservingChannelsDTO_ServerConfigurationId",
                table: "ReservingChannels",
                newName: "IX_ReservingChannels_ServerConfigurationId");

            migrationBuilder.RenameIndex(
                name: "IX_GroupsDTO_ParentGroupId",
                table: "Groups",
                newName: "IX_Groups_ParentGroupId");

            migrationBuilder.RenameIndex(
                name: "IX_GroupsDTO_Name",
                table: "Groups",
                newName: "IX_Groups_Name");

            migrationBuilder.RenameIndex(
                name: "IX_ChannelPermissionsDTO_ServerPermissionId",
                table: "ChannelPermissions",
                newName: "IX_ChannelPermissions_ServerPermissionId");

            migrationBuilder.RenameIndex(
                name: "IX_AnalyticsServerPermissionsDTO_RoleId",
                table: "AnalyticsServerPermissions",
                newName: "IX_AnalyticsServerPermissions_RoleId");

            migrationBuilder.RenameIndex(
                name: "IX_AnalyticsServerConfigurationsDTO_Url",
                table: "AnalyticsServerConfigurations",
                newName: "IX_AnalyticsServerConfigurations_Url");

            migrationBuilder.RenameIndex(
                name: "IX_AnalyticsServerConfigurationsDTO_InternalId",
                table: "AnalyticsServerConfigurations",
                newName: "IX_AnalyticsServerConfigurations_InternalId");

            migrationBuilder.AddPrimaryKey(
                name: "PK_Users",
                table: "Users",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ServerPermissions",
                table: "ServerPermissions",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ServerConfigurations",
                table: "ServerConfigurations",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_Roles",
                table: "Roles",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_RolesOfUser",
                table: "RolesOfUser",
                columns: new[] { "RolesId", "UsersId" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_RoleGraph",
                table: "RoleGraph",
                columns: new[] { "ParentRolesId", "RolesId" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_ReservingChannels",
                table: "ReservingChannels",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ReservationHistories",
                table: "ReservationHistories",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_Groups",
                table: "Groups",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ChannelsReplacement",
                table: "ChannelsReplacement",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ChannelPermissions",
                table: "ChannelPermissions",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_AnalyticsServerPermissions",
                table: "AnalyticsServerPermissions",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_AnalyticsServerConfigurations",
                table: "AnalyticsServerConfigurations",
                column: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_AnalyticsServerPermissions_Roles_RoleId",
                table: "AnalyticsServerPermissions",
                column: "RoleId",
                principalTable: "Roles",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ChannelPermissions_ServerPermissions_ServerPermissionId",
                table: "ChannelPermissions",
                column: "ServerPermissionId",
                principalTable: "ServerPermissions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_Groups_Groups_ParentGroupId",
                table: "Groups",
                column: "ParentGroupId",
                principalTable: "Groups",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ReservingChannels_ServerConfigurations_ServerConfigurationId",
                table: "ReservingChannels",
                column: "ServerConfigurationId",
                principalTable: "ServerConfigurations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_RoleGraph_Roles_ParentRolesId",
                table: "RoleGraph",
                column: "ParentRolesId",
                principalTable: "Roles",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_RoleGraph_Roles_RolesId",
                table: "RoleGraph",
                column: "RolesId",
                principalTable: "Roles",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_RolesOfUser_Roles_RolesId",
                table: "RolesOfUser",
                column: "RolesId",
                principalTable: "Roles",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_RolesOfUser_Users_UsersId",
                table: "RolesOfUser",
                column: "UsersId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ServerPermissions_Roles_RoleId",
                table: "ServerPermissions",
                column: "RoleId",
                principalTable: "Roles",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_Users_Groups_GroupId",
                table: "Users",
                column: "GroupId",
                principalTable: "Groups",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_AnalyticsServerPermissions_Roles_RoleId",
                table: "AnalyticsServerPermissions");

            migrationBuilder.DropForeignKey(
                name: "FK_ChannelPermissions_ServerPermissions_ServerPermissionId",
                table: "ChannelPermissions");

            migrationBuilder.DropForeignKey(
                name: "FK_Groups_Groups_ParentGroupId",
                table: "Groups");

            migrationBuilder.DropForeignKey(
                name: "FK_ReservingChannels_ServerConfigurations_ServerConfigurationId",
                table: "ReservingChannels");

            migrationBuilder.DropForeignKey(
                name: "FK_RoleGraph_Roles_ParentRolesId",
                table: "RoleGraph");

            migrationBuilder.DropForeignKey(
                name: "FK_RoleGraph_Roles_RolesId",
                table: "RoleGraph");

            migrationBuilder.DropForeignKey(
                name: "FK_RolesOfUser_Roles_RolesId",
                table: "RolesOfUser");

            migrationBuilder.DropForeignKey(
                name: "FK_RolesOfUser_Users_UsersId",
                table: "RolesOfUser");

            migrationBuilder.DropForeignKey(
                name: "FK_ServerPermissions_Roles_RoleId",
                table: "ServerPermissions");

            migrationBuilder.DropForeignKey(
                name: "FK_Users_Groups_GroupId",
                table: "Users");

            migrationBuilder.DropPrimaryKey(
                name: "PK_Users",
                table: "Users");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ServerPermissions",
                table: "ServerPermissions");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ServerConfigurations",
                table: "ServerConfigurations");

            migrationBuilder.DropPrimaryKey(
                name: "PK_RolesOfUser",
                table: "RolesOfUser");

            migrationBuilder.DropPrimaryKey(
                name: "PK_Roles",
                table: "Roles");

            migrationBuilder.DropPrimaryKey(
                name: "PK_RoleGraph",
                table: "RoleGraph");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ReservingChannels",
                table: "ReservingChannels");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ReservationHistories",
                table: "ReservationHistories");

            migrationBuilder.DropPrimaryKey(
                name: "PK_Groups",
                table: "Groups");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ChannelsReplacement",
                table: "ChannelsReplacement");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ChannelPermissions",
                table: "ChannelPermissions");

            migrationBuilder.DropPrimaryKey(
                name: "PK_AnalyticsServerPermissions",
                table: "AnalyticsServerPermissions");

            migrationBuilder.DropPrimaryKey(
                name: "PK_AnalyticsServerConfigurations",
                table: "AnalyticsServerConfigurations");

            migrationBuilder.RenameTable(
                name: "Users",
                newName: "UsersDTO");

            migrationBuilder.RenameTable(
                name: "ServerPermissions",
                newName: "ServerPermissionsDTO");

            migrationBuilder.RenameTable(
                name: "ServerConfigurations",
                newName: "ServerConfigurationsDTO");

            migrationBuilder.RenameTable(
                name: "RolesOfUser",
                newName: "RoleDTOUserDTO");

            migrationBuilder.RenameTable(
                name: "Roles",
                newName: "RolesDTO");

            migrationBuilder.RenameTable(
                name: "RoleGraph",
                newName: "RoleDTORoleDTO");

            migrationBuilder.RenameTable(
                name: "ReservingChannels",
                newName: "ReservingChannelsDTO");

            migrationBuilder.RenameTable(
                name: "ReservationHistories",
                newName: "ReservationHistoriesDTO");

            migrationBuilder.RenameTable(
                name: "Groups",
                newName: "GroupsDTO");

            migrationBuilder.RenameTable(
                name: "ChannelsReplacement",
                newName: "ChannelsReplacementDTO");

            migrationBuilder.RenameTable(
                name: "ChannelPermissions",
                newName: "ChannelPermissionsDTO");

            migrationBuilder.RenameTable(
                name: "AnalyticsServerPermissions",
                newName: "AnalyticsServerPermissionsDTO");

            migrationBuilder.RenameTable(
                name: "AnalyticsServerConfigurations",
                newName: "AnalyticsServerConfigurationsDTO");

            migrationBuilder.RenameIndex(
                name: "IX_Users_Login",
                table: "UsersDTO",
                newName: "IX_UsersDTO_Login");

            migrationBuilder.RenameIndex(
                name: "IX_Users_GroupId",
                table: "UsersDTO",
                newName: "IX_UsersDTO_GroupId");

            migrationBuilder.RenameIndex(
                name: "IX_ServerPermissions_RoleId",
                table: "ServerPermissionsDTO",
                newName: "IX_ServerPermissionsDTO_RoleId");

            migrationBuilder.RenameIndex(
                name: "IX_ServerConfigurations_InternalId",
                table: "ServerConfigurationsDTO",
                newName: "IX_ServerConfigurationsDTO_InternalId");

            migrationBuilder.RenameIndex(
                name: "IX_RolesOfUser_UsersId",
                table: "RoleDTOUserDTO",
                newName: "IX_RoleDTOUserDTO_UsersId");

            migrationBuilder.RenameIndex(
                name: "IX_Roles_Name",
                table: "RolesDTO",
                newName: "IX_RolesDTO_Name");

            migrationBuilder.RenameIndex(
                name: "IX_RoleGraph_RolesId",
                table: "RoleDTORoleDTO",
                newName: "IX_RoleDTORoleDTO_RolesId");

            migrationBuilder.RenameIndex(
                name: "IX_ReservingChannels_ServerConfigurationId",
                table: "ReservingChannelsDTO",
                newName: "IX_ReservingChannelsDTO_ServerConfigurationId");

            migrationBuilder.RenameIndex(
                name: "IX_Groups_ParentGroupId",
                table: "GroupsDTO",
                newName: "IX_GroupsDTO_ParentGroupId");

            migrationBuilder.RenameIndex(
                name: "IX_Groups_Name",
                table: "GroupsDTO",
                newName: "IX_GroupsDTO_Name");

            migrationBuilder.RenameIndex(
                name: "IX_ChannelPermissions_ServerPermissionId",
                table: "ChannelPermissionsDTO",
                newName: "IX_ChannelPermissionsDTO_ServerPermissionId");

            migrationBuilder.RenameIndex(
                name: "IX_AnalyticsServerPermissions_RoleId",
                table: "AnalyticsServerPermissionsDTO",
                newName: "IX_AnalyticsServerPermissionsDTO_RoleId");

            migrationBuilder.RenameIndex(
                name: "IX_AnalyticsServerConfigurations_Url",
                table: "AnalyticsServerConfigurationsDTO",
                newName: "IX_AnalyticsServerConfigurationsDTO_Url");

            migrationBuilder.RenameIndex(
                name: "IX_AnalyticsServerConfigurations_InternalId",
                table: "AnalyticsServerConfigurationsDTO",
                newName: "IX_AnalyticsServerConfigurationsDTO_InternalId");

            migrationBuilder.AddPrimaryKey(
                name: "PK_UsersDTO",
                table: "UsersDTO",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ServerPermissionsDTO",
                table: "ServerPermissionsDTO",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ServerConfigurationsDTO",
                table: "ServerConfigurationsDTO",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_RoleDTOUserDTO",
                table: "RoleDTOUserDTO",
                columns: new[] { "RolesId", "UsersId" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_RolesDTO",
                table: "RolesDTO",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_RoleDTORoleDTO",
                table: "RoleDTORoleDTO",
                columns: new[] { "ParentRolesId", "RolesId" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_ReservingChannelsDTO",
                table: "ReservingChannelsDTO",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ReservationHistoriesDTO",
                table: "ReservationHistoriesDTO",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_GroupsDTO",
                table: "GroupsDTO",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ChannelsReplacementDTO",
                table: "ChannelsReplacementDTO",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ChannelPermissionsDTO",
                table: "ChannelPermissionsDTO",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_AnalyticsServerPermissionsDTO",
                table: "AnalyticsServerPermissionsDTO",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_AnalyticsServerConfigurationsDTO",
                table: "AnalyticsServerConfigurationsDTO",
                column: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_AnalyticsServerPermissionsDTO_RolesDTO_RoleId",
                table: "AnalyticsServerPermissionsDTO",
                column: "RoleId",
                principalTable: "RolesDTO",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ChannelPermissionsDTO_ServerPermissionsDTO_ServerPermission~",
                table: "ChannelPermissionsDTO",
                column: "ServerPermissionId",
                principalTable: "ServerPermissionsDTO",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_GroupsDTO_GroupsDTO_ParentGroupId",
                table: "GroupsDTO",
                column: "ParentGroupId",
                principalTable: "GroupsDTO",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ReservingChannelsDTO_ServerConfigurationsDTO_ServerConfigur~",
                table: "ReservingChannelsDTO",
                column: "ServerConfigurationId",
                principalTable: "ServerConfigurationsDTO",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_RoleDTORoleDTO_RolesDTO_ParentRolesId",
                table: "RoleDTORoleDTO",
                column: "ParentRolesId",
                principalTable: "RolesDTO",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_RoleDTORoleDTO_RolesDTO_RolesId",
                table: "RoleDTORoleDTO",
                column: "RolesId",
                principalTable: "RolesDTO",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_RoleDTOUserDTO_RolesDTO_RolesId",
                table: "RoleDTOUserDTO",
                column: "RolesId",
                principalTable: "RolesDTO",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_RoleDTOUserDTO_UsersDTO_UsersId",
                table: "RoleDTOUserDTO",
                column: "UsersId",
                principalTable: "UsersDTO",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ServerPermissionsDTO_RolesDTO_RoleId",
                table: "ServerPermissionsDTO",
                column: "RoleId",
                principalTable: "RolesDTO",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_UsersDTO_GroupsDTO_GroupId",
                table: "UsersDTO",
                column: "GroupId",
                principalTable: "GroupsDTO",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("Relational:MaxIdentifierLength", 63)
                .HasAnnotation("ProductVersion", "5.0.17")
                .HasAnnotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.AnalyticsServerConfigurationDTO", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("InternalId")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("LastKnowTitle")
                        .HasColumnType("text");

                    b.Property<string>("Password")
                        .HasColumnType("text");

                    b.Property<string>("Url")
                        .IsRequired()
                        .HasColumnType("text");

                    b.HasKey("Id");

                    b.HasIndex("InternalId")
                        .IsUnique();

                    b.HasIndex("Url")
                        .IsUnique();

                    b.ToTable("AnalyticsServerConfigurations");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.AnalyticsServerPermissionDTO", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("AnalyticsServerPermissions")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("InternalId")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<Guid>("RoleId")
                        .HasColumnType("uuid");

                    b.HasKey("Id");

                    b.HasIndex("RoleId");

                    b.ToTable("AnalyticsServerPermissions");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.ChannelPermissionDTO", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<bool>("CanConnectAudio")
                        .HasColumnType("boolean");

                    b.Property<bool>("CanConnectChannel")
                        .HasColumnType("boolean");

                    b.Property<bool>("CanControlChannel")
                        .HasColumnType("boolean");

                    b.Property<bool>("CanPlayArchiveAudio")
                        .HasColumnType("boolean");

                    b.Property<bool>("CanPlayArchiveChannel")
                        .HasColumnType("boolean");

                    b.Property<bool>("CanSetupChannel")
                        .HasColumnType("boolean");

                    b.Property<int>("OrderNumber")
                        .HasColumnType("integer");

                    b.Property<Guid>("ServerPermissionId")
                        .HasColumnType("uuid");

                    b.HasKey("Id");

                    b.HasIndex("ServerPermissionId");

                    b.ToTable("ChannelPermissions");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.ChannelReplacementDTO", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<long>("BackupChannelIndex")
                        .HasColumnType("bigint");

                    b.Property<string>("BackupVideoServerInternalId")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<DateTime>("OwnStartTime")
                        .HasColumnType("timestamp without time zone");

                    b.Property<long>("ReservedChannelIndex")
                        .HasColumnType("bigint");

                    b.Property<string>("ReservedVideoServerInternalId")
                        .IsRequired()
                        .HasColumnType("text");

                    b.HasKey("Id");

                    b.ToTable("ChannelsReplacement");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.GroupDTO", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<Guid?>("ParentGroupId")
                        .HasColumnType("uuid");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.HasIndex("ParentGroupId");

                    b.ToTable("Groups");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.ReservationHistoryDTO", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<DateTime>("BackupChannelDateTimeEnd")
                        .HasColumnType("timestamp without time zone");

                    b.Property<DateTime>("BackupChannelDateTimeStart")
                        .HasColumnType("timestamp without time zone");

                    b.Property<long>("BackupChannelIndex")
                        .HasColumnType("bigint");

                    b.Property<string>("BackupVideoServerInternalId")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<DateTime>("OwnStartTime")
                        .HasColumnType("timestamp without time zone");

                    b.Property<DateTime>("ReservedChannelDateTimeEnd")
                        .HasColumnType("timestamp without time zone");

                    b.Property<DateTime>("ReservedChannelDateTimeStart")
                        .HasColumnType("timestamp without time zone");

                    b.Property<long>("ReservedChannelIndex")
                        .HasColumnType("bigint");

                    b.Property<string>("ReservedVideoServerInternalId")
                        .IsRequired()
                        .HasColumnType("text");

                    b.HasKey("Id");

                    b.ToTable("ReservationHistories");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.ReservingChannelDTO", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<long>("Index")
                        .HasColumnType("bigint");

                    b.Property<long>("Priority")
                        .HasColumnType("bigint");

                    b.Property<Guid>("ServerConfigurationId")
                        .HasColumnType("uuid");

                    b.HasKey("Id");

                    b.HasIndex("ServerConfigurationId");

                    b.ToTable("ReservingChannels");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.RoleDTO", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<bool>("ForbidArchiveExport")
                        .HasColumnType("boolean");

                    b.Property<bool>("ForbidReports")
                        .HasColumnType("boolean");

                    b.Property<bool>("ForbidSettings")
                        .HasColumnType("boolean");

                    b.Property<bool>("ForbidSnapshots")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("ProfileName")
                        .HasColumnType("text");

                    b.Property<bool>("PutWatermark")
                        .HasColumnType("boolean");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("Roles");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.ServerConfigurationDTO", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("InternalId")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<bool>("IsBackup")
                        .HasColumnType("boolean");

                    b.Property<string>("LastKnowTitle")
                        .HasColumnType("text");

                    b.Property<string>("Password")
                        .HasColumnType("text");

                    b.Property<byte[]>("PublicKey")
                        .IsRequired()
                        .HasColumnType("bytea");

                    b.HasKey("Id");

                    b.HasIndex("InternalId")
                        .IsUnique();

                    b.ToTable("ServerConfigurations");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.ServerPermissionDTO", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<int>("AccessLevelForEvents")
                        .HasColumnType("integer");

                    b.Property<bool>("CanConnectLog")
                        .HasColumnType("boolean");

                    b.Property<bool>("CanConnectServer")
                        .HasColumnType("boolean");

                    b.Property<bool>("CanControlServer")
                        .HasColumnType("boolean");

                    b.Property<bool>("CanPlayArchiveLog")
                        .HasColumnType("boolean");

                    b.Property<bool>("CanPlayArchiveServer")
                        .HasColumnType("boolean");

                    b.Property<bool>("CanSetupServer")
                        .HasColumnType("boolean");

                    b.Property<string>("InternalId")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<Guid>("RoleId")
                        .HasColumnType("uuid");

                    b.Property<long>("TxLimit")
                        .HasColumnType("bigint");

                    b.HasKey("Id");

                    b.HasIndex("RoleId");

                    b.ToTable("ServerPermissions");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.UserDTO", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<bool>("ForbidArchiveExport")
                        .HasColumnType("boolean");

                    b.Property<bool>("ForbidReports")
                        .HasColumnType("boolean");

                    b.Property<bool>("ForbidSettings")
                        .HasColumnType("boolean");

                    b.Property<bool>("ForbidSnapshots")
                        .HasColumnType("boolean");

                    b.Property<Guid?>("GroupId")
                        .HasColumnType("uuid");

                    b.Property<string>("Login")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("PasswordHash")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("ProfileName")
                        .HasColumnType("text");

                    b.Property<bool>("PutWatermark")
                        .HasColumnType("boolean");

                    b.HasKey("Id");

                    b.HasIndex("GroupId");

                    b.HasIndex("Login")
                        .IsUnique();

                    b.ToTable("Users");
                });

            modelBuilder.Entity("RoleDTORoleDTO", b =>
                {
                    b.Property<Guid>("ParentRolesId")
                        .HasColumnType("uuid");

                    b.Property<Guid>("RolesId")
                        .HasColumnType("uuid");

                    b.HasKey("ParentRolesId", "RolesId");

                    b.HasIndex("RolesId");

                    b.ToTable("RoleGraph");
                });

            modelBuilder.Entity("RoleDTOUserDTO", b =>
                {
                    b.Property<Guid>("RolesId")
                        .HasColumnType("uuid");

                    b.Property<Guid>("UsersId")
                        .HasColumnType("uuid");

                    b.HasKey("RolesId", "UsersId");

                    b.HasIndex("UsersId");

                    b.ToTable("RolesOfUser");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.AnalyticsServerPermissionDTO", b =>
                {
                    b.HasOne("TelreRex.Enterprise.Storage.Entities.RoleDTO", "Role")
                        .WithMany("AnalyticsServerPermissions")
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Role");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.ChannelPermissionDTO", b =>
                {
                    b.HasOne("TelreRex.Enterprise.Storage.Entities.ServerPermissionDTO", "ServerPermission")
                        .WithMany("ChannelPermissions")
                        .HasForeignKey("ServerPermissionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ServerPermission");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.GroupDTO", b =>
                {
                    b.HasOne("TelreRex.Enterprise.Storage.Entities.GroupDTO", "ParentGroup")
                        .WithMany("Groups")
                        .HasForeignKey("ParentGroupId");

                    b.Navigation("ParentGroup");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.ReservingChannelDTO", b =>
                {
                    b.HasOne("TelreRex.Enterprise.Storage.Entities.ServerConfigurationDTO", "ServerConfiguration")
                        .WithMany("ReservingChannels")
                        .HasForeignKey("ServerConfigurationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ServerConfiguration");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.ServerPermissionDTO", b =>
                {
                    b.HasOne("TelreRex.Enterprise.Storage.Entities.RoleDTO", "Role")
                        .WithMany("ServerPermissions")
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Role");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.UserDTO", b =>
                {
                    b.HasOne("TelreRex.Enterprise.Storage.Entities.GroupDTO", "Group")
                        .WithMany("Users")
                        .HasForeignKey("GroupId");

                    b.Navigation("Group");
                });

            modelBuilder.Entity("RoleDTORoleDTO", b =>
                {
                    b.HasOne("TelreRex.Enterprise.Storage.Entities.RoleDTO", null)
                        .WithMany()
                        .HasForeignKey("ParentRolesId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("TelreRex.Enterprise.Storage.Entities.RoleDTO", null)
                        .WithMany()
                        .HasForeignKey("RolesId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("RoleDTOUserDTO", b =>
                {
                    b.HasOne("TelreRex.Enterprise.Storage.Entities.RoleDTO", null)
                        .WithMany()
                        .HasForeignKey("RolesId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("TelreRex.Enterprise.Storage.Entities.UserDTO", null)
                        .WithMany()
                        .HasForeignKey("UsersId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.GroupDTO", b =>
                {
                    b.Navigation("Groups");

                    b.Navigation("Users");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.RoleDTO", b =>
                {
                    b.Navigation("AnalyticsServerPermissions");

                    b.Navigation("ServerPermissions");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.ServerConfigurationDTO", b =>
                {
                    b.Navigation("ReservingChannels");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.ServerPermissionDTO", b =>
                {
                    b.Navigation("ChannelPermissions");
                });
#pragma warning restore 612, 618
        }
    }
}
