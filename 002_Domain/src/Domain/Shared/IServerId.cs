namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Идентификатор сервера (видео или аналитики)
/// </summary>
public interface IServerId
{
}
