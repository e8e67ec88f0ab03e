/*
 * Keeps this device's identity in a JSON file under the user's local application data. The file
 * holds a GUID, a ten-digit public ID, a label, a registration flag and a 32-byte secret that is
 * serialized only in DPAPI-protected form for the current user. Load reads and checks an existing
 * file, or creates, saves and returns a new identity.
 */
namespace IxreVio;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class DeviceIdentity
{
    public static readonly string Store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxreVio", "identity.json");
    public string Device { get; set; } = "";
    public string SecretEncrypted { get; set; } = "";
    public string PublicId { get; set; } = "";
    public string Label { get; set; } = Environment.MachineName;
    public bool Registered { get; set; }

    /// <summary>
    /// A first digit from 1 to 9 is followed by nine zero-padded digits, so 7 and 42 give
    /// "7000000042": ten digits with no leading zero.
    /// </summary>
    public static string GeneratePublicId() => RandomNumberGenerator.GetInt32(1, 10) + RandomNumberGenerator.GetInt32(0, 1_000_000_000).ToString("D9");
    [JsonIgnore]
    public string Secret
    {
        // Each read decrypts again and throws if the data is not Base64 or was protected for
        // another user.
        get => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(SecretEncrypted), null, DataProtectionScope.CurrentUser));
        set => SecretEncrypted = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    public static DeviceIdentity Load()
    {
        if (File.Exists(Store))
        {
            // A file that exists but cannot be read raises an error instead of being replaced, so
            // an existing ID is not silently regenerated.
            try { return ParseStored(File.ReadAllText(Store)); }
            catch (Exception ex) { throw new InvalidDataException("Existing IxreVio identity could not be read; refusing to replace it", ex); }
        }
        var identity = new DeviceIdentity
        {
            Device = Guid.NewGuid().ToString().ToLowerInvariant(),
            PublicId = GeneratePublicId(),
            Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()
        };
        identity.Save();
        return identity;
    }

    internal static DeviceIdentity ParseStored(string json)
    {
        var identity = JsonSerializer.Deserialize<DeviceIdentity>(json);
        if (identity == null || !Guid.TryParse(identity.Device, out _) ||
            identity.PublicId.Length is not 10 || identity.PublicId[0] == '0' || !identity.PublicId.All(char.IsAsciiDigit)) throw new InvalidDataException("Existing device identity has invalid identifiers");

        string secret = identity.Secret;
        if (secret.Length is not 64 || !secret.All(Uri.IsHexDigit))
            throw new InvalidDataException("Existing device secret is invalid");
        return identity;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Store)!);
        // The JSON is written to a temp file that is then moved over the store, so a failed write
        // leaves the old file in place.
        string temp = Store + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, Store, true);
    }
}
