using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// Files storage (file names are relative to the storage)
/// </summary>
public interface IFilesStorage
{
    Task<IReadOnlyList<string>> EnumerateFilesAsync(string pattern,
        IFileOperationReporter reporter, CancellationToken cancellationToken);

    /// <returns>The content, or an empty array on an error (reported)</returns>
    Task<byte[]> ReadAllBytesAsync(string fileName,
        IFileOperationReporter reporter, CancellationToken cancellationToken);

    Task WriteAllBytesAsync(string fileName, byte[] data,
        IFileOperationReporter reporter, CancellationToken cancellationToken);

    Task RemoveAsync(string fileName,
        IFileOperationReporter reporter, CancellationToken cancellationToken);
}
