/*
 * Stores an optional unattended-access password as a PBKDF2-SHA256 key, protected with Windows
 * DPAPI for the current user, in a JSON file under local app data. The password itself is never
 * saved. Knowledge of it is shown by HMAC-SHA256 of a nonce, keyed with the derived key.
 * ComputeProof produces that value and VerifyProof checks it against the stored key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxreVio;

internal sealed class UnattendedAccess
{
    private const int Iterations = 210_000;
    internal static readonly string Store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxreVio", "unattended.json");
    internal bool Enabled { get; private set; }
    internal string Salt { get; private set; } = "";
    private string encryptedKey = "";

    internal static UnattendedAccess Load()
    {
        try
        {
            if (File.Exists(Store))
            {
                Record? record = JsonSerializer.Deserialize<Record>(File.ReadAllText(Store));
                // A record is accepted only if its salt string is 32 characters long and its key
                // decrypts under this Windows user to 32 bytes. Otherwise, or on any read, parse
                // or DPAPI error, a disabled instance with an empty salt and key is returned.
                if (record is not null && record.Salt.Length == 32 && !string.IsNullOrEmpty(record.EncryptedKey))
                {
                    byte[] key = ProtectedData.Unprotect(Convert.FromBase64String(record.EncryptedKey), null, DataProtectionScope.CurrentUser);
                    if (key.Length == 32)
                        return new() { Enabled = record.Enabled, Salt = record.Salt, encryptedKey = record.EncryptedKey };
                }
            }
        }
        catch { }
        return new UnattendedAccess();
    }

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);

    internal static string ComputeProof(string password, string salt, string nonce)
    {
        byte[] key = Derive(password, Convert.FromHexString(salt));
        // Returns lowercase hex of the 32-byte HMAC; salt and nonce must be hex, or FromHexString
        // throws.
        try { return Convert.ToHexString(HMACSHA256.HashData(key, Convert.FromHexString(nonce))).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    internal bool VerifyProof(string nonce, string proof)
    {
        try
        {
            byte[] key = ProtectedData.Unprotect(Convert.FromBase64String(encryptedKey), null, DataProtectionScope.CurrentUser);
            // FixedTimeEquals compares without an early exit and returns false on a length
            // mismatch; any exception, such as malformed hex or a DPAPI failure, also yields
            // false.
            try { return CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, Convert.FromHexString(nonce)), Convert.FromHexString(proof)); }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        catch { return false; }
    }

    internal void Configure(string password)
    {
        // The length check counts UTF-16 characters, and each call draws a fresh 16-byte salt, so
        // proofs made with the old salt stop matching.
        if (password.Length < 12)
            throw new ArgumentException("رمز باید حداقل ۱۲ نویسه داشته باشد.");
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] key = Derive(password, salt);
        try
        {
            encryptedKey = Convert.ToBase64String(ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
            Salt = Convert.ToHexString(salt).ToLowerInvariant();
            Enabled = true;
            Save();
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    internal void Disable()
    {
        // Only the flag is cleared; the salt and protected key stay in the file.
        Enabled = false;
        Save();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Store)!);
        // A .tmp sibling is written first and moved over the store, so an interrupted write does
        // not leave a truncated store.
        string staging = Store + ".tmp";
        string json = JsonSerializer.Serialize(new Record { Enabled = Enabled, Salt = Salt, EncryptedKey = encryptedKey });
        File.WriteAllText(staging, json);
        File.Move(staging, Store, true);
    }

    internal static string RandomNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    private sealed class Record
    {
        public bool Enabled { get; set; }
        public string Salt { get; set; } = "";
        public string EncryptedKey { get; set; } = "";
    }
}
