/*
 * Gives file access confined to one local folder, and reports failures through the passed reporter
 * instead of throwing. Reading, writing and removing first resolve the name with
 * TryGetFullFilePath, which rejects any name that resolves outside the folder. On a rejected name
 * or a caught exception they report and return an empty result or nothing. Enumeration lists the
 * folder directly with the caller's search pattern.
 */
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.UsersConfig;
using System.Collections.Generic;
using System.Linq;

namespace TelreRex.Enterprise.Services.Storages
{
    public class LocalFolderFilesStorage : IFilesStorage
    {
        /// <summary>
        /// Root folder for every operation; null or empty means the process's current directory, as
        /// resolved in TryGetFullFilePath.
        /// </summary>
        private string folderPath;

        public LocalFolderFilesStorage(string folderPath)
        {
            this.folderPath = folderPath;
        }

        public Task<IReadOnlyList<string>> EnumerateFilesAsync(string pattern,
            IFileOperationReporter reporter,
            CancellationToken cancellationToken)
        {
            IReadOnlyList<string> result;

            try
            {
                // Directory.EnumerateFiles is lazy, so ToList forces the whole listing here, where
                // errors raised while listing are still caught by this try block.
                result = Directory.EnumerateFiles(folderPath, pattern).ToList();
            }
            catch (OperationCanceledException)
            {
                reporter.OperationCanceled();
                result = Array.Empty<string>();
            }
            catch (IOException ioe)
            {
                reporter.UnknownIOError(ioe);
                result = Array.Empty<string>();
            }

            // All work is synchronous, so the returned task is already completed.
            return Task.FromResult(result);
        }

        public async Task<byte[]> ReadAllBytesAsync(string fileName,
            IFileOperationReporter reporter,
            CancellationToken cancellationToken)
        {
            byte[] result;

            try
            {
                var fullFilePath = TryGetFullFilePath(fileName);

                if (fullFilePath == null)
                {
                    reporter.FileNotFound(fileName);
                    return Array.Empty<byte>();
                }

                result = await File.ReadAllBytesAsync(fullFilePath, cancellationToken);
            }
            catch (FileNotFoundException)
            {
                // FileNotFoundException derives from IOException, so this clause must stay before
                // the IOException one or a missing file would be reported as an unknown I/O error.
                reporter.FileNotFound(fileName);
                result = Array.Empty<byte>();
            }
            catch (OperationCanceledException)
            {
                reporter.OperationCanceled();
                result = Array.Empty<byte>();
            }
            catch (IOException ioe)
            {
                reporter.UnknownIOError(ioe);
                result = Array.Empty<byte>();
            }

            // An empty array means either an empty file or a reported failure, and only the
            // reporter tells them apart. Exceptions outside the caught types, such as
            // UnauthorizedAccessException, propagate to the caller.
            return result;
        }

        public async Task WriteAllBytesAsync(string fileName,
            byte[] data,
            IFileOperationReporter reporter,
            CancellationToken cancellationToken)
        {
            try
            {
                var fullFilePath = TryGetFullFilePath(fileName);

                if (fullFilePath == null)
                {
                    reporter.FileNotFound(fileName);
                    return;
                }

                await File.WriteAllBytesAsync(fullFilePath, data, cancellationToken);
            }
            catch (FileNotFoundException)
            {
                reporter.FileNotFound(fileName);
                return;
            }
            catch (OperationCanceledException)
            {
                reporter.OperationCanceled();
                return;
            }
            catch (IOException ioe)
            {
                reporter.UnknownIOError(ioe);
                return;
            }
        }

        public Task RemoveAsync(string fileName,
            IFileOperationReporter reporter,
            CancellationToken cancellationToken)
        {
            try
            {
				var fullFilePath = TryGetFullFilePath(fileName);

				// A name rejected by TryGetFullFilePath and a file that does not exist are both
				// reported as not found.
				if (fullFilePath != null && File.Exists(fullFilePath))
				{
					File.Delete(fullFilePath);
				}
				else
				{
                    reporter.FileNotFound(fileName);
				}
            }
            catch (OperationCanceledException)
            {
                reporter.OperationCanceled();
                return Task.CompletedTask;
            }
            catch (IOException ioe)
            {
                reporter.UnknownIOError(ioe);
                return Task.CompletedTask;
            }

            return Task.CompletedTask;
        }

        private string? TryGetFullFilePath(string fileName)
        {
            // Both paths are made absolute, so the check below compares resolved locations: with
            // folder "data", the name "sub/../a.profile" resolves to data/a.profile and is
            // accepted.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            var fullFilePath = Path.GetFullPath(Path.Combine(basePath, fileName));
            var relativePath = Path.GetRelativePath(basePath, fullFilePath);

            // A relative path of "..", or one that starts with ".." plus a separator, points at or
            // above the folder's parent, and a rooted one means the target is on another root. For
            // example "../x.profile" stays "../x.profile" and is rejected, while "..x.profile" is
            // a plain file name and passes. An empty name yields "." and resolves to the folder
            // itself.
            if (relativePath == ".."
                || relativePath.StartsWith(".." + Path.DirectorySeparatorChar)
                || relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar)
                || Path.IsPathRooted(relativePath))
            {
                return null;
            }

            return fullFilePath;
        }
    }
}
