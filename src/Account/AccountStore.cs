using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorreNex.Host.Account;

/// <summary>
/// Persists the <see cref="StoredAccount"/> bundle as a small DPAPI-encrypted file under the user's
/// local app-data. DPAPI (current-user scope) is what keeps tokens safe between runs without asking
/// for a password: only the same Windows user on the same machine can decrypt it.
/// </summary>
public sealed class AccountStore {
    /// <summary>Fixed optional entropy tag: an attacker running code as the same user still needs to
    /// know this string to decrypt, and it makes ciphertext non-transferable across products.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("torreNex2.account.v1");
    /// <summary>Storage path.</summary>
    private string _path;
    /// <summary>Serialises file access.</summary>
    private readonly Lock _gate = new();

    /// <summary>Stores encrypted account state at the specified path.</summary>
    public AccountStore(string path) { _path = path; }

    /// <summary>Conventional per-user location: %LocalAppData%\torreNex2\account.bin.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torreNex2", "account.bin");

    /// <summary>Null when nothing is stored or the file can't be decrypted/parsed (treat as signed out).</summary>
    public StoredAccount? Load() {
        using var _ = _gate.EnterScope();
        if (!File.Exists(_path)) { return null; }
        try {
            // The same entropy bytes and CurrentUser scope must be used here as in Save, or
            // Unprotect fails and the user shows as signed out.
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            // A file that holds JSON null also deserialises to null, which callers treat as signed
            // out.
            return JsonSerializer.Deserialize<StoredAccount>(clear);
        } catch (Exception ex) when (ex is CryptographicException or JsonException) {
            // Corrupt, from another machine/user, or schema drift: fail closed (signed out).
            return null;
        }
    }

    /// <summary>Saves the encrypted account state to disk atomically.</summary>
    public void Save(StoredAccount account) {
        using var _ = _gate.EnterScope();
        // The directory is created on each save, because the app-data folder may not exist on
        // first run.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var cipher = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(account), Entropy, DataProtectionScope.CurrentUser);
        var tmp = _path + ".tmp"; // write-then-move so a crash never leaves a half file
        File.WriteAllBytes(tmp, cipher);
        // The move with overwrite replaces the old file in one step, so readers see either the old
        // bundle or the new one, never a partial write.
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>Removes any stored account state.</summary>
    public void Clear() {
        using var _ = _gate.EnterScope();
        // Clearing when no file exists does nothing, so sign-out can run repeatedly.
        if (File.Exists(_path)) { File.Delete(_path); }
    }
}
