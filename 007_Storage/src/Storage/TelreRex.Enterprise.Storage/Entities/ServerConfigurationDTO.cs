/*
 * Video server configuration: adds an optional public key, a backup flag and the channels it
 * offers for reservation to the base connection fields.
 */
using System.Collections.Generic;
using TelreRex.Enterprise.Domain.Infrastructure;

namespace TelreRex.Enterprise.Storage.Entities;

public class ServerConfigurationDTO : ServerConfigurationBaseDTO
{
    public byte[]? PublicKey { get; set; }
    /// <summary>
    /// Not a constructor parameter, so it stays false until it is set.
    /// </summary>
    public bool IsBackup { get; set; }

    public List<ReservingChannelDTO> ReservingChannels { get; set; } = [];

    public ServerConfigurationDTO(
        string internalId,
        byte[]? publicKey,
        string password,
        EncryptMethod encryptMethod,
        byte[] salt,
        string lastKnowTitle) : base(internalId, password, encryptMethod, salt, lastKnowTitle)
    {
        PublicKey = publicKey;
    }
}
