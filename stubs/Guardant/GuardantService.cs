// Stand-in for the Guardant dongle library (namespace Guardant: licence checks and crypto on the key), which can't be had here.
// The licence always refuses: no key is found, licence counts are 0, licence flags false, demo mode; the licence event never fires.
// Encryption, decryption, password hashing and random bytes do real work with System.Security.Cryptography
// (AES-256-CBC with the caller's IV under a fixed demo key; PBKDF2-SHA256 password hashes), all in the demo method.
// Compiled into the program (TelreRex.Enterprise.App.csproj), because its methods take the program's reporter interfaces.
using System.Security.Cryptography;
using System.Text;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;

namespace Guardant;

public sealed record Licenses;

public sealed class GuardantService : IGuardantService
{
    private const string NoKeyError = "Guardant key is not found";
    private const int SaltSize = 16, HashSize = 32, Iterations = 100_000;
    private static readonly byte[] DemoKey = SHA256.HashData(Encoding.UTF8.GetBytes("TelreRex Enterprise demo key"));

    public static GuardantService Instance { get; } = new();

    private GuardantService() { }

    public uint AuthLicensesCachedValue => 0;
    public uint ChannelReservingLicensesCachedValue => 0;
    public bool UserActionsLoggingCachedValue => false;
    public bool EventConfirmationCachedValue => false;
    public bool IsDemo => true;
    public IReadOnlyList<string> Errors { get; } = [NoKeyError];

    public event Action<Licenses>? LicenseMaxNumChangedEvent;

    public void UpdateLicenseMaxNum(IGuardantErrorReporter reporter) => reporter.GuardantError(NoKeyError);

    public byte[]? GetRandomBytes(int count, IGuardantErrorReporter reporter) => RandomNumberGenerator.GetBytes(count);

    public IV GetRandomIV(IRepositoryReporter reporter) => new(RandomNumberGenerator.GetBytes(16));

    public bool TryEncode(byte[] value, IV iv, IRepositoryReporter reporter, out EncryptedValue<byte[]> result, EncryptMethod? method = null)
    {
        result = new(Array.Empty<byte>(), EncryptMethod.Demo);
        if (!CheckMethod(method ?? EncryptMethod.Demo, reporter))
            return false;
        using var aes = CreateAes();
        result = new(aes.EncryptCbc(value, iv.Value), EncryptMethod.Demo);
        return true;
    }

    public bool TryEncodeString(string value, IV iv, IRepositoryReporter reporter, out EncryptedValue<string> result, EncryptMethod? method = null)
    {
        var done = TryEncode(Encoding.UTF8.GetBytes(value), iv, reporter, out var bytes, method);
        result = new(Convert.ToBase64String(bytes.Value), bytes.Method);
        return done;
    }

    public bool TryDecode(EncryptedValue<byte[]> value, IV iv, IRepositoryReporter reporter, out byte[] result)
    {
        result = Array.Empty<byte>();
        if (!CheckMethod(value.Method, reporter))
            return false;
        try
        {
            using var aes = CreateAes();
            result = aes.DecryptCbc(value.Value, iv.Value);
            return true;
        }
        catch (CryptographicException ex)
        {
            reporter.UnknownError(ex);
            return false;
        }
    }

    public bool TryDecodeString(EncryptedValue<string> value, IV iv, IRepositoryReporter reporter, out string result)
    {
        result = string.Empty;
        if (!TryDecode(new(Convert.FromBase64String(value.Value), value.Method), iv, reporter, out var bytes))
            return false;
        result = Encoding.UTF8.GetString(bytes);
        return true;
    }

    public bool TryCalcPasswordHash(string password, IRepositoryReporter reporter, out Hash hash)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        hash = new([.. salt, .. Pbkdf2(password, salt)], EncryptMethod.Demo);
        return true;
    }

    public bool TryVerifyPassword(string password, Hash hash, IRepositoryReporter reporter, out bool isValid)
    {
        isValid = false;
        if (!CheckMethod(hash.EncryptMethod, reporter) || hash.Value.Length != SaltSize + HashSize)
            return false;
        isValid = CryptographicOperations.FixedTimeEquals(hash.Value.AsSpan(SaltSize), Pbkdf2(password, hash.Value[..SaltSize]));
        return true;
    }

    private static byte[] Pbkdf2(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);

    private static Aes CreateAes()
    {
        var aes = Aes.Create();
        aes.Key = DemoKey;
        return aes;
    }

    // Без ключа доступен только демо-режим: данные, зашифрованные ключом, не расшифровать
    private static bool CheckMethod(EncryptMethod method, IRepositoryReporter reporter)
    {
        if (method == EncryptMethod.Demo)
            return true;
        if (reporter is IGuardantDecodeErrorReporter decodeReporter)
        {
            if (method == EncryptMethod.Key)
                decodeReporter.KeyModeDataDetected();
            else
                decodeReporter.UnknownEncodeMethod((int)method);
        }
        else if (reporter is IGuardantErrorReporter guardantReporter)
            guardantReporter.GuardantError(NoKeyError);
        else
            reporter.DatabaseIntegrityViolated(NoKeyError);
        return false;
    }
}
