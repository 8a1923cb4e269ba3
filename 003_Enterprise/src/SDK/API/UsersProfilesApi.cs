namespace TelreRex.Enterprise.SDK.API.UsersProfilesApi;

/// <summary>
/// An application profile, Base64-encoded.
/// </summary>
public sealed record AddProfileRequest(string Base64Data);
