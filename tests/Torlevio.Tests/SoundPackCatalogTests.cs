/*
 * Checks SoundPackCatalog, which reads each subfolder's config.json into a pack of key sounds.
 * Those sounds are either slices of one shared file or one file per key. Pack writes a config and
 * small files into a temporary root that Dispose removes.
 */
using Torlevio.Core;

namespace Torlevio.Tests;

public sealed class SoundPackCatalogTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(root, true);

    private string Pack(string id, string config, params string[] files)
    {
        var directory = Directory.CreateDirectory(Path.Combine(root, id)).FullName;
        File.WriteAllText(Path.Combine(directory, "config.json"), config);
        // Only the existence of these files matters to the catalog here.
        foreach (var file in files) File.WriteAllBytes(Path.Combine(directory, file), [0x52, 0x49, 0x46, 0x46]);
        return directory;
    }

    [Fact]
    public void LoadReadsSingleAndMultiFilePacksAndSkipsBrokenOnes()
    {
        Pack("single", """{"name":"Single","key_define_type":"single","sound":"s.ogg","options":{"recommended_volume":0.4},"defines":{"30":[120,80],"x":[1,2]}}""", "s.ogg");
        Pack("multi", """{"name":"Multi","key_define_type":"multi","defines":{"30":"a.wav","31":"gone.wav","32":null}}""", "a.wav");
        Pack("nosource", """{"name":"No source","key_define_type":"single","sound":"gone.ogg","defines":{"30":[0,50]}}""");

        var packs = SoundPackCatalog.Load(root);

        // Packs come back sorted by Id, and the pack whose shared sound file is missing is left
        // out.
        Assert.Equal(["multi", "single"], packs.Select(p => p.Id));
        var multi = packs[0];
        Assert.False(multi.SingleFile);
        // In the multi pack, key 31 names an absent file and key 32 is null, so only key 30
        // remains, with start and duration 0.
        Assert.Equal(KeyValuePair.Create(30, new KeySound("a.wav", 0, 0)), Assert.Single(multi.Keys));
        var single = packs[1];
        Assert.True(single.SingleFile);
        Assert.Equal(("Single", "s.ogg", 0.4), (single.Name, single.SourceFile, single.RecommendedVolume));
        // The single pack keeps its name, source file and recommended volume. [120,80] becomes a
        // start of 120 ms and a length of 80 ms, and the non-numeric key x is dropped.
        Assert.Equal(KeyValuePair.Create(30, new KeySound(null, 120, 80)), Assert.Single(single.Keys));
    }

    [Fact]
    public void FileNamesLeavingThePackFolderAreRefused()
    {
        var directory = Pack("escape", """{"name":"Escape","key_define_type":"multi","defines":{"30":"../x.wav"}}""");
        // The target file exists, so the refusal comes from the path leaving the pack folder, not
        // from a missing file. LoadOne throws instead of skipping the pack.
        File.WriteAllBytes(Path.Combine(root, "x.wav"), [0]);

        Assert.Throws<FormatException>(() => SoundPackCatalog.SafeFile(directory, "../x.wav"));
        Assert.Throws<FormatException>(() => SoundPackCatalog.LoadOne(directory));
    }
}
