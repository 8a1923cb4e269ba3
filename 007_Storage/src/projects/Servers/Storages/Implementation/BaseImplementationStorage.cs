/*
 * Builds, inside the storage class, a filter over stored user actions that Entity Framework can
 * translate to a database query. Each Include call makes one predicate for a single kind of action
 * on one server and ORs it into the accumulated _orExpressions, so a row matches if any included
 * predicate holds. The first call stores its predicate alone. Later calls merge predicates through
 * Or, which uses RebindParameterVisitor so the merged lambda has a single parameter.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using NodaTime;
using NodaTime.Extensions;
using System.Linq.Expressions;

namespace TelreRex.Enterprise.Storage;
public abstract partial class BaseImplementationStorage : IStorage,
    IVideoServersConfigurationRepository,
    IAnalyticsServersConfigurationRepository,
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
    private sealed partial class UserActionsFilterBuilder : IUserActionsFilterBuilder
    {
        public IUserActionsFilterBuilder IncludeLogsRequests(VideoServerId serverId, TimeRange range)
        {
            // The range ticks are reused as DateTime ticks and marked Utc so both bounds compare
            // as UTC values.
            var start = new DateTime(range.Start.Ticks, DateTimeKind.Utc);
            var end = new DateTime(range.End.Ticks, DateTimeKind.Utc);

            // Matches log requests whose period overlaps the range, with inclusive bounds: its
            // start falls inside, its end falls inside, or it spans the whole range. For a range
            // 10..20, the period 5..25 matches only by the third test, and 5..8 matches none.
            Expression<Func<UserActionDTO, bool>> expression = dto =>
                dto.ServerId == serverId.ToString()
                && dto is GotServersLog
                && (
                   (((GotServersLog)dto).Details.Start >= start && ((GotServersLog)dto).Details.Start <= end)
                   || (((GotServersLog)dto).Details.End >= start && ((GotServersLog)dto).Details.End <= end)
                   || (((GotServersLog)dto).Details.Start <= start && ((GotServersLog)dto).Details.End >= end)
                );

            // Methods return this so calls can be chained, each adding one more OR branch.
            _orExpressions = _orExpressions == null ? expression : Or(_orExpressions, expression);
            return this;
        }

        public IUserActionsFilterBuilder IncludeSnapshoots(VideoServerId serverId, IReadOnlyList<uint> channels, TimeRange range)
        {
            // Channel numbers become strings because JsonExistAny tests the JSON value for any of
            // the given string elements.
            var channelsIndexes = channels.Select(i => i.ToString()).ToArray();

            var start = new DateTime(range.Start.Ticks, DateTimeKind.Utc);
            var end = new DateTime(range.End.Ticks, DateTimeKind.Utc);

            // Snapshots match on server, any listed channel, and a time within the range, both
            // ends inclusive.
            Expression<Func<UserActionDTO, bool>> expression = dto =>
                dto.ServerId == serverId.ToString()
                && dto is TookSnapshoot
                && EF.Functions.JsonExistAny(((TookSnapshoot)dto).Details.ChannelId, channelsIndexes)
                && ((TookSnapshoot)dto).Details.SnapshootTime >= start
                && ((TookSnapshoot)dto).Details.SnapshootTime <= end;

            _orExpressions = _orExpressions == null ? expression : Or(_orExpressions, expression);
            return this;
        }
        /// <summary>
        /// Both lambdas bring their own parameter; expr2's body is rewritten to use expr1's
        /// parameter, since a lambda whose body refers to a parameter it does not declare cannot be
        /// compiled or translated.
        /// </summary>
        private static Expression<Func<T, bool>> Or<T>(Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            var parameter = expr1.Parameters[0];

            var visitor = new RebindParameterVisitor(expr2.Parameters[0], parameter);
            var combined = visitor.Visit(expr2.Body);

            return Expression.Lambda<Func<T, bool>>(Expression.OrElse(expr1.Body, combined), expr1.Parameters);
        }

        private class RebindParameterVisitor : ExpressionVisitor
        {
            private readonly ParameterExpression _oldParameter;
            private readonly ParameterExpression _newParameter;

            public RebindParameterVisitor(ParameterExpression oldParameter, ParameterExpression newParameter)
            {
                _oldParameter = oldParameter;
                _newParameter = newParameter;
            }

            /// <summary>
            /// The check is by reference, so only the exact old parameter instance is swapped.
            /// </summary>
            protected override Expression VisitParameter(ParameterExpression node)
                => node == _oldParameter ? _newParameter : base.VisitParameter(node);
        }
    }
}
