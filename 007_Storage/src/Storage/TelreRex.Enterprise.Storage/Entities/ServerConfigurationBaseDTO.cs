/*
 * Holds the connection fields common to every server: internal id, the stored password, the
 * EncryptMethod and salt used with it, and the last known title. Video and analytics server
 * configurations extend it.
 */
using System;
using TelreRex.Enterprise.Domain.Infrastructure;

namespace TelreRex.Enterprise.Storage.Entities;

public class ServerConfigurationBaseDTO
{
    public Guid Id { get; set; }
    public string InternalId { get; set; }
    public string Password { get; set; }
    public EncryptMethod EncryptMethod { get; set; }
    /// <summary>
    /// The array is kept by reference as passed in, so changing the caller's array afterwards
    /// changes this salt too.
    /// </summary>
    public byte[] Salt { get; set; }
    public string LastKnowTitle { get; set; }
    
    public ServerConfigurationBaseDTO(
        string internalId,
        string password,
        EncryptMethod encryptMethod,
        byte[] salt,
        string lastKnowTitle)
    {
        InternalId = internalId;
        Password = password;
        LastKnowTitle = lastKnowTitle;
        EncryptMethod = encryptMethod;
        Salt = salt;
    }
}
