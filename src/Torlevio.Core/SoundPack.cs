/*
 * Describes a loaded sound pack: its identity, its folder, whether keys slice one shared source
 * file, and its clips keyed by integer key id. The display label and category are derived from Id.
 */
namespace Torlevio.Core;

public sealed record KeySound(string? FileName, double StartMs, double DurationMs)
{
    /// <summary>
    /// An array-defined entry with zero duration counts as silent.
    /// </summary>
    public bool IsSilent => FileName is null && DurationMs <= 0;
}

public sealed class SoundPack
{
    /// <summary>
    /// Holds the same labels that Category can return.
    /// </summary>
    public static IReadOnlyList<string> CategoryOrder { get; } = System.Array.AsReadOnly(new[]
    {
        "CherryMX", "Everglide", "Gateron", "Banana Split", "NovelKeys", "Others"
    });

    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Directory { get; init; }
    public required bool SingleFile { get; init; }
    public string? SourceFile { get; init; }
    public required IReadOnlyDictionary<int, KeySound> Keys { get; init; }
    public double RecommendedVolume { get; init; } = 1;

    /// <summary>
    /// Unlisted ids fall back to Name.
    /// </summary>
    public string ShortDisplayName => Id switch
    {
        "CherryMX-black-pbt" => "Black",
        "CherryMX-blue-pbt" => "Blue",
        "CherryMX-brown-pbt" => "Brown",
        "CherryMX-red-pbt" => "Red",
        "Everglide-crystal-purple" => "Crystal Purple",
        "Everglide-oreo" => "Oreo",
        "Gateron Black Ink - Revolt" => "Blacks",
        "Gateron Browns - Revolt" => "Browns",
        "Gateron Reds - Revolt" => "Red",
        "Banana Split lubed" => "Lubed",
        "Banana Split stock" => "Stock",
        "NovelKeys-cream" => "Cream",
        "Razer Blackwidow Elite" => "Blackwidow Elite",
        "Apex-Pro-TKL" => "Apex Pro",
        _ => Name
    };

    /// <summary>
    /// Prefixes are compared ordinally and case-sensitively, and the first match wins. For example,
    /// "Gateron Reds - Revolt" becomes "Gateron".
    /// </summary>
    public string Category => Id switch
    {
        _ when Id.StartsWith("CherryMX-", StringComparison.Ordinal) => "CherryMX",
        _ when Id.StartsWith("Everglide-", StringComparison.Ordinal) => "Everglide",
        _ when Id.StartsWith("Gateron ", StringComparison.Ordinal) => "Gateron",
        _ when Id.StartsWith("Banana Split", StringComparison.Ordinal) => "Banana Split",
        _ when Id.StartsWith("NovelKeys-", StringComparison.Ordinal) => "NovelKeys",
        _ => "Others"
    };
}
