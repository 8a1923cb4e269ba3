/*
 * Reads an embedded manifest resource of an assembly as text, addressed by a path-like name. The
 * name is first mapped to manifest form, then the whole stream is read; a missing resource or a
 * read error leaves Content empty.
 */
using System;
using System.IO;
using System.Reflection;

namespace TelreRex.Enterprise.Services.System;

public class EmbeddedResource
{
    public string Content { get; }
    
    public EmbeddedResource(Assembly assembly, string resourceName)
    {
        if (assembly == null)
            throw new ArgumentNullException(nameof(assembly));
        
        if (resourceName == null)
            throw new ArgumentNullException(nameof(resourceName));

        Content = GetEmbeddedResource(resourceName, assembly);
    }

    static string GetEmbeddedResource(string resourceName, Assembly assembly)
    {
        resourceName = FormatResourceName(assembly, resourceName);

        try
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);

            // A null stream means no resource matches the mapped name.
            if (stream == null)
                return string.Empty;

            using var reader = new StreamReader(stream);

            return reader.ReadToEnd();
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Prefixes the assembly's simple name and turns separators into dots, so
    /// "Properties/GitInfo.txt" in assembly "App" becomes "App.Properties.GitInfo.txt".
    /// </summary>
    static string FormatResourceName(Assembly assembly, string resourceName)
    {
        var part = resourceName
            .Replace(" ", "_")
            .Replace("\\", ".")
            .Replace("/", ".");

        return $"{assembly.GetName().Name!}.{part}";
    }
}
