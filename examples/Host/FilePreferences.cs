/*
 * Implements the MAUI preferences interface on one JSON file that the constructor reads once into
 * an in-memory map of share name to key/text dictionary. Reads are answered from that map alone.
 * Every change rewrites the whole file through Save. One lock guards the map, so calls from
 * several threads apply one at a time.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace BellaNiaHost;

/// <summary>
/// Preferences kept in one JSON file: { "sharedName": { "key": "value" } }, the default share
/// under "". Values are stored as invariant text and converted back on Get.
/// </summary>
public sealed class FilePreferences : IPreferences
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<string, string>> _shares;

    public FilePreferences(string path)
    {
        // Resolved once, so a later change of working directory does not move the file.
        _path = Path.GetFullPath(path);
        // A missing or blank file starts empty; malformed JSON makes the constructor throw.
        _shares = Load(_path);
    }

    public string FilePath => _path;

    public bool ContainsKey(string key, string sharedName = null)
    {
        lock (_gate)
        {
            // A null share name means the default share, stored under "".
            return _shares.TryGetValue(sharedName ?? "", out var share) && share.ContainsKey(key);
        }
    }

    public void Remove(string key, string sharedName = null)
    {
        lock (_gate)
        {
            // Saves only when a key was really removed, so a missing key costs no write.
            if (_shares.TryGetValue(sharedName ?? "", out var share) && share.Remove(key))
            {
                Save();
            }
        }
    }

    public void Clear(string sharedName = null)
    {
        lock (_gate)
        {
            if (_shares.Remove(sharedName ?? ""))
            {
                Save();
            }
        }
    }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        lock (_gate)
        {
            // A null value deletes the key instead of storing text; the file is still rewritten
            // below.
            if (value == null)
            {
                if (_shares.TryGetValue(sharedName ?? "", out var old))
                {
                    old.Remove(key);
                }
            }
            else
            {
                if (!_shares.TryGetValue(sharedName ?? "", out var share))
                {
                    share = new Dictionary<string, string>();
                    _shares[sharedName ?? ""] = share;
                }
                share[key] = ToText(value);
            }
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        string text;
        lock (_gate)
        {
            // Only the lookup needs the lock; the text is parsed after it is released.
            if (!_shares.TryGetValue(sharedName ?? "", out var share) || !share.TryGetValue(key, out text))
            {
                return defaultValue;
            }
        }
        try
        {
            return FromText<T>(text);
        }
        catch (FormatException)
        {
            // Only format errors fall back; stored "300" read as byte throws OverflowException to
            // the caller.
            return defaultValue;
        }
    }

    private static string ToText(object value)
    {
        return value switch
        {
            DateTime dt => dt.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset dto => dto.ToString("O", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
    }

    private static T FromText<T>(string text)
    {
        // Get<int?> parses as int, so nullable and plain types share one stored form.
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        object value;
        if (type == typeof(string))
        {
            value = text;
        }
        else if (type == typeof(DateTime))
        {
            // RoundtripKind keeps the Utc or Local kind written by the "O" format.
            value = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
        else if (type == typeof(DateTimeOffset))
        {
            value = DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
        else
        {
            value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        return (T)value;
    }

    private static Dictionary<string, Dictionary<string, string>> Load(string path)
    {
        if (File.Exists(path))
        {
            var json = File.ReadAllText(path);
            if (!string.IsNullOrWhiteSpace(json))
            {
                // The JSON literal null deserializes to null, hence the empty fallback.
                return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json)
                    ?? new Dictionary<string, Dictionary<string, string>>();
            }
        }
        return new Dictionary<string, Dictionary<string, string>>();
    }

    private void Save()
    {
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
        {
            // The default path's folder may not exist yet.
            Directory.CreateDirectory(dir);
        }
        // The temporary file is written fully first, so a failed write leaves the old file in
        // place.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_shares, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, _path, true);
    }
}
