using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using System.Text.Json;
using TelreRex.Enterprise.Domain.UserActions;
using NodaTime;
using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.EventsHandling;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage,
    IVideoServersConfigurationRepository,
    IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>,
    IAnalyticsServersConfigurationRepository,
    IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>,
    IUsersRepository,
    IRolesRepository,
    IChannelsReservingConfigStorage,
    IChannelsReservingStateStorage,
    IChannelsReservingHistoryStorage,
    IUserActionsRepository,
    IUserActionsWriter,
    IEventsHandlingConfigStorage,
    IEventsHandlingHistoryStorage,
    IEventsHandlingHistoryWriter
{
#if OUT_OF_BUILD // alien: written against another schema and API (AddOrUpdateOrDelete/GetAll* members, CallWrapper*, DbSet VideoServerConfigurations exist nowhere); this piece builds only ReadDaysHistoryAsync (below)
    private sealed class Logger : IRepositoryReporter
    {
        private readonly ILogger _logger;

        private int _offset;

        public Logger(ILogger logger)
        {
            _logger = logger;
        }

        public void Report(string text)
        {
            text = new string(' ', _offset * 4) + text;
            _logger.Log(LogLevel.Information, text);
        }

        public IDisposable AddOffset(string text)
        {
            Report(text);
            ++_offset;
            return new ActionDisposable(() => --_offset);
        }

        public void DecreaseOffset()
        {
            _offset--;
        }
    }
    #region Videoservers

    public IReadOnlyList<VideoServerConfiguration> GetAllVideoServers(IRepositoryReporter reporter)
    {
        var result = CallWrapper(
            context => context.VideoServerConfigurations.ToList(),
            reporter,
            nameof(GetAllVideoServers));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public IReadOnlyList<VideoServerConfiguration> GetAllVideoServers()
    {
        var result = CallWrapper(
            context => context.VideoServerConfigurations.ToList());

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<VideoServerConfiguration>> GetAllVideoServersAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        var result = await CallWrapperAsync(
            context => context.VideoServerConfigurations.ToArrayAsync(cancellationToken),
            reporter,
            nameof(GetAllVideoServersAsync));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<VideoServerConfiguration>> GetAllVideoServersAsync(
        CancellationToken cancellationToken)
    {
        var result = await CallWrapperAsync(
            context => context.VideoServerConfigurations.ToArrayAsync(cancellationToken));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task ClearUserActionsArchiveAsync(DateTime now,
        CancellationToken cancellationToken)
    {
        var threshold = now.Subtract(_userActionsArchiveDepth);
        await using var context = GetContext();
        await context.UserActions
            .Where(dto => dto.EnterpriseTime < LocalDateTime.FromDateTime(threshold))
            .ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<VideoServerConfiguration>> GetAllVideoServersAsync(
        IRepositoryReporter reporter,
        DateTime serverCurrentTime,
        CancellationToken cancellationToken)
    {
        var result = await CallWrapperAsync(
            context => context.VideoServerConfigurations.ToArrayAsync(cancellationToken),
            reporter,
            nameof(GetAllVideoServersAsync));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<VideoServerConfiguration>> GetAllVideoServersAsync(
        DateTime serverCurrentTime,
        CancellationToken cancellationToken)
    {
        var result = await CallWrapperAsync(
            context => context.VideoServerConfigurations.ToArrayAsync(cancellationToken));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public void AddOrUpdateOrDelete(IEnumerable<Domain.Servers.Config.CommandsFolder.Command> commands, IRepositoryReporter reporter)
    {
        CallWrapper(
            context =>
            {
                foreach(var command in commands)
                {
                    switch(command.Type)
                    {
                        case Domain.Servers.Config.CommandsFolder.CommandType.Insert:
                            {
                                var settings = command.Settings!.ToDTO();
                                context.VideoServerConfigurations.Add(settings);
                                break;
                            }
                        case Domain.Servers.Config.CommandsFolder.CommandType.Update:
                            {
                                var dto = command.Settings!.ToDTO();

                                var serverConfigurations = context.VideoServerConfigurations.Local
                                    .Concat(context.VideoServerConfigurations.ToList())
                                    .Where(server => server.InternalServerId == dto.InternalServerId);
                                if (serverConfigurations.Any())
                                {
                                    dto.ID = serverConfigurations.First().ID;
                                    context.VideoServerConfigurations.Update(dto);
                                }
                                break;
                            }
                        case Domain.Servers.Config.CommandsFolder.CommandType.Delete:
                        default:
                            break;
                    }
                }

                context.SaveChanges();
            },
            reporter,
            nameof(AddOrUpdateOrDelete));
    }

    public async Task AddOrUpdateOrDeleteAsync(
        IEnumerable<Domain.Servers.Config.CommandsFolder.Command> commands,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(
            async context =>
            {
                foreach (var command in commands)
                {
                    switch (command.Type)
                    {
                        case Domain.Servers.Config.CommandsFolder.CommandType.Insert:
                            {
                                var settings = command.Settings!.ToDTO();
                                context.VideoServerConfigurations.Add(settings);
                                break;
                            }
                        case Domain.Servers.Config.CommandsFolder.CommandType.Update:
                            {
                                var dto = command.Settings!.ToDTO();

                                var serverConfigurations = context.VideoServerConfigurations.Local
                                    .Concat(context.VideoServerConfigurations.ToList())
                                    .Where(server => server.InternalServerId == dto.InternalServerId);
                                if (serverConfigurations.Any())
                                {
                                    dto.ID = serverConfigurations.First().ID;
                                    context.VideoServerConfigurations.Update(dto);
                                }
                                break;
                            }
                        case Domain.Servers.Config.CommandsFolder.CommandType.Delete:
                        default:
                            break;
                    }
                }

                await context.SaveChangesAsync(cancellationToken);
            },
            reporter,
            nameof(AddOrUpdateOrDeleteAsync));
    }

    public void AddOrUpdateOrDelete(IEnumerable<Domain.Servers.Config.CommandsFolder.Command> commands)
    {
        CallWrapper(
            context =>
            {
                foreach (var command in commands)
                {
                    switch (command.Type)
                    {
                        case Domain.Servers.Config.CommandsFolder.CommandType.Insert:
                            {
                                var settings = command.Settings!.ToDTO();
                                context.VideoServerConfigurations.Add(settings);
                                break;
                            }
                        case Domain.Servers.Config.CommandsFolder.CommandType.Update:
                            {
                                var dto = command.Settings!.ToDTO();

                                var serverConfigurations = context.VideoServerConfigurations.Local
                                    .Concat(context.VideoServerConfigurations.ToList())
                                    .Where(server => server.InternalServerId == dto.InternalServerId);
                                if (serverConfigurations.Any())
                                {
                                    dto.ID = serverConfigurations.First().ID;
                                    context.VideoServerConfigurations.Update(dto);
                                }
                                break;
                            }
                        case Domain.Servers.Config.CommandsFolder.CommandType.Delete:
                        default:
                            break;
                    }
                }

                context.SaveChanges();
            });
    }

    public async Task AddOrUpdateOrDeleteAsync(
        IEnumerable<Domain.Servers.Config.CommandsFolder.Command> commands,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(
            async context =>
            {
                foreach (var command in commands)
                {
                    switch (command.Type)
                    {
                        case Domain.Servers.Config.CommandsFolder.CommandType.Insert:
                            {
                                var settings = command.Settings!.ToDTO();
                                context.VideoServerConfigurations.Add(settings);
                                break;
                            }
                        case Domain.Servers.Config.CommandsFolder.CommandType.Update:
                            {
                                var dto = command.Settings!.ToDTO();

                                var serverConfigurations = context.VideoServerConfigurations.Local
                                    .Concat(context.VideoServerConfigurations.ToList())
                                    .Where(server => server.InternalServerId == dto.InternalServerId);
                                if (serverConfigurations.Any())
                                {
                                    dto.ID = serverConfigurations.First().ID;
                                    context.VideoServerConfigurations.Update(dto);
                                }
                                break;
                            }
                        case Domain.Servers.Config.CommandsFolder.CommandType.Delete:
                        default:
                            break;
                    }
                }

                await context.SaveChangesAsync(cancellationToken);
            });
    }

    #endregion

    #region Analztics

    public IReadOnlyList<AnalyticsServerConfiguration> GetAllAnalyticsServers(IRepositoryReporter reporter)
    {
        var result = CallWrapper(
            context => context.AnalyticsServerConfigurations.ToList(),
            reporter,
            nameof(GetAllAnalyticsServers));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<AnalyticsServerConfiguration>> GetAllAnalyticsServersAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        var result = await CallWrapperAsync(
            context => context.AnalyticsServerConfigurations.ToArrayAsync(cancellationToken),
            reporter,
            nameof(GetAllAnalyticsServersAsync));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public IReadOnlyList<AnalyticsServerConfiguration> GetAllAnalyticsServers()
    {
        var result = CallWrapper(
            context => context.AnalyticsServerConfigurations.ToList());

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<AnalyticsServerConfiguration>> GetAllAnalyticsServersAsync(
        CancellationToken cancellationToken)
    {
        var result = await CallWrapperAsync(
            context => context.AnalyticsServerConfigurations.ToArrayAsync(cancellationToken));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public void AddOrUpdateOrDelete(IEnumerable<Domain.Servers.Config.CommandsFolder.AnalyticsCommand> commands,
        IRepositoryReporter reporter)
    {
        CallWrapper(
            context =>
            {
                foreach (var command in commands)
                {
                    switch (command.Type)
                    {
                        case Domain.Servers.Config.CommandsFolder.CommandType.Insert:
                            {
                                var settings = command.Settings!.ToDTO();
                                context.AnalyticsServerConfigurations.Add(settings);
                                break;
                            }

                        case Domain.Servers.Config.CommandsFolder.CommandType.Update:
                            {
                                var dto = command.Settings!.ToDTO();

                                var serverConfigurations = context.AnalyticsServerConfigurations.Local
                                    .Concat(context.AnalyticsServerConfigurations.ToList())
                                    .Where(server => server.InternalServerId == dto.InternalServerId);
                                if (serverConfigurations.Any())
                                {
                                    dto.ID = serverConfigurations.First().ID;
                                    context.AnalyticsServerConfigurations.Update(dto);
                                }
                                else
                                {
                                    context.AnalyticsServerConfigurations.Add(dto);
                                }
                                break;
                            }

                        case Domain.Servers.Config.CommandsFolder.CommandType.Delete:
                        default:
                            break;
                    }
                }

                context.SaveChanges();
            },
            reporter,
            nameof(AddOrUpdateOrDelete));
    }

    public async Task AddOrUpdateOrDeleteAsync(
        IEnumerable<Domain.Servers.Config.CommandsFolder.AnalyticsCommand> commands,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(
            async context =>
            {
                foreach (var command in commands)
                {
                    switch (command.Type)
                    {
                        case Domain.Servers.Config.CommandsFolder.CommandType.Insert:
                            {
                                var settings = command.Settings!.ToDTO();
                                context.AnalyticsServerConfigurations.Add(settings);
                                break;
                            }

                        case Domain.Servers.Config.CommandsFolder.CommandType.Update:
                            {
                                var dto = command.Settings!.ToDTO();

                                var serverConfigurations = context.AnalyticsServerConfigurations.Local
                                    .Concat(context.AnalyticsServerConfigurations.ToList())
                                    .Where(server => server.InternalServerId == dto.InternalServerId);
                                if (serverConfigurations.Any())
                                {
                                    dto.ID = serverConfigurations.First().ID;
                                    context.AnalyticsServerConfigurations.Update(dto);
                                }
                                else
                                {
                                    context.AnalyticsServerConfigurations.Add(dto);
                                }
                                break;
                            }

                        case Domain.Servers.Config.CommandsFolder.CommandType.Delete:
                        default:
                            break;
                    }
                }

                await context.SaveChangesAsync(cancellationToken);
            },
            reporter,
            nameof(AddOrUpdateOrDeleteAsync));
    }

    public void AddOrUpdateOrDelete(IEnumerable<Domain.Servers.Config.CommandsFolder.AnalyticsCommand> commands)
    {
        CallWrapper(context =>
        {
            foreach (var command in commands)
            {
                switch (command.Type)
                {
                    case Domain.Servers.Config.CommandsFolder.CommandType.Insert:
                        {
                            var settings = command.Settings!.ToDTO();
                            context.AnalyticsServerConfigurations.Add(settings);
                            break;
                        }

                    case Domain.Servers.Config.CommandsFolder.CommandType.Update:
                        {
                            var dto = command.Settings!.ToDTO();

                            var serverConfigurations = context.AnalyticsServerConfigurations.Local
                                .Concat(context.AnalyticsServerConfigurations.ToList())
                                .Where(server => server.InternalServerId == dto.InternalServerId);
                            if (serverConfigurations.Any())
                            {
                                dto.ID = serverConfigurations.First().ID;
                                context.AnalyticsServerConfigurations.Update(dto);
                            }
                            else
                            {
                                context.AnalyticsServerConfigurations.Add(dto);
                            }
                            break;
                        }

                    case Domain.Servers.Config.CommandsFolder.CommandType.Delete:
                    default:
                        break;
                }
            }

            context.SaveChanges();
        });
    }

    public async Task AddOrUpdateOrDeleteAsync(
        IEnumerable<Domain.Servers.Config.CommandsFolder.AnalyticsCommand> commands,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(
            async context =>
            {
                foreach (var command in commands)
                {
                    switch (command.Type)
                    {
                        case Domain.Servers.Config.CommandsFolder.CommandType.Insert:
                            {
                                var settings = command.Settings!.ToDTO();
                                context.AnalyticsServerConfigurations.Add(settings);
                                break;
                            }

                        case Domain.Servers.Config.CommandsFolder.CommandType.Update:
                            {
                                var dto = command.Settings!.ToDTO();

                                var serverConfigurations = context.AnalyticsServerConfigurations.Local
                                    .Concat(context.AnalyticsServerConfigurations.ToList())
                                    .Where(server => server.InternalServerId == dto.InternalServerId);
                                if (serverConfigurations.Any())
                                {
                                    dto.ID = serverConfigurations.First().ID;
                                    context.AnalyticsServerConfigurations.Update(dto);
                                }
                                else
                                {
                                    context.AnalyticsServerConfigurations.Add(dto);
                                }
                                break;
                            }

                        case Domain.Servers.Config.CommandsFolder.CommandType.Delete:
                        default:
                            break;
                    }
                }

                await context.SaveChangesAsync(cancellationToken);
            });
    }

    #endregion

    #region Users

    public IReadOnlyList<Domain.UsersConfig.User> GetAllUsers(IRepositoryReporter reporter)
    {
        var result = CallWrapper(
            context => context.UsersConfigurations.ToList(),
            reporter,
            nameof(GetAllUsers));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<Domain.UsersConfig.User>> GetAllUsersAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        var result = await CallWrapperAsync(
            context => context.UsersConfigurations.ToArrayAsync(cancellationToken),
            reporter,
            nameof(GetAllUsersAsync));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public IReadOnlyList<Domain.UsersConfig.User> GetAllUsers()
    {
        var result = CallWrapper(
            context => context.UsersConfigurations.ToList());

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<Domain.UsersConfig.User>> GetAllUsersAsync(CancellationToken cancellationToken)
    {
        var result = await CallWrapperAsync(
            context => context.UsersConfigurations.ToArrayAsync(cancellationToken));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public void AddOrUpdateOrDelete(IEnumerable<Domain.UsersConfig.Command> commands, IRepositoryReporter reporter)
    {
        CallWrapper(
            context =>
            {
                foreach (var command in commands)
                {
                    switch (command.Type)
                    {
                        case Domain.Servers.Config.CommandsFolder.CommandType.Insert:
                            {
                                context.UsersConfigurations.Add(command.User!.ToDTO());
                                break;
                            }

                        case Domain.Servers.Config.CommandsFolder.CommandType.Update:
                            {
                                var id = context.UsersConfigurations.Where(u => u.Data.UserId == command.User!.UserId).Select(u => u.ID).First();

                                var newUser = command.User!.ToDTO();
                                if (newUser.ID == 0)
                                {
                                    newUser.ID = id;
                                }
                                context.UsersConfigurations.Update(newUser);

                                break;
                            }

                        case Domain.Servers.Config.CommandsFolder.CommandType.Delete:
                            {
                                context.UsersConfigurations.Remove(command.User!.ToDTO());
                                break;
                            }
                        default:
                            return;
                    }
                }

                context.SaveChanges();
            },
            reporter,
            nameof(AddOrUpdateOrDelete));
    }

    public async Task AddOrUpdateOrDeleteAsync(
        IEnumerable<Domain.UsersConfig.Command> commands,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(
            async context =>
            {
                foreach (var command in commands)
                {
                    switch (command.Type)
                    {
                        case Domain.Servers.Config.CommandsFolder.CommandType.Insert:
                            {
                                context.UsersConfigurations.Add(command.User!.ToDTO());
                                break;
                            }

                        case Domain.Servers.Config.CommandsFolder.CommandType.Update:
                            {
                                var id = context.UsersConfigurations.Where(u => u.Data.UserId == command.User!.UserId).Select(u => u.ID).First();

                                var newUser = command.User!.ToDTO();
                                if (newUser.ID == 0)
                                {
                                    newUser.ID = id;
                                }
                                context.UsersConfigurations.Update(newUser);

                                break;
                            }

                        case Domain.Servers.Config.CommandsFolder.CommandType.Delete:
                            {
                                context.UsersConfigurations.Remove(command.User!.ToDTO());
                                break;
                            }
                        default:
                            return;
                    }
                }

                await context.SaveChangesAsync(cancellationToken);
            },
            reporter,
            nameof(AddOrUpdateOrDeleteAsync));
    }

    public void AddOrUpdateOrDelete(IEnumerable<Domain.UsersConfig.Command> commands)
    {
        CallWrapper(context =>
        {
            foreach (var command in commands)
            {
                switch (command.Type)
                {
                    case Domain.Servers.Config.CommandsFolder.CommandType.Insert:
                        {
                            context.UsersConfigurations.Add(command.User!.ToDTO());
                            break;
                        }

                    case Domain.Servers.Config.CommandsFolder.CommandType.Update:
                        {
                            var id = context.UsersConfigurations.Where(u => u.Data.UserId == command.User!.UserId).Select(u => u.ID).First();

                            var newUser = command.User!.ToDTO();
                            if (newUser.ID == 0)
                            {
                                newUser.ID = id;
                            }
                            context.UsersConfigurations.Update(newUser);

                            break;
                        }

                    case Domain.Servers.Config.CommandsFolder.CommandType.Delete:
                        {
                            context.UsersConfigurations.Remove(command.User!.ToDTO());
                            break;
                        }
                    default:
                        return;
                }
            }

            context.SaveChanges();
        });
    }

    public async Task AddOrUpdateOrDeleteAsync(
        IEnumerable<Domain.UsersConfig.Command> commands,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(
            async context =>
            {
                foreach (var command in commands)
                {
                    switch (command.Type)
                    {
                        case Domain.Servers.Config.CommandsFolder.CommandType.Insert:
                            {
                                context.UsersConfigurations.Add(command.User!.ToDTO());
                                break;
                            }

                        case Domain.Servers.Config.CommandsFolder.CommandType.Update:
                            {
                                var id = context.UsersConfigurations.Where(u => u.Data.UserId == command.User!.UserId).Select(u => u.ID).First();

                                var newUser = command.User!.ToDTO();
                                if (newUser.ID == 0)
                                {
                                    newUser.ID = id;
                                }
                                context.UsersConfigurations.Update(newUser);

                                break;
                            }

                        case Domain.Servers.Config.CommandsFolder.CommandType.Delete:
                            {
                                context.UsersConfigurations.Remove(command.User!.ToDTO());
                                break;
                            }
                        default:
                            return;
                    }
                }

                await context.SaveChangesAsync(cancellationToken);
            });
    }

    #endregion

    #region Roles

    public IReadOnlyList<RoleSettings> GetAllRoles(IRepositoryReporter reporter)
    {
        var result = CallWrapper(
            context => context.RolesConfigurations.ToList(),
            reporter,
            nameof(GetAllRoles));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<RoleSettings>> GetAllRolesAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        var result = await CallWrapperAsync(
            context => context.RolesConfigurations.ToArrayAsync(cancellationToken),
            reporter,
            nameof(GetAllRolesAsync));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public IReadOnlyList<RoleSettings> GetAllRoles()
    {
        var result = CallWrapper(context => context.RolesConfigurations.ToList());

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<RoleSettings>> GetAllRolesAsync(CancellationToken cancellationToken)
    {
        var result = await CallWrapperAsync(
            context => context.RolesConfigurations.ToArrayAsync(cancellationToken));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public void AddOrUpdate(IEnumerable<RoleSettings> settings, IRepositoryReporter reporter)
    {
        CallWrapper(
            context =>
            {
                foreach (var option in settings.Select(s => s.ToDTO()))
                    context.RolesConfigurations.Add(option);

                context.SaveChanges();
            },
            reporter,
            nameof(AddOrUpdate));
    }

    public async Task AddOrUpdateAsync(
        IEnumerable<RoleSettings> settings,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(
            async context =>
            {
                var dtos = settings.Select(s => s.ToDTO());
                foreach (var option in dtos)
                    context.RolesConfigurations.Add(option);

                await context.SaveChangesAsync(cancellationToken);
            },
            reporter,
            nameof(AddOrUpdateAsync));
    }

    public void AddOrUpdate(IEnumerable<RoleSettings> settings)
    {
        CallWrapper(context =>
                {
                    foreach (var option in settings.Select(s => s.ToDTO()))
                        context.RolesConfigurations.Add(option);

                    context.SaveChanges();
                });
    }

    public async Task AddOrUpdateAsync(
        IEnumerable<RoleSettings> settings,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(
            async context =>
            {
                foreach (var option in settings.Select(s => s.ToDTO()))
                    context.RolesConfigurations.Add(option);

                await context.SaveChangesAsync(cancellationToken);
            });
    }

    #endregion

    #region ChannelsReservingConfig

    public void AddOrUpdate(DomainChannelReservingConfig config, IRepositoryReporter reporter)
    {
        CallWrapper(
            context =>
            {
                var dto = config.ToDto(context.Set<ProcessorDefinitionDTO>);
                context.ChannelsReservingConfigurations.Add(dto);
                context.SaveChanges();
            },
            reporter,
            nameof(AddOrUpdate));
    }

    public void AddOrUpdate(DomainChannelReservingConfig config)
    {
        CallWrapper(context =>
        {
            var dto = config.ToDto(context.Set<ProcessorDefinitionDTO>);
            context.ChannelsReservingConfigurations.Add(dto);
            context.SaveChanges();
        });
    }

    public async Task AddOrUpdateAsync(
        DomainChannelReservingConfig config,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(
            async context =>
            {
                var dto = config.ToDto(context.Set<ProcessorDefinitionDTO>);
                context.ChannelsReservingConfigurations.Add(dto);
                await context.SaveChangesAsync(cancellationToken);
            },
            reporter,
            nameof(AddOrUpdateAsync));
    }

    public async Task AddOrUpdateAsync(
        DomainChannelReservingConfig config,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(
            async context =>
            {
                var dto = config.ToDto(context.Set<ProcessorDefinitionDTO>);
                context.ChannelsReservingConfigurations.Add(dto);
                await context.SaveChangesAsync(cancellationToken);
            });
    }

    public DomainChannelReservingConfig GetCurrentChannelReservingConfig()
    {
        var dto = CallWrapper(context =>
            context.ChannelsReservingConfigurations.OrderByDescending(c => c.ID).FirstOrDefault());

        return dto?.ToDomain() ?? default!;
    }

    public DomainChannelReservingConfig GetCurrentChannelReservingConfig(
        IRepositoryReporter reporter)
    {
        var dto = CallWrapper(context =>
            context.ChannelsReservingConfigurations.OrderByDescending(c => c.ID).FirstOrDefault(),
            reporter,
            nameof(GetCurrentChannelReservingConfig));

        return dto?.ToDomain() ?? default!;
    }

    public async Task<DomainChannelReservingConfig> GetCurrentChannelReservingConfigAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        var dto = await CallWrapperAsync(context =>
            context.ChannelsReservingConfigurations.OrderByDescending(c => c.ID).FirstOrDefaultAsync(),
            reporter,
            nameof(GetCurrentChannelReservingConfigAsync));

        return dto?.ToDomain() ?? default!;
    }

    public async Task<DomainChannelReservingConfig> GetCurrentChannelReservingConfigAsync(
        CancellationToken cancellationToken)
    {
        var dto = await CallWrapperAsync(context =>
            context.ChannelsReservingConfigurations.OrderByDescending(c => c.ID).FirstOrDefaultAsync());

        return dto?.ToDomain() ?? default!;
    }

    #endregion

    #region ChannelsReservingState

    public void AddOrUpdate(ChannelSimpleReservingState state, IRepositoryReporter reporter)
    {
        CallWrapper(
            context =>
            {
                var dto = state.ToDto();
                context.ChannelsReservingState.Add(dto);
                context.SaveChanges();
            },
            reporter,
            nameof(AddOrUpdate));
    }

    public void AddOrUpdate(ChannelSimpleReservingState state)
    {
        CallWrapper(context =>
        {
            var dto = state.ToDto();
            context.ChannelsReservingState.Add(dto);
            context.SaveChanges();
        });
    }

    public async Task AddOrUpdateAsync(
        ChannelSimpleReservingState state,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(
            async context =>
            {
                var dto = state.ToDto();
                context.ChannelsReservingState.Add(dto);
                await context.SaveChangesAsync(cancellationToken);
            },
            reporter,
            nameof(AddOrUpdateAsync));
    }

    public async Task AddOrUpdateAsync(
        ChannelSimpleReservingState state,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(
            async context =>
            {
                var dto = state.ToDto();
                context.ChannelsReservingState.Add(dto);
                await context.SaveChangesAsync(cancellationToken);
            });
    }

    public ChannelSimpleReservingState GetCurrentChannelReservingState()
    {
        var dto = CallWrapper(context =>
            context.ChannelsReservingState.OrderByDescending(c => c.ID).FirstOrDefault());

        return dto?.ToDomain() ?? default!;
    }

    public ChannelSimpleReservingState GetCurrentChannelReservingState(
        IRepositoryReporter reporter)
    {
        var dto = CallWrapper(
            context => context.ChannelsReservingState.OrderByDescending(c => c.ID).FirstOrDefault(),
            reporter,
            nameof(GetCurrentChannelReservingState));

        return dto?.ToDomain() ?? default!;
    }

    public async Task<ChannelSimpleReservingState> GetCurrentChannelReservingStateAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        var dto = await CallWrapperAsync(
            context => context.ChannelsReservingState.OrderByDescending(c => c.ID).FirstOrDefaultAsync(),
            reporter,
            nameof(GetCurrentChannelReservingStateAsync));

        return dto?.ToDomain() ?? default!;
    }

    public async Task<ChannelSimpleReservingState> GetCurrentChannelReservingStateAsync(
        CancellationToken cancellationToken)
    {
        var dto = await CallWrapperAsync(
            context => context.ChannelsReservingState.OrderByDescending(c => c.ID).FirstOrDefaultAsync());

        return dto?.ToDomain() ?? default!;
    }

    #endregion

    #region Archive

    /// <summary>
    /// Очистка всторию событий из базы данных, где дата начала больше определённого интервала.
    /// </summary>
    /// <param name="now">Текущее на сервере время.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    public async Task ClearReservationHistoryArchiveAsync(DateTime now,
        CancellationToken cancellationToken)
    {
        var threshold = now.Subtract(_reservationHistoryArchiveDepth);
        var result = await CallWrapperAsync(
            context => context.ReservationHistories
                .Where(dto => dto.ReservedChannelDateTimeStart < LocalDateTime.FromDateTime(threshold))
                .ExecuteDeleteAsync(cancellationToken));
    }

    /// <summary>
    /// Удаление из базы данных всех действий пользователей, относящихся к серверу.
    /// </summary>
    /// <param name="serverId">Внутренний идентификатор сервера.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    public async Task ClearReservationHistoryArchiveAsync(IServerId serverId,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        await context.UserActions
            .Where(dto => dto.ServerId == serverId.ToString())
            .ExecuteDeleteAsync(cancellationToken);
    }

    #endregion

#endif
    #region Statistic

    /// <summary>
    /// Загрузка всей истории событий для активных каналов сервера в объёме, 
    /// необходимом для расчёта статистики.
    /// </summary>
    /// <param name="serverId">Внутренний идентификатор сервера.</param>
    /// <param name="channelsIndexes">Переданные активные каналы сервера.</param>
    /// <param name="serverCurrentTime">Текущее время на сервере.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Отсортированную по времени коллекцию событий.</returns>
    public async Task<IReadOnlyList<DaysOfChannelHistory>> ReadDaysHistoryAsync(
        VideoServerId serverId,
        IReadOnlyList<UInt32> channelsIndexes,
        DateTime serverCurrentTime,
        ICommonReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        var history = await context.ReservationHistories
            .AsNoTracking()
            .Where(r => r.ReservedVideoServerInternalId == serverId.ToString() && channelsIndexes.Contains(r.ReservedChannelIndex))
            .OrderBy(dto => dto.ReservedChannelDateTimeStart)
            .ToArrayAsync(cancellationToken);

        var result = new Dictionary<UInt32, SortedSet<DateTime>>();
        foreach (var reserv in history)
        {
            var end = reserv.BackupChannelDateTimeEnd == LocalDateTime.MaxIsoValue
                ? LocalDateTime.FromDateTime(serverCurrentTime)
                : reserv.ReservedChannelDateTimeEnd;
            for (var start = reserv.ReservedChannelDateTimeStart.Date.AtMidnight(); start <= end; start = start.PlusDays(1))
            {
                if (!result.TryGetValue(reserv.ReservedChannelIndex, out var days))
                {
                    days = new SortedSet<DateTime>();
                    result.Add(reserv.ReservedChannelIndex, days);
                }

                days.Add(start.Date.ToDateTimeUnspecified());
            }
        }

        return result.Select(values => new DaysOfChannelHistory(
                values.Key,
                values.Value,
                serverCurrentTime.AddDays(-1)))
            .ToList();
    }
#if OUT_OF_BUILD // alien: written against another schema and API; this piece builds only ReadDaysHistoryAsync (above)

    /// <summary>
    /// Загрузка событий резервирования для активных каналов сервера для расчёта статистики.
    /// </summary>
    /// <param name="serverId">Внутренний идентификатор сервера.</param>
    /// <param name="channelsIndexes">Переданные активные каналы сервера.</param>
    /// <param name="timeRange">Диапазон дат для статистики.</param>
    /// <param name="serverCurrentTime">Текущее время на сервере.</param>
    /// <param name="reporter">Репортер для логгировния операции.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Отсортированную по времени коллекцию событий.</returns>
    public async Task<IReadOnlyList<ChannelReservingRecord>>
        LoadStateChannelsHistoryAsync(
        VideoServerId serverId,
        IReadOnlyList<UInt32> channelsIndexes,
        TimeRange timeRange,
        DateTime serverCurrentTime,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        var dtos = await context.ReservationHistories
            .AsNoTracking()
            .Where(r => r.ReservedVideoServerInternalId == serverId.ToString()
                && r.ReservedChannelDateTimeStart <= LocalDateTime.FromDateTime(timeRange.Finish.UtcDateTime)
                && (r.BackupChannelDateTimeEnd == LocalDateTime.MaxIsoValue
                    ? r.ReservedChannelDateTimeEnd >= LocalDateTime.FromDateTime(timeRange.Start.UtcDateTime)
                    : r.BackupChannelDateTimeEnd >= LocalDateTime.FromDateTime(timeRange.Start.UtcDateTime))
                && channelsIndexes.Contains(r.ReservedChannelIndex))
            .ToArrayAsync(cancellationToken);

        var result = dtos.Select(dto => dto.ToDomain(serverCurrentTime)).ToList();
        result.Sort((left, right) => left.Start.CompareTo(right.Start));

        return result;
    }

#endif
    #endregion

#if OUT_OF_BUILD // alien, as above
    #region JournalUserActions

    public IReadOnlyList<UserActionRecord> GetUserActions(IRepositoryReporter reporter,
        IServerId id,
        DateTimeRange timeRange,
        UInt32 offset = 0,
        UInt32 count = 100)
    {
        var result = CallWrapper(
            context => context.UserActions
                .Where(dto => dto.ServerId == id.ToString()
                    && dto.EnterpriseTime >= LocalDateTime.FromDateTime(timeRange.Start)
                    && dto.EnterpriseTime <= LocalDateTime.FromDateTime(timeRange.Finish))
                .Skip((int)offset)
                .Take((int)count)
                .ToList(),
            reporter,
            nameof(GetUserActions));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<UserActionRecord>> GetUserActionsAsync(
        IRepositoryReporter reporter,
        IServerId id,
        DateTimeRange timeRange,
        CancellationToken cancellationToken,
        UInt32 offset = 0,
        UInt32 count = 100)
    {
        var result = await CallWrapperAsync(
            context => context.UserActions
                .Where(dto => dto.ServerId == id.ToString() 
                    && dto.EnterpriseTime >= LocalDateTime.FromDateTime(timeRange.Start)
                    && dto.EnterpriseTime <= LocalDateTime.FromDateTime(timeRange.Finish))
                .Skip((int)offset)
                .Take((int)count)
                .ToArrayAsync(),
            reporter,
            nameof(GetUserActionsAsync));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public IReadOnlyList<UserActionRecord> GetUserActions(IServerId id,
        DateTimeRange timeRange,
        UInt32 offset = 0,
        UInt32 count = 100)
    {
        var result = CallWrapper(
            context => context.UserActions
                .Where(dto => dto.ServerId == id.ToString()
                    && dto.EnterpriseTime >= LocalDateTime.FromDateTime(timeRange.Start)
                    && dto.EnterpriseTime <= LocalDateTime.FromDateTime(timeRange.Finish))
                .Skip((int)offset)
                .Take((int)count)
                .ToList());

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<UserActionRecord>> GetUserActionsAsync(
        IServerId id,
        DateTimeRange timeRange,
        CancellationToken cancellationToken,
        UInt32 offset = 0,
        UInt32 count = 100)
    {
        var result = await CallWrapperAsync(
            context => context.UserActions
                .Where(dto => dto.ServerId == id.ToString()
                    && dto.EnterpriseTime >= LocalDateTime.FromDateTime(timeRange.Start)
                    && dto.EnterpriseTime <= LocalDateTime.FromDateTime(timeRange.Finish))
                .Skip((int)offset)
                .Take((int)count)
                .ToArrayAsync());

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<UserActionRecord>> LoadAllAsync(
        IRepositoryReporter reporter,
        IServerId id,
        CancellationToken cancellationToken)
    {
        var result = await CallWrapperAsync(
            context => context.UserActions
                .Where(dto => dto.ServerId == id.ToString())
                .ToArrayAsync(),
            reporter,
            nameof(LoadAllAsync));

        return result.Select(dto => dto.ToDomain()).ToList();
    }

    public void AddUserAction(UserActionRecord dto)
    {
        CallWrapper(context =>
        {
            context.UserActions.Add(dto.ToDTO());

            context.SaveChanges();
        });
    }

    public async Task AddUserActionAsync(UserActionRecord dto,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(async context =>
        {
            await context.UserActions.AddAsync(dto.ToDTO());

            await context.SaveChangesAsync();
        });
    }

    #endregion

    #region EventsHandling

    public async Task AddEventsHandlingHistoryAsync(
        EventsHandlingRecord dto,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(async context =>
        {
            await context.EventsHandlingHistory.AddAsync(dto.ToDTO());

            await context.SaveChangesAsync();
        });
    }

    public void AddEventsHandlingHistory(EventsHandlingRecord dto)
    {
        CallWrapper(context =>
        {
            context.EventsHandlingHistory.Add(dto.ToDTO());

            context.SaveChanges();
        });
    }

    public async Task DeleteAllEventsHandlingHistoryAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await CallWrapperAsync(async context =>
        {
            var allRecords = context.EventsHandlingHistory
                .AsNoTracking();

            context.EventsHandlingHistory.RemoveRange(allRecords);

            await context.SaveChangesAsync();
        });
    }

    public async Task<IReadOnlyList<EventsHandlingRecord>>
        GetEventsHandlingHistoryAsync(
        IServerId firstServerId,
        IServerId lastServerId,
        DateTimeRange timeRange,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken,
        UInt32 offset = 0,
        UInt32 count = 50,
        bool descending = true)
    {
        var firstId = ((Identity)firstServerId).ID;
        var lastId = ((Identity)lastServerId).ID;

        var dtos = await CallWrapperAsync(
            context =>
            {
                var dtos = context.EventsHandlingHistory
                    .AsNoTracking()
                    .Where(dto => dto.ServerId >= firstId
                        && dto.ServerId <= lastId
                        && dto.MessageDate >= LocalDateTime.FromDateTime(timeRange.Start)
                        && dto.MessageDate <= LocalDateTime.FromDateTime(timeRange.Finish))
                    .Skip((int)offset)
                    .Take((int)count);
                return descending
                    ? dtos.OrderByDescending(dto => dto.MessageDate).ToArrayAsync()
                    : dtos.OrderBy(dto => dto.MessageDate).ToArrayAsync();
            },
            reporter,
            nameof(GetEventsHandlingHistoryAsync));

        return dtos.Select(dto => dto.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<EventsHandlingRecord>>
        GetEventsHandlingHistoryAsync(
        IServerId firstServerId,
        IServerId lastServerId,
        DateTimeRange timeRange,
        CancellationToken cancellationToken,
        UInt32 offset = 0,
        UInt32 count = 50,
        bool descending = true)
    {
        var firstId = ((Identity)firstServerId).ID;
        var lastId = ((Identity)lastServerId).ID;

        var dtos = await CallWrapperAsync(
            context =>
            {
                var dtos = context.EventsHandlingHistory
                    .AsNoTracking()
                    .Where(dto => dto.ServerId >= firstId
                        && dto.ServerId <= lastId
                        && dto.MessageDate >= LocalDateTime.FromDateTime(timeRange.Start)
                        && dto.MessageDate <= LocalDateTime.FromDateTime(timeRange.Finish))
                    .Skip((int)offset)
                    .Take((int)count);
                return descending
                    ? dtos.OrderByDescending(dto => dto.MessageDate).ToArrayAsync()
                    : dtos.OrderBy(dto => dto.MessageDate).ToArrayAsync();
            });

        return dtos.Select(dto => dto.ToDomain()).ToList();
    }

    #endregion
#endif
}
