/*
 * Checks an incoming file offer before it is accepted, and ties a reply to its offer by object
 * identity and exact ID.
 */
namespace IxreVio;

using System.IO;
using System.Linq;

internal static class FileTransferSecurity
{
    /// <summary>
    /// Passes only a bare file name of 1 to 120 characters with no control or invalid characters,
    /// an ID of 32 hex digits without hyphens, a hash of exactly 64 hex digits and a size from 1 to
    /// maxSize.
    /// </summary>
    internal static bool ValidOffer(string name, string id, string hash, long size, long maxSize)
    {
        if (size is < 1 || size > maxSize || name.Length is < 1 or > 120 ||
            name != Path.GetFileName(name) || name.Any(char.IsControl) ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !Guid.TryParseExact(id, "N", out _)) return false;

        return hash.Length is 64 &&
            hash.All(Uri.IsHexDigit);
    }

    internal static bool Matches(object owner, object source, string expectedId, string id) =>
        owner != null && ReferenceEquals(owner, source) && !string.IsNullOrWhiteSpace(expectedId) &&
            string.Equals(expectedId, id, StringComparison.Ordinal);
}
