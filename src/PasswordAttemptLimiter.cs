/*
 * Counts consecutive wrong unattended-access passwords and, on the fifth, blocks for fifteen
 * minutes. The count and the block end are kept in a per-user protected JSON file, which the
 * constructor reads and each counted Record call rewrites under one lock. Any read or write
 * failure leaves the instance unhealthy, and IsBlocked then stays true for the life of the object.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxreVio;

/// <summary>
/// Single-process, DPAPI-backed unattended-password throttling. The protected state is never
/// interpreted as authentication; it only gates comparison until the original quota is restored.
/// </summary>
internal sealed class PasswordAttemptLimiter
{
    /// <summary>
    /// Reaching this count starts the lock and resets the count to zero, so a stored count is
    /// always below it.
    /// </summary>
    private const int MaxFailures = 5;
    private static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(15);
    private readonly string path;
    private readonly object gate = new();
    private int failures;
    /// <summary>
    /// The default value compares as already past, so a fresh instance with no file is not blocked.
    /// </summary>
    private DateTime blockedUntilUtc;
    /// <summary>
    /// Nothing sets this back to true, so once false, IsBlocked reports true and both Record
    /// methods do nothing.
    /// </summary>
    private bool healthy = true;

    internal PasswordAttemptLimiter(string? storagePath = null)
    {
        path = storagePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxreVio", "unattended-attempts.dpapi");
        try
        {
            if (!File.Exists(path)) return;
            var protectedData = File.ReadAllBytes(path);
            var data = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            try
            {
                var state = JsonSerializer.Deserialize<State>(data);
                // The serializer round-trips a Utc DateTime with its Utc kind, so any other kind
                // means the file was not written by Save.
                if (state is null || state.Failures < 0 || state.Failures >= MaxFailures || state.BlockedUntilUtc.Kind != DateTimeKind.Utc) throw new InvalidDataException("Invalid rate-limit state");
                failures = state.Failures;
                blockedUntilUtc = state.BlockedUntilUtc;
            }
            finally { CryptographicOperations.ZeroMemory(data); }
        }
        catch
        {
            // Corrupt or foreign persistence fails closed for this process; it is never trusted
            // to erase the consecutive-failure history.
            healthy = false;
        }
    }

    internal bool IsBlocked { get { lock (gate) return !healthy || DateTime.UtcNow < blockedUntilUtc; } }

    internal void RecordFailure()
    {
        lock (gate)
        {
            // Repeated concurrent probes cannot multiply one rejected proof. Once the explicit
            // lockout expires, a fresh consecutive quota is added.
            if (!healthy || DateTime.UtcNow < blockedUntilUtc) return;
            failures++;
            // Example: the fifth failure moves failures from 4 to 5, sets the block to now plus 15
            // minutes and resets failures to 0. Failures during the block are ignored, and after
            // it expires five new ones are needed.
            if (failures >= MaxFailures)
            {
                blockedUntilUtc = DateTime.UtcNow.Add(LockDuration);
                failures = 0;
            }
            Save();
        }
    }

    internal void RecordSuccess()
    {
        lock (gate)
        {
            // A success during a block changes nothing, so it cannot shorten the lockout.
            if (!healthy || DateTime.UtcNow < blockedUntilUtc) return;
            failures = 0;
            blockedUntilUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            Save();
        }
    }

    private sealed class State { public int Failures { get; set; } public DateTime BlockedUntilUtc { get; set; } }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Before any success, blockedUntilUtc is still the default with Unspecified kind;
            // writing Utc MinValue instead lets the constructor's Kind check accept the file.
            var state = new State { Failures = failures, BlockedUntilUtc = blockedUntilUtc == default ? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc) : blockedUntilUtc };
            var data = JsonSerializer.SerializeToUtf8Bytes(state);
            try
            {
                var protectedData = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                // Writing a side file and then moving it over the target means an interrupted
                // write does not leave a truncated state file in place.
                var temporary = path + ".tmp";
                File.WriteAllBytes(temporary, protectedData);
                File.Move(temporary, path, true);
            }
            finally { CryptographicOperations.ZeroMemory(data); }
        }
        catch
        {
            // A failed write marks the instance unhealthy, so it stays blocked for the rest of the
            // process.
            healthy = false;
        }
    }
}
