/*
 * Declares encryption, decryption and password hashing through the Guardant key, each as a Try
 * method with an out result and a reporter.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// Шифрование секретов и хэширование паролей ключом Guardant
/// </summary>
public interface IGuardantService
{
    IV GetRandomIV(IRepositoryReporter reporter);

    /// <summary>
    /// method is optional, and the result records the EncryptMethod in EncryptedValue, which
    /// TryDecode receives back.
    /// </summary>
    bool TryEncode(byte[] value, IV iv, IRepositoryReporter reporter, out EncryptedValue<byte[]> result, EncryptMethod? method = null);

    bool TryEncodeString(string value, IV iv, IRepositoryReporter reporter, out EncryptedValue<string> result, EncryptMethod? method = null);

    bool TryDecode(EncryptedValue<byte[]> value, IV iv, IRepositoryReporter reporter, out byte[] result);

    bool TryDecodeString(EncryptedValue<string> value, IV iv, IRepositoryReporter reporter, out string result);

    bool TryCalcPasswordHash(string password, IRepositoryReporter reporter, out Hash hash);

    /// <summary>
    /// The return value and isValid are separate, so a check that could not run is kept apart from
    /// a wrong password.
    /// </summary>
    bool TryVerifyPassword(string password, Hash hash, IRepositoryReporter reporter, out bool isValid);
}
