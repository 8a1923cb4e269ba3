/*
 * Builds a query over stored user actions for history searches. Filter methods narrow the query at
 * once with Where, so each call is ANDed onto the earlier ones. Include methods instead gather
 * action-kind predicates in _orExpressions, joined with OR, so a row may match any included kind.
 * Abort marks the builder as failed and passes the builder's reporter to the caller's callback.
 * Each filter and include method returns the same builder so calls can be chained.
 */
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.Shared;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using TelreRex.Enterprise.Domain.Reporters;
using NodaTime;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;

namespace TelreRex.Enterprise.Storage;

// User actions storage is too large, so placed separated part implementation to different partial class file.
public abstract partial class BaseImplementationStorage
{
    private sealed partial class UserActionsFilterBuilder : IUserActionsFilterBuilder
    {
        public UserActionsFilterBuilder(
            IQueryable<UserActionDTO> set, 
            IQueryBuilderReporter reporter)
        {
            _set = set;
            _reporter = reporter;
        }

        /// <summary>
        /// HasError is set before the callback runs, so the failure is already recorded while the
        /// error is being reported.
        /// </summary>
        public void Abort(Action<IQueryBuilderReporter> reportError)
        {
            HasError = true;
            reportError(_reporter);
        }

        public IUserActionsFilterBuilder FilterByServer(VideoServerId serverId)
        {
            // The stored ServerId is text, so the id is compared by its string form.
            _set = _set.Where(dto => dto.ServerId == serverId.ToString());
            return this;
        }

        public IUserActionsFilterBuilder FilterByUser(string userName)
        {
            // This is a substring match on the name; the UserId overload below matches exactly on
            // InternalId.
            _set = _set.Where(dto => dto.UserName.Contains(userName));
            return this;
        }

        public IUserActionsFilterBuilder FilterByUser(UserId userId)
        {
            _set = _set.Where(dto => dto.UserId == userId.InternalId);
            return this;
        }

        public IUserActionsFilterBuilder FilterByAddress(string userAddress)
        {
            _set = _set.Where(dto => dto.UserAddress.Contains(userAddress));
            return this;
        }

        public IUserActionsFilterBuilder FilterByStart(DateTime start)
        {
            // The bound is inclusive. LocalDateTime.FromDateTime keeps the clock value and drops
            // the DateTime kind.
            _set = _set.Where(dto => dto.ServerTime >= LocalDateTime.FromDateTime(start));
            return this;
        }

        public IUserActionsFilterBuilder FilterByEnd(DateTime end)
        {
            // The bound is inclusive, so an action at exactly the end time is kept.
            _set = _set.Where(dto => dto.ServerTime <= LocalDateTime.FromDateTime(end));
            return this;
        }

        public IUserActionsFilterBuilder IncludeLoginFails()
        {
            Expression<Func<UserActionDTO, bool>> exp = dto => dto is FailedToLogin;
            // The first include becomes the whole predicate, and later ones are ORed onto it. Call
            // order therefore does not change which rows match.
            _orExpressions = _orExpressions == null ? exp : Or(_orExpressions, exp);
            return this;
        }

        public IUserActionsFilterBuilder IncludeLogins()
        {
            Expression<Func<UserActionDTO, bool>> exp = dto => dto is LoggedIn;
            _orExpressions = _orExpressions == null ? exp : Or(_orExpressions, exp);
            return this;
        }

        public IUserActionsFilterBuilder IncludeLogouts()
        {
            Expression<Func<UserActionDTO, bool>> exp = dto => dto is LoggedOut;
            _orExpressions = _orExpressions == null ? exp : Or(_orExpressions, exp);
            return this;
        }

        public IUserActionsFilterBuilder IncludeRealtimeWatching(
            VideoServerId serverId, 
            IReadOnlyList<uint> channels)
        {
            // Channel numbers become strings because JsonExistAny tests the Video JSON for any of
            // the given strings. For example, channels 1 and 5 become "1" and "5".
            var search = channels.Select(i => i.ToString()).ToArray();
            Expression<Func<UserActionDTO, bool>> exp = dto =>
                    dto.ServerId == serverId.ToString() &&
                    dto is WatchedChannelsInRealtime &&
                    EF.Functions.JsonExistAny(((WatchedChannelsInRealtime)dto).Details.Video, search);
            _orExpressions = _orExpressions == null ? exp : Or(_orExpressions, exp);
            return this;
        }

        public IUserActionsFilterBuilder IncludeArchiveWatching(
            VideoServerId serverId, 
            IReadOnlyList<uint> channels, 
            TimeRange range)
        {
            // The range ticks are rebuilt as UTC DateTime values for comparison with the stored
            // Start and End.
            var start = new DateTime(range.Start.Ticks, DateTimeKind.Utc);
            var end = new DateTime(range.End.Ticks, DateTimeKind.Utc);
            
            var search = channels.Select(i => i.ToString()).ToArray();
            // A record matches when its span overlaps the range. For a 10:00–11:00 range, a
            // 9:30–10:15 record fails the first test but passes the second, because 10:15 >= 10:00
            // and 9:30 <= 11:00.
            Expression<Func<UserActionDTO, bool>> exp = dto =>
                    dto.ServerId == serverId.ToString() &&
                    dto is WatchedChannelsInArchive &&
                    EF.Functions.JsonExistAny(((WatchedChannelsInArchive)dto).Details.Video, search) &&
                    (
                        (
                            ((WatchedChannelsInArchive)dto).Details.Start >= start &&
                            ((WatchedChannelsInArchive)dto).Details.Start <= end
                        ) ||
                        (
                            ((WatchedChannelsInArchive)dto).Details.End >= start &&
                            ((WatchedChannelsInArchive)dto).Details.Start <= end
                        )
                    );
            _orExpressions = _orExpressions == null ? exp : Or(_orExpressions, exp);
            return this;
        }
    }
}
