/*
 * Base rights on one video server object, and the struct that implements and merges them.
 */
namespace TelreRex.Enterprise.Domain.Shared.Security;

/// <summary>
/// Права на объект видеосервера (сервер, журнал, канал, звук)
/// </summary>
public interface IPermissions
{
    bool CanConnect { get; }
    bool CanSetup { get; }
    bool CanPlayArchive { get; }
    bool CanControl { get; }
}

public readonly record struct Permissions : IPermissions
{
    public bool CanConnect { get; init; }
    public bool CanSetup { get; init; }
    public bool CanPlayArchive { get; init; }
    public bool CanControl { get; init; }

    /// <summary>
    /// Returns a new value in which each flag is true when either side sets it.
    /// </summary>
    public Permissions Compose(IPermissions other) => new()
    {
        CanConnect = CanConnect || other.CanConnect,
        CanSetup = CanSetup || other.CanSetup,
        CanPlayArchive = CanPlayArchive || other.CanPlayArchive,
        CanControl = CanControl || other.CanControl
    };

    /// <summary>
    /// Converts any IPermissions by composing it onto an all-false default, which leaves its flags
    /// unchanged.
    /// </summary>
    public static Permissions CreateFrom(IPermissions permissions) => new Permissions().Compose(permissions);
}
