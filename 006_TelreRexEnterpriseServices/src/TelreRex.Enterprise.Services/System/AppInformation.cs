/*
 * Builds a fixed snapshot of an assembly's product version plus build time, branch and hash.
 * Create reads the version from the assembly file's version info, loads the embedded
 * "Properties/GitInfo.txt" text through EmbeddedResource, and splits its first three lines.
 * Failures at any step produce empty strings rather than exceptions.
 */
using TelreRex.Enterprise.Domain.System;

using System;

namespace TelreRex.Enterprise.Services.System;

public sealed class AppInformation : IAppInformation
{
    public string ProductVersion { get; }

    public string BuildTime { get; }

    public string Branch { get; }

    public string Hash { get; }


    private AppInformation(string productVersion, string buildTime, string branch, string hash)
    {
        ProductVersion = productVersion;
        BuildTime = buildTime;
        Branch = branch;
        Hash = hash;
    }

    public static AppInformation Create(global::System.Reflection.Assembly assembly)
    {
        var productVersion = GetProductVersion();

        var resource = new EmbeddedResource(assembly, "Properties/GitInfo.txt");

        // A missing resource gives empty content, so all three values come back empty.
        var (buildTime, branch, hash) = ReadGitInfo(resource.Content);

        return new AppInformation(productVersion, buildTime, branch, hash);

        string GetProductVersion()
        {
            try
            {
                // Any exception here, such as the file lookup failing, yields an empty version
                // instead.
                return global::System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Expects build time, branch and hash on successive lines. A line that is absent becomes
    /// empty, so two-line content leaves the hash empty.
    /// </summary>
    static (string buildTime, string branch, string hash) ReadGitInfo(string content)
    {
        try
        {
            using var stringReader = new global::System.IO.StringReader(content);

            var buildTime = stringReader.ReadLine()?.Trim() ?? string.Empty;
            var branch = stringReader.ReadLine()?.Trim() ?? string.Empty;
            var hash = stringReader.ReadLine()?.Trim() ?? string.Empty;

            return (buildTime, branch, hash);
        }
        catch
        {
            return (string.Empty, string.Empty, string.Empty);
        }
    }
}
