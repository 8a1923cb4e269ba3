using System;
using TelreRex.Enterprise.Domain.EventsHandling;
using NodaTime;

namespace TelreRex.Enterprise.Storage.Entities.EventsHandling;

public abstract class HistoryActionBaseDTO
{
    public Guid Id { get; init; }
    
    public Guid? HistoryEntryId { get; init; }
    public HandlingEventHistoryDTO HistoryEntry { get; init; }
    public LocalDateTime TimeStamp { get; init; }
    public Guid OperatorId { get; init; }
    
    public string? Comment { get; init; }
    
    public abstract HistoryActionBase ToDomainObject();
}
