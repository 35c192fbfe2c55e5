/*
 * Checks the packs bundled in Resources/sounds and the WaveDecoder. Every pack must be
 * single-file, define certain keys, and give audible sound for key 30 once its slice is cut from
 * the decoded source and prepared. A second test writes WAV files with NAudio and compares what
 * WaveDecoder reads back.
 */
using NAudio.Wave;
using Torlevio.Core;

namespace Torlevio.Tests;

public class SoundPackTests
{
    [Fact]
    public void EveryBundledPackPreparesTheStartupCheckKey()
    {
        var packs = SoundPackCatalog.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "sounds"));

        // The expected ids, in the order Load returns them.
        Assert.Equal(new[]
        {
            "Apex-Pro-TKL", "Banana Split lubed", "Banana Split stock", "CherryMX-black-pbt", "CherryMX-blue-pbt",
            "CherryMX-brown-pbt", "CherryMX-red-pbt", "Everglide-crystal-purple", "Everglide-oreo",
            "Gateron Black Ink - Revolt", "Gateron Browns - Revolt", "Gateron Reds - Revolt", "NovelKeys-cream",
            "Razer Blackwidow Elite"
        }, packs.Select(pack => pack.Id));
        // Each of the three codes built here must have an entry in every pack.
        var space = KeyMapping.Map(0x20, 0x39, false);
        var numpadEnter = KeyMapping.Map(0x0D, 0x1C, true);
        var numpadZero = KeyMapping.Map(0x60, 0x52, false);
        foreach (var pack in packs)
        {
            Assert.True(pack.SingleFile);
            Assert.Contains(space, pack.Keys.Keys);
            Assert.Contains(numpadEnter, pack.Keys.Keys);
            Assert.Contains(numpadZero, pack.Keys.Keys);
            var sound = WaveDecoder.Read(SoundPackCatalog.SafeFile(pack.Directory, pack.SourceFile!));
            var key = pack.Keys[30];
            // Milliseconds become whole frames, then samples by the channel count: 120 ms at 44100
            // Hz stereo is 5292 frames, or 10584 samples. The slice must be non-empty and lie
            // inside the decoded data.
            var start = (int)(key.StartMs * sound.SampleRate / 1000.0) * sound.Channels;
            var length = (int)(key.DurationMs * sound.SampleRate / 1000.0) * sound.Channels;
            Assert.True(length > 0 && start + length <= sound.Samples.Length, pack.Id);

            // Prepare returns null for a silent slice. A sample above 0.01 shows the slice is
            // audible at the pack's recommended volume.
            var prepared = SoundPreparation.Prepare(sound.Samples[start..(start + length)], sound.SampleRate,
                sound.Channels, pack.RecommendedVolume);

            Assert.NotNull(prepared);
            Assert.Contains(prepared.Samples, sample => Math.Abs(sample) > 0.01f);
        }
    }

    [Fact]
    public void DecodesStereoPcm16AndMonoFloat()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var stereo = Path.Combine(folder, "stereo.wav");
            using (var writer = new WaveFileWriter(stereo, new WaveFormat(44100, 16, 2)))
            {
                // The samples are interleaved left and right PCM16, and dividing by 32768 gives
                // 0.5, −0.5, −1 and 0.25.
                writer.WriteSamples(new short[] { 16384, -16384, -32768, 8192 }, 0, 4);
            }
            var mono = Path.Combine(folder, "mono.wav");
            using (var writer = new WaveFileWriter(mono, WaveFormat.CreateIeeeFloatWaveFormat(48000, 1)))
            {
                // Float samples are expected back unchanged.
                writer.WriteSamples(new[] { 0.25f, -1f, 0.125f }, 0, 3);
            }

            var decodedStereo = WaveDecoder.Read(stereo);
            var decodedMono = WaveDecoder.Read(mono);

            Assert.Equal(new[] { 0.5f, -0.5f, -1f, 0.25f }, decodedStereo.Samples);
            Assert.Equal((44100, 2), (decodedStereo.SampleRate, decodedStereo.Channels));
            Assert.Equal(new[] { 0.25f, -1f, 0.125f }, decodedMono.Samples);
            Assert.Equal((48000, 1), (decodedMono.SampleRate, decodedMono.Channels));
        }
        finally
        {
            // The folder is removed even if a check fails.
            Directory.Delete(folder, true);
        }
    }
}
