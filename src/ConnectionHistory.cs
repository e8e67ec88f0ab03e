/*
 * Keeps a local list of past connections, each identified by its key and kind together. The list
 * is loaded from a JSON file under local application data and written back after every change.
 * Read and write failures are swallowed, so a missing or unreadable file gives an empty list, and
 * a failed save leaves only the in-memory list changed.
 */
using System.Text.Json;

namespace IxreVio;

/// <summary>
/// Local, user-managed connection cards. No password is stored here.
/// </summary>
internal sealed class ConnectionHistory
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxreVio",
        "connections.json");

    private readonly List<Entry> rows = [];

    internal sealed class Entry
    {
        public string Key { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Kind { get; set; } = "remote";
        public string Address { get; set; } = "";
        public DateTime LastUsedUtc { get; set; }
        public bool Favorite { get; set; }
    }

    /// <summary>
    /// Each read returns a new array with favourites first, then the most recently used, and leaves
    /// the stored list in its own order.
    /// </summary>
    internal IReadOnlyList<Entry> Entries => rows
        .OrderByDescending(x => x.Favorite)
        .ThenByDescending(x => x.LastUsedUtc)
        .ToArray();

    internal static ConnectionHistory Load()
    {
        ConnectionHistory result = new();
        try
        {
            if (File.Exists(FilePath))
            {
                List<Entry> data = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? [];
                // Only entries with a key of 1 to 128 characters and a kind of "lan" or "remote"
                // are kept, up to the first 150 in file order.
                result.rows.AddRange(data.Where(x => x.Key.Length is > 0 and <= 128 && x.Kind is "lan" or "remote").Take(150));
            }
        }
        catch { }
        return result;
    }

    internal void Record(string key, string kind, string address)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        Entry? row = rows.FirstOrDefault(x => x.Key == key && x.Kind == kind);
        // A new row starts with its key as the display name. The same key under another kind is a
        // separate row.
        if (row == null) { row = new Entry { Key = key, Kind = kind, DisplayName = key }; rows.Add(row); }
        row.Address = address; row.LastUsedUtc = DateTime.UtcNow;
        Save();
    }

    internal void Favorite(string key, string kind, bool favorite)
    {
        Entry? row = rows.FirstOrDefault(x => x.Key == key && x.Kind == kind);
        if (row == null) return;
        row.Favorite = favorite;
        Save();
    }

    internal void Rename(string key, string kind, string label)
    {
        Entry? row = rows.FirstOrDefault(x => x.Key == key && x.Kind == kind);
        if (row == null || string.IsNullOrWhiteSpace(label)) return;
        // The label is trimmed and cut to at most 70 characters, so "  Office  " becomes "Office";
        // blank labels were already ignored above.
        row.DisplayName = label.Trim()[..Math.Min(70, label.Trim().Length)];
        Save();
    }

    internal void Forget(string key, string kind)
    {
        rows.RemoveAll(x => x.Key == key && x.Kind == kind);
        Save();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Only the 150 most recently used rows are written, so older rows vanish at the next
            // Load even though they stay in memory until then.
            string json = JsonSerializer.Serialize(rows.OrderByDescending(x => x.LastUsedUtc).Take(150).ToArray());
            // Writing a side file and then moving it over the real one replaces the file in one
            // step instead of leaving it half written.
            File.WriteAllText(FilePath + ".tmp", json);
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch { }
    }
}
