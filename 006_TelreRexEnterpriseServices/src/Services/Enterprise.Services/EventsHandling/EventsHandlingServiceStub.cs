using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.EventsHandling
{
  /// <summary>
  /// Стаб сервиса обработки событий
  /// </summary>
  public class EventsHandlingServiceStub : IEventsHandlingService
  {
    /// <summary>
    /// Загружает журнал обработки событий
    /// </summary>
    /// <param name="userId">Идентификатор пользователя в системе событий</param>
    /// <param name="historyDepth">Глубина истории</param>
    /// <returns>История</returns>
    public IReadOnlyList<EventFullDescription> GetHistoryFor(UserId userId, int historyDepth)
    {
      // Array.Empty returns one shared empty instance regardless of historyDepth, so repeated
      // calls allocate nothing.
      return Array.Empty<EventFullDescription>();
    }

    /// <summary>
    /// Наблюдает ленту новых событий
    /// </summary>
    /// <param name="userId">Идентификатор пользователя в системе событий</param>
    /// <param name="cancellationToken">Токен отмены операции</param>
    /// <returns>Поток событий</returns>
    public IAsyncEnumerable<NewEventDescription> StreamNewEventsFor(UserId userId, CancellationToken cancellationToken)
    {
      // The sequence completes immediately, so an await foreach over it ends at once instead of
      // waiting for the cancellation token.
      return AsyncEnumerable.Empty<NewEventDescription>();
    }

    /// <summary>
    /// Наблюдает поток обработанных событий
    /// </summary>
    /// <param name="userId">Идентификатор пользователя в системе событий</param>
    /// <param name="cancellationToken">Токен отмены операции</param>
    /// <returns>Поток событий</returns>
    public IAsyncEnumerable<HandlingEventNotification> StreamNotificationsFor(UserId userId, CancellationToken cancellationToken)
    {
      // Like the new-events feed, this ends at once. Subscribers receive no notifications and
      // never block.
      return AsyncEnumerable.Empty<HandlingEventNotification>();
    }

    /// <summary>
    /// Загружает список необработанных событий
    /// </summary>
    /// <param name="userId">Идентификатор пользователя в системе событий</param>
    /// <param name="startTime">Время начала окна</param>
    /// <param name="count">Количество событий в окне</param>
    /// <param name="cancellationToken">Токен отмены операции</param>
    /// <returns>Загруженные события</returns>
    public Task<IReadOnlyList<EventFullDescription>> GetUnhandledEventsAsync(UserId userId, DateTime startTime, int count, CancellationToken cancellationToken)
    {
      // This returns an already completed task, so awaiting it never yields. The window arguments
      // have no effect on the empty result.
      return Task.FromResult<IReadOnlyList<EventFullDescription>>(Array.Empty<EventFullDescription>());
    }

    /// <summary>
    /// Пытается выполнить поиск в кэше последних событий с указанным идентификатором
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <param name="event">Найденное событие</param>
    /// <returns>true, если событие найдено</returns>
    public bool TryGetCachedHistory(HandlingEventId eventId, [NotNullWhen(true)] out EventFullDescription? @event)
    {
      // An out parameter must be assigned on every path. Null paired with false keeps the
      // NotNullWhen(true) contract, so callers that check the result never dereference it.
      @event = null;
      return false;
    }

    /// <summary>
    /// Помечает просмотренное событие как ложное
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <param name="user">User identity</param>
    /// <param name="comment">Изначальный комментарий пользователя</param>
    /// <param name="notify">Делегат оповещения</param>
    /// <param name="reporter">Репортер</param>
    /// <returns>true при успешном выполнении операции</returns>
    public bool MarkEventAsFalse(HandlingEventId eventId, UserIdentity user, string comment, NotifyEventIsFalseAction notify, IEventsHandlingReporter reporter)
    {
      // This always reports failure, and neither the notify delegate nor the reporter is ever
      // called.
      return false;
    }

    /// <summary>
    /// This always returns false without invoking notify or reporter, so callers see the operation
    /// as failed.
    /// </summary>
    public bool MarkEventAsDouble(HandlingEventId eventId, UserIdentity user, string comment, NotifyEventIsDoubleAction notify, IEventsHandlingReporter reporter)
    {
      return false;
    }

    /// <summary>
    /// Помечает просмотренным указанное событие
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <param name="user">User identity</param>
    /// <param name="notify">Делегат оповещения</param>
    /// <param name="reporter">Репортер</param>
    /// <returns>true при успешном выполнении операции</returns>
    public bool CaptureEvent(HandlingEventId eventId, UserIdentity user, NotifyEventCapturedAction notify, IEventsHandlingReporter reporter)
    {
      // Capture always fails here, so no event is ever held by a user.
      return false;
    }

    /// <summary>
    /// Освобождает указанное событие
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <param name="user">User identity</param>
    /// <param name="comment">Изначальный комментарий пользователя</param>
    /// <param name="notify">Делегат оповещения</param>
    /// <param name="reporter">Репортер</param>
    /// <returns>true при успешном выполнении операции</returns>
    public bool ReleaseEvent(HandlingEventId eventId, UserIdentity user, string comment, NotifyEventReleasedAction notify, IEventsHandlingReporter reporter)
    {
      // This returns false, consistent with capture never succeeding.
      return false;
    }

    /// <summary>
    /// Добавляет комментарий к обработке указанного события
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <param name="user">User identity</param>
    /// <param name="comment">Комментарий пользователя</param>
    /// <param name="notify">Делегат оповещения</param>
    /// <param name="reporter">Репортер</param>
    /// <returns>true при успешном выполнении операции</returns>
    public bool AddEventHandlingComment(HandlingEventId eventId, UserIdentity user, string comment, NotifyEventProcessingAction notify, IEventsHandlingReporter reporter)
    {
      // The comment is discarded and false is returned.
      return false;
    }

    /// <summary>
    /// Помечает указанное событие, как обработанное
    /// </summary>
    /// <param name="eventId">Идентификатор события</param>
    /// <param name="user">User identity</param>
    /// <param name="comment">Дополнительный комментарий</param>
    /// <param name="notify">Делегат оповещения</param>
    /// <param name="reporter">Репортер</param>
    /// <returns>true при успешном выполнении операции</returns>
    public bool SetEventHandled(HandlingEventId eventId, UserIdentity user, string comment, NotifyEventHandledAction notify, IEventsHandlingReporter reporter)
    {
      // No event ever reaches the handled state through this implementation.
      return false;
    }
  }
}
