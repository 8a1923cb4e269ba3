using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using NodaTime;
using DomainTriggerId = TelreRex.Enterprise.Domain.Shared.EventsHandling.TriggerId;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage
{
    private static readonly TimeSpan DateTimeSavingInaccuracy = TimeSpan.FromMilliseconds(100);

    #region Methods

    #region Servers Configuration

    #region Video

    private bool TryConvert(
        ServerConfigurationDTO dto,
        VideoServerId serverId,
        IServerConfigurationReporter reporter,
        [NotNullWhen(true)] out VideoServerConfiguration? result)
    {
        var salt = new IV(dto.Salt);

        if (!GuardantService.TryDecode(
                new EncryptedValue<byte[]>(dto.PublicKey, dto.EncryptMethod),
                salt,
                reporter,
                out var decodedPublicKey))
        {
            result = null;
            return false;
        }

        var decodedPassword = string.Empty;
        if (!string.IsNullOrEmpty(dto.Password)
            && !GuardantService.TryDecodeString(
                new EncryptedValue<string>(dto.Password, dto.EncryptMethod),
                salt,
                reporter,
                out decodedPassword))
        {
            result = null;
            return false;
        }

        result = new VideoServerConfiguration(
            serverId,
            decodedPublicKey,
            decodedPassword,
            dto.LastKnowTitle);
        return true;
    }

    public async Task<bool> TryAddServerConfigurationAsync(
        VideoServerConfiguration cfg,
        IAddConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        var iv = GuardantService.GetRandomIV(reporter);
        if (!GuardantService.TryEncode(cfg.PublicKey, iv, reporter, out var encodedPublicKey))
            return false;

        var password = new EncryptedValue<string>(string.Empty, encodedPublicKey.Method);
        if (!string.IsNullOrEmpty(cfg.Password) && !GuardantService.TryEncodeString(cfg.Password, iv, reporter, out password, encodedPublicKey.Method))
            return false;

        return await TryAddServerConfigurationToDatabaseAsync(cfg, iv, encodedPublicKey, password, reporter, cancellationToken);
    }

    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="oldServerId"/> is equal to <paramref name="newServerId"/>.
    /// </exception>
    public async Task<bool> TryUpdateIdAsync(
        VideoServerId oldServerId,
        VideoServerId newServerId,
        IUpdateIdOnExistingConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (oldServerId == newServerId)
            throw new ArgumentOutOfRangeException(nameof(newServerId), "Идентификаторы не могут быть одинаковыми");

        if (!await TryValidateIsNewIdAvailableAsync(newServerId, reporter, cancellationToken))
            return false;

        if (!await TryExecuteUpdateIdAsync(oldServerId, newServerId, reporter, cancellationToken))
            return false;

        return true;
    }

#if OUT_OF_BUILD // alternates; the copies built are TelreRex.Enterprise.Storage/Storages/BaseImplementationStorage.cs TryUpdatePublicKeyAsync/TryUpdatePasswordAsync (video)
    public async Task<bool> TryUpdatePublicKeyAsync(
        VideoServerId serverId,
        byte[] publicKey,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (!GuardantService.TryEncode(publicKey, reporter, out var encryptedKey))
            return false;

        if (!await TryValidateExistenceAsync(serverId, reporter, cancellationToken))
            return false;

        if (!await TryUpdatePublicKeyOnExistingAsync(serverId, encryptedKey, reporter, cancellationToken))
            return false;

        return true;
    }

    public async Task<bool> TryUpdatePasswordAsync(
        VideoServerId serverId,
        string password,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (!GuardantService.TryEncodeString(password, reporter, out var encryptedPassword))
            return false;

        if (!await TryValidateExistenceAsync(serverId, reporter, cancellationToken))
            return false;

        if (!await TryUpdatePasswordOnExistingAsync(serverId, encryptedPassword, reporter, cancellationToken))
            return false;

        return true;
    }
#endif

    public async Task<bool> TryUpdateLastKnownTitleAsync(VideoServerId serverId, string title, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        if (!await TryValidateExistenceAsync(serverId, reporter, cancellationToken))
            return false;

        if (!await TryUpdateLastKnownTitleOnExistingAsync(serverId, title, reporter, cancellationToken))
            return false;

        return true;
    }

#if OUT_OF_BUILD // alternate; the copy built is Storage/EF/BaseImplementationStorage.cs TryRemoveServerConfigurationAsync (video)
    public async Task<bool> TryRemoveServerConfigurationAsync(
        VideoServerId serverId,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (!await TryValidateExistenceAsync(serverId, reporter, cancellationToken))
            return false;

        if (!await TryRemoveConfigurationFromDatabaseAsync(serverId, reporter, cancellationToken))
            return false;

        return true;
    }
#endif

    #endregion

    #endregion

    #region User Action

    private static void Convert(
        ChannelsAndRangeDetails details,
        out List<ChannelIndexWithAudio> channels,
        out TimeRange range)
    {
        range = new TimeRange(Convert(details.Start), Convert(details.End));
        channels = details.Video
            .Select(channel =>
                new ChannelIndexWithAudio(uint.Parse(channel), details.Audio.Contains(channel)))
            .ToList();
    }

    private static void Convert(
        ChannelsDetails details,
        out List<ChannelIndexWithAudio> channels)
    {
        channels = details.Video
            .Select(channel =>
                new ChannelIndexWithAudio(uint.Parse(channel), details.Audio.Contains(channel)))
            .ToList();
    }

    // Некоторые методы базы данных не учитывают dateTime.Kind.
    // В следствие этого производится коррекция времени по месту вызова
    // в зависимости всех данных и метод базы данных
    // Пример (функция для получения записей за последние сутки):
    // В БД нет записи имеющей DateTimeKind'a
    // Для того, чтобы выполнить поиск по Between, необходимо преобразовать параметры
    // В Kind == Unspecified

    private static DateTime Convert(DateTime value)
    {
        return new DateTime(value.Ticks, DateTimeKind.Unspecified);
    }

    #endregion

    #region Users Config

    private static TreeItem<Entity> ToTreeItem(
        GroupDTO groupDto,
        IEnumerable<UserDTO> userDtos)
    {
        if (groupDto.ParentGroup is null)
        {
            return new TreeItem<Entity>(
                (Entity)new Group(new UserGroupId(groupDto.Id), groupDto.Name, string.Empty, string.Empty),
                userDtos.Select(ToTreeItem));
        }

        return ToTreeItem(groupDto.ParentGroup, userDtos);
    }

    private static TreeItem<Entity> ToTreeItem(UserDTO userDto)
    {
        return new TreeItem<Entity>((Entity)new User(
                new UserIdentity(new UserId(userDto.Id), new UserName(string.Empty, userDto.Login)),
                userDto.ProfileName ?? string.Empty,
                string.Empty),
            null);
    }

    #endregion

    #region Histories

    #region EventsHandling

    private sealed class HandlingEventsFilterBuilder : IHandlingEventsFilterBuilder
    {
        private IQueryable<HandlingEventHistoryDTO> _set;
        private readonly IQueryBuilderReporter _reporter;

        public bool HasError { get; private set; }

        public IQueryable<HandlingEventHistoryDTO> Request => _set;

        public HandlingEventsFilterBuilder(IQueryable<HandlingEventHistoryDTO> set, IQueryBuilderReporter reporter)
        {
            _set = set;
            _reporter = reporter;
        }

        public void Abort(Action<IQueryBuilderReporter> reportError)
        {
            HasError = true;
            reportError(_reporter);
        }

        public IHandlingEventsFilterBuilder FilterByAction(
            Action<IHandlingEventsActionFilterBuilder> filterActions)
        {
            var builder = new HandlingEventsActionFilterBuilder();
            filterActions(builder);
            if (builder.TryGetExpression(out var expression))
                _set = _set.Where(expression);

            return this;
        }

        public IHandlingEventsFilterBuilder FilterByOperator(UserId userId)
        {
            _set = _set.Where(dto => dto.Actions.Any(a => a.OperatorId == userId.InternalId));
            return this;
        }

        public IHandlingEventsFilterBuilder FilterByStart(DateTime start)
        {
            _set = _set.Where(dto => dto.TimeStamp >= LocalDateTime.FromDateTime(start));
            return this;
        }

        public IHandlingEventsFilterBuilder FilterByEnd(DateTime end)
        {
            _set = _set.Where(dto => dto.TimeStamp <= LocalDateTime.FromDateTime(end));
            return this;
        }

        public IHandlingEventsFilterBuilder FilterByTrigger(IReadOnlyList<DomainTriggerId> triggersIds)
        {
            if (triggersIds.Count == 0)
                return this;

            var ids = triggersIds
                .Select(id => id.InternalId)
                .ToList();

            _set = _set.Where(dto => ids.Contains(dto.TriggerId));
            return this;
        }

        public IHandlingEventsFilterBuilder FilterByMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
                return this;

            _set = _set.Where(dto => dto.Actions.Any(a => a.Comment.Contains(message)));
            return this;
        }
    }

    private sealed class HandlingEventsActionFilterBuilder : IHandlingEventsActionFilterBuilder
    {
        private readonly HashSet<Type> _types = new();

        public bool TryGetExpression(
            [NotNullWhen(true)] out Expression<Func<HandlingEventHistoryDTO, bool>>? expression)
        {
            if (_types.Count == 0)
            {
                expression = null;
                return false;
            }

            const string parameterName = "h";
            var parameterExpression = Expression.Parameter(typeof(HandlingEventHistoryDTO), parameterName);
            var actionsMember = Expression.PropertyOrField(parameterExpression, nameof(HandlingEventHistoryDTO.Actions));

            var predicateParameterExpression = Expression.Parameter(typeof(HistoryActionBaseDTO), "a");
            var predicate = Expression.Lambda<Func<HistoryActionBaseDTO, bool>>(
                _types.Count switch
                {
                    1 => Expression.TypeIs(predicateParameterExpression, _types.First()),
                    _ => Or(predicateParameterExpression, _types.ToArray().AsSpan())
                },
                predicateParameterExpression);

            var anyCallExpression = Expression.Call(
                GetAnyMethodInfo<HistoryActionBaseDTO>(),
                actionsMember,
                predicate);
            expression = Expression.Lambda<Func<HandlingEventHistoryDTO, bool>>(anyCallExpression, parameterExpression);
            return true;
        }

        private static Expression Or(ParameterExpression parameterExpression, Span<Type> types)
        {
            var typeIsExpression = Expression.TypeIs(parameterExpression, types[0]);
            var orElseExpression = types.Length == 2
                ? Expression.TypeIs(parameterExpression, types[1])
                : Or(parameterExpression, types[1..]);

            return Expression.OrElse(typeIsExpression, orElseExpression);
        }

        private static MethodInfo GetAnyMethodInfo<T>() =>
            typeof(Enumerable)
                .GetMethods()
                .Single(info =>
                    info.Name == nameof(Enumerable.Any)
                    && info.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(T));

        public IHandlingEventsActionFilterBuilder IncludeFalse()
        {
            _types.Add(typeof(EventMarkedAsFalseActionDTO));
            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeDouble()
        {
            _types.Add(typeof(EventMarkedAsDoubleActionDTO));
            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeCaptured()
        {
            _types.Add(typeof(EventCapturedActionDTO));
            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeReleased()
        {
            _types.Add(typeof(EventReleasedActionDTO));
            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeProcess()
        {
            _types.Add(typeof(EventProcessingActionDTO));
            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeHandled()
        {
            _types.Add(typeof(EventHandledActionDTO));
            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeReleaseBecauseOfExpired()
        {
            _types.Add(typeof(EventReleasedBecauseOfExpiredActionDTO));
            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeEscalated()
        {
            _types.Add(typeof(EventEscalatedActionDTO));
            return this;
        }
    }

    #endregion

    #region UserActions

    private sealed partial class UserActionsFilterBuilder : IUserActionsFilterBuilder
    {
        private IQueryable<UserActionDTO> _set;
        private readonly IQueryBuilderReporter _reporter;

        public bool HasError { get; private set; }

        public IQueryable<UserActionDTO> Request
        {
            get
            {
                if (_orExpressions != null)
                {
                    var requestWithOrExpressions = _set.Where(_orExpressions);
                    return requestWithOrExpressions;
                }

                var request = _set;
                return request;
            }
        }

        private Expression<Func<UserActionDTO, bool>>? _orExpressions;
    }

    #endregion

    #endregion

    #endregion
}
