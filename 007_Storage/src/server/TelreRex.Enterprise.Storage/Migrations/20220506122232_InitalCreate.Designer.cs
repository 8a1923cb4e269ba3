#pragma warning disable 1591
using Microsoft.EntityFrameworkCore;

namespace TelreRex.Enterprise.Storage.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::TelreRex.Enterprise.Storage.DBContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20220506122232_InitalCreate")]
    partial class InitalCreate
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("Relational:MaxIdentifierLength", 63)
                .HasAnnotation("ProductVersion", "5.0.10")
                .HasAnnotation("Npgsql:ValueGenerationStrategy", global::Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

            modelBuilder.Entity("TelreRex.Enterprise.Storage.ChannelPermissionDTO", b =>
                {
                    b.Property<global::System.Guid>("Id")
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

                    b.Property<global::System.Guid?>("ServerPermissionId")
                        .HasColumnType("uuid");

                    b.HasKey("Id");

                    b.HasIndex("ServerPermissionId");

                    b.ToTable("ChannelPermissionsDTO");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.GroupDTO", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<global::System.Guid?>("ParentGroupId")
                        .HasColumnType("uuid");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.HasIndex("ParentGroupId");

                    b.ToTable("GroupsDTO");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.RoleDTO", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("ProfileName")
                        .HasColumnType("text");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("RolesDTO");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.ServerConfigurationDTO", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("InternalId")
                        .IsRequired()
                        .HasColumnType("text");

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

                    b.ToTable("ServerConfigurationsDTO");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.ServerPermissionDTO", b =>
                {
                    b.Property<global::System.Guid>("Id")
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

                    b.Property<global::System.Guid>("RoleId")
                        .HasColumnType("uuid");

                    b.Property<long>("TxLimit")
                        .HasColumnType("bigint");

                    b.HasKey("Id");

                    b.HasIndex("InternalId")
                        .IsUnique();

                    b.HasIndex("RoleId");

                    b.ToTable("ServerPermissionsDTO");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.UserDTO", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<global::System.Guid?>("GroupId")
                        .HasColumnType("uuid");

                    b.Property<string>("Login")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("PasswordHash")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("ProfileName")
                        .HasColumnType("text");

                    b.HasKey("Id");

                    b.HasIndex("GroupId");

                    b.HasIndex("Login")
                        .IsUnique();

                    b.ToTable("UsersDTO");
                });

            modelBuilder.Entity("RoleDTORoleDTO", b =>
                {
                    b.Property<global::System.Guid>("ParentRolesId")
                        .HasColumnType("uuid");

                    b.Property<global::System.Guid>("RolesId")
                        .HasColumnType("uuid");

                    b.HasKey("ParentRolesId", "RolesId");

                    b.HasIndex("RolesId");

                    b.ToTable("RoleDTORoleDTO");
                });

            modelBuilder.Entity("RoleDTOUserDTO", b =>
                {
                    b.Property<global::System.Guid>("RolesId")
                        .HasColumnType("uuid");

                    b.Property<global::System.Guid>("UsersId")
                        .HasColumnType("uuid");

                    b.HasKey("RolesId", "UsersId");

                    b.HasIndex("UsersId");

                    b.ToTable("RoleDTOUserDTO");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.ChannelPermissionDTO", b =>
                {
                    b.HasOne("TelreRex.Enterprise.Storage.ServerPermissionDTO", "ServerPermission")
                        .WithMany("ChannelPermissions")
                        .HasForeignKey("ServerPermissionId");

                    b.Navigation("ServerPermission");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.GroupDTO", b =>
                {
                    b.HasOne("TelreRex.Enterprise.Storage.Entities.GroupDTO", "ParentGroup")
                        .WithMany("Groups")
                        .HasForeignKey("ParentGroupId");

                    b.Navigation("ParentGroup");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.ServerPermissionDTO", b =>
                {
                    b.HasOne("TelreRex.Enterprise.Storage.Entities.RoleDTO", "Role")
                        .WithMany("ServerPermissions")
                        .HasForeignKey("RoleId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Role");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.UserDTO", b =>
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
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("TelreRex.Enterprise.Storage.Entities.RoleDTO", null)
                        .WithMany()
                        .HasForeignKey("RolesId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("RoleDTOUserDTO", b =>
                {
                    b.HasOne("TelreRex.Enterprise.Storage.Entities.RoleDTO", null)
                        .WithMany()
                        .HasForeignKey("RolesId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("TelreRex.Enterprise.Storage.UserDTO", null)
                        .WithMany()
                        .HasForeignKey("UsersId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.GroupDTO", b =>
                {
                    b.Navigation("Groups");

                    b.Navigation("Users");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.Entities.RoleDTO", b =>
                {
                    b.Navigation("ServerPermissions");
                });

            modelBuilder.Entity("TelreRex.Enterprise.Storage.ServerPermissionDTO", b =>
                {
                    b.Navigation("ChannelPermissions");
                });
#pragma warning restore 612, 618
        }
    }
}

#pragma warning restore 1591
