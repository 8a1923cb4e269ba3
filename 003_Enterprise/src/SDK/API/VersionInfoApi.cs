namespace TelreRex.Enterprise.SDK.API.VersionInfoApi;

/// <summary>
/// The version the program was built from.
/// </summary>
public sealed record VersionInfo(string ProductVersion, string BuildTime, string Branch, string Hash);
