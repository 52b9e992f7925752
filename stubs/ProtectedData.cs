// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which only works on
// Windows. Off Windows the host's build compiles this file instead of the package (see
// src/TorreNex.Host.csproj). It does the same job for the host's callers: AES-GCM under a random
// key of this user's, kept in a file only this user can read, with the caller's entropy bound in
// as associated data. Wrong entropy, another user's key or a changed byte fail to decrypt with a
// CryptographicException, which the callers treat as signed out.

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly Lock Gate = new();

    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".protected-data", "user.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[userData.Length];
        using (var aes = new AesGcm(UserKey(), TagSize))
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is too short to have been protected.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(UserKey(), TagSize))
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>This user's 256-bit key, made on first use with owner-only permissions.</summary>
    private static byte[] UserKey()
    {
        lock (Gate)
        {
            var path = KeyPath;
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                try
                {
                    using var file = new FileStream(path, new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.Write,
                        UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                    });
                    file.Write(RandomNumberGenerator.GetBytes(32));
                }
                catch (IOException) when (File.Exists(path)) { }  // another process made it first
            }
            var key = File.ReadAllBytes(path);
            return key.Length == 32 ? key : throw new CryptographicException("This user's protection key is damaged.");
        }
    }
}
