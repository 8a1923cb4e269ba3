/*
 * Stores an analytics server's connection settings: the shared credential fields go to the base
 * constructor, and this type adds only the Url.
 */
using TelreRex.Enterprise.Domain.Infrastructure;

namespace TelreRex.Enterprise.Storage.Entities;

public class AnalyticsServerConfigurationDTO : ServerConfigurationBaseDTO
{
    public string Url { get; set; }
    
    public AnalyticsServerConfigurationDTO(
        string internalId,
        string url,
        string password,
        EncryptMethod encryptMethod,
        byte[] salt,
        string lastKnowTitle) : base(internalId, password, encryptMethod, salt, lastKnowTitle)
    {
        Url = url;
    }
}
