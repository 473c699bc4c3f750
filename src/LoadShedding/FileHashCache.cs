/*
 * Returns a file's SHA-256 as 64 uppercase hex digits, reusing a result remembered across runs
 * while the file's length, last-write time and creation time still match. The in-memory table is
 * loaded from Store on first use, read and updated under Gate, and saved in full after each newly
 * computed hash. Hashing runs outside the lock, so two callers may hash the same file at once.
 */
using System.Security.Cryptography;

namespace ForgePerformance.LoadShedding;

/// <summary>Cross-run SHA-256 cache keyed by path and size/mtime/ctime. The store is rewritten
/// through a temporary file that is then moved into place.</summary>
internal static class FileHashCache
{
    private static readonly object Gate = new();
    internal static string? Store;
    private static Dictionary<string, (string Key, string Sha256)>? _known;

    internal static string Sha256(string path)
    {
        var info = new FileInfo(path);
        var key = Key(info);
        lock (Gate)
        {
            // Loaded lazily on the first call; a null or missing Store gives an empty table, so
            // hashes are then remembered only for this process.
            _known ??= Read();
            if (_known.TryGetValue(info.FullName, out var cached) && cached.Key == key)
                return cached.Sha256;
        }
        string hash;
        using (var stream = info.OpenRead())
        using (var sha = SHA256.Create())
            hash = Convert.ToHexString(sha.ComputeHash(stream));
        // Metadata is read again after hashing; if the size or either timestamp changed during the
        // read, the hash is still returned but is not cached.
        info.Refresh();
        if (Key(info) == key)
            lock (Gate)
            {
                _known[info.FullName] = (key, hash);
                Write();
            }
        return hash;
    }

    private static string Key(FileInfo info)
        => info.Length + "\t" + info.LastWriteTimeUtc.Ticks + "\t" + info.CreationTimeUtc.Ticks;

    private static Dictionary<string, (string Key, string Sha256)> Read()
    {
        // Paths compare case-insensitively, so FullName keys that differ only in casing share one
        // entry.
        var entries = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (Store is null || !File.Exists(Store)) return entries;
            foreach (var line in File.ReadAllLines(Store))
            {
                var cells = line.Split('\t');
                // Each line is path, length, write ticks, creation ticks and hash.
                if (cells.Length != 5 || !long.TryParse(cells[1], out _)
                    || !long.TryParse(cells[2], out _) || !long.TryParse(cells[3], out _)
                    || cells[4].Length != 64 || !IsUpperHex(cells[4]))
                {
                    entries.Clear(); // a corrupt store is discarded wholesale
                    return entries;
                }
                // The three metadata cells are rejoined into the same tab-separated form Key
                // builds, so a stored entry compares equal to a fresh key.
                entries[cells[0]] = (cells[1] + "\t" + cells[2] + "\t" + cells[3], cells[4]);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { entries.Clear(); }
        return entries;
    }

    private static bool IsUpperHex(string text)
    {
        foreach (var c in text)
            if (!(c is >= '0' and <= '9' or >= 'A' and <= 'F')) return false;
        return true;
    }

    private static void Write()
    {
        if (Store is null) return;
        try
        {
            var lines = new List<string>(_known!.Count);
            foreach (var (path, (key, hash)) in _known)
                lines.Add(path + "\t" + key + "\t" + hash);
            Directory.CreateDirectory(Path.GetDirectoryName(Store)!);
            // Writing a sibling .tmp file and then moving it over Store leaves the previous store
            // intact if the write fails.
            var temporary = Store + ".tmp";
            File.WriteAllLines(temporary, lines);
            File.Move(temporary, Store, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best-effort */ }
    }
}
