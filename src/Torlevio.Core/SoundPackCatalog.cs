/*
 * Reads sound packs from the subfolders of a root directory, each described by a config.json. Load
 * visits the subfolders in case-insensitive order and skips any folder where LoadOne throws one of
 * the listed exception types. LoadOne parses the config, checks the referenced audio files through
 * SafeFile, and builds the key table.
 */
using System.Text.Json;

namespace Torlevio.Core;

public static class SoundPackCatalog
{
    public static IReadOnlyList<SoundPack> Load(string root)
    {
        if (!Directory.Exists(root))
        {
            return Array.Empty<SoundPack>();
        }
        var result = new List<SoundPack>();
        foreach (var directory in Directory.EnumerateDirectories(root).Order(StringComparer.OrdinalIgnoreCase))
        {
            try { result.Add(LoadOne(directory)); }
            catch (Exception ex) when (ex is IOException or JsonException or FormatException or ArgumentException or KeyNotFoundException or InvalidOperationException) { }
        }
        return result;
    }

    /// <summary>
    /// The "name", "key_define_type" and "defines" properties are required, and a missing one
    /// throws KeyNotFoundException. A null name falls back to the folder name. Single-file packs
    /// need an existing "sound" file. The recommended volume defaults to 1 and is clamped to 0..1.
    /// </summary>
    public static SoundPack LoadOne(string directory)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "config.json")));
        var root = document.RootElement;
        var name = root.GetProperty("name").GetString() ?? Path.GetFileName(directory);
        var singleFile = root.GetProperty("key_define_type").GetString() == "single";
        var source = root.TryGetProperty("sound", out var soundElement) ? soundElement.GetString() : null;
        if (singleFile && (string.IsNullOrWhiteSpace(source) || !File.Exists(SafeFile(directory, source))))
        {
            throw new FormatException("Missing source audio file");
        }
        var recommendedVolume = 1.0;
        if (root.TryGetProperty("options", out var options) &&
            options.TryGetProperty("recommended_volume", out var volume) &&
            volume.ValueKind == JsonValueKind.Number)
        {
            recommendedVolume = Math.Clamp(volume.GetDouble(), 0, 1);
        }

        var keys = new Dictionary<int, KeySound>();
        // Non-integer names are skipped. A string value becomes a clip file and is kept only if
        // the file exists. An array of at least two numbers becomes a start and a duration in
        // milliseconds. Other shapes are ignored.
        foreach (var pair in root.GetProperty("defines").EnumerateObject())
        {
            if (!int.TryParse(pair.Name, out var scan))
            {
                continue;
            }
            switch (pair.Value.ValueKind)
            {
                case JsonValueKind.String:
                    var clipName = pair.Value.GetString();
                    if (!string.IsNullOrEmpty(clipName) && File.Exists(SafeFile(directory, clipName!)))
                    {
                        keys[scan] = new KeySound(clipName!, 0, 0);
                    }
                    break;
                case JsonValueKind.Array when pair.Value.GetArrayLength() >= 2:
                    keys[scan] = new KeySound(null, pair.Value[0].GetDouble(), pair.Value[1].GetDouble());
                    break;
            }
        }

        return new SoundPack
        {
            Id = Path.GetFileName(directory),
            Name = name,
            Directory = directory,
            SingleFile = singleFile,
            SourceFile = source,
            RecommendedVolume = recommendedVolume,
            Keys = keys
        };
    }

    /// <summary>
    /// Rejects names that carry any directory part, as well as "." and "..". For example,
    /// "sub/a.wav" throws FormatException.
    /// </summary>
    public static string SafeFile(string directory, string fileName)
    {
        if (Path.GetFileName(fileName) != fileName || fileName is "." or "..")
        {
            throw new FormatException("Invalid sound file path");
        }
        return Path.Combine(directory, fileName);
    }
}
