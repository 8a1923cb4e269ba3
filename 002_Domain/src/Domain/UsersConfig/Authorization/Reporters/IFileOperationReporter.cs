/*
 * Extends the common reporter for files: a callback for a missing file by name and one for an
 * unclassified IOException.
 */
using TelreRex.Enterprise.Domain.Reporters;
using System.IO;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IFileOperationReporter : ICommonReporter
{
    void FileNotFound(string fileName);
    void UnknownIOError(IOException exception);
}
