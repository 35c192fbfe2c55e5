/*
 * Checks SoundPreparation, which turns a clip into a PreparedSound of interleaved stereo samples
 * at the output rate, with a gain set from the volume. Also checks SoundMixer, which sums a fixed
 * number of voices into an output buffer.
 */
using Torlevio.Core;

namespace Torlevio.Tests;

public sealed class SoundMixingTests
{
    [Fact]
    public void MonoClipIsPreparedAsStereoAtOutputRate()
    {
        var clip = new float[4410];
        // A decaying sine of 4410 samples that is not silent, so Prepare returns a sound.
        for (var i = 0; i < clip.Length; i++) clip[i] = 0.5f * MathF.Sin(i * 0.3f) * (1 - i / (float)clip.Length);

        var full = SoundPreparation.Prepare(clip, 44100, 1, 1.0)!;
        var half = SoundPreparation.Prepare(clip, 44100, 1, 0.5)!;

        // The length range leaves room for resampling. Each frame's left and right samples must be
        // equal because the source is mono.
        Assert.InRange(full.Samples.Length, 2 * 4700, 2 * 4800);
        Assert.All(Enumerable.Range(0, full.Samples.Length / 2), f => Assert.Equal(full.Samples[2 * f], full.Samples[2 * f + 1]));
        Assert.True(full.Gain > 0);
        Assert.Equal(full.Gain / 2, half.Gain, 5);
        // An all-zero clip gives null rather than a sound.
        Assert.Null(SoundPreparation.Prepare(new float[4410], 44100, 1, 1.0));

        // Adapting to 44100 Hz shortens the samples to 0.9 to 0.93 of their length and keeps the
        // gain. Asking for the output rate itself returns the same object, and 4000 Hz is out of
        // range.
        var adapted = SoundPreparation.AdaptOutputRate(full, 44100);
        Assert.InRange(adapted.Samples.Length, full.Samples.Length * 0.9, full.Samples.Length * 0.93);
        Assert.Equal(full.Gain, adapted.Gain);
        Assert.Same(full, SoundPreparation.AdaptOutputRate(full, SoundPreparation.OutputSampleRate));
        Assert.Throws<ArgumentOutOfRangeException>(() => SoundPreparation.AdaptOutputRate(full, 4000));
    }

    [Fact]
    public void MixerAddsVoicesDropsOldestClampsAndRemovesFinished()
    {
        static PreparedSound Clip(float gain, params float[] samples) => new(samples, gain);
        var mixer = new SoundMixer(2);
        var output = new float[2];
        mixer.Add(Clip(1, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f));
        mixer.Add(Clip(0.5f, 1f, 1f, 1f, 1f, 1f, 1f));

        // With room for 2 voices, each sample is (0.25 × 1 + 1 × 0.5) × 0.5 = 0.375.
        mixer.Mix(output, 0.5f);
        Assert.Equal([0.375f, 0.375f], output);

        // A third voice drops the oldest. The sums 0.5 + 1.5 and 0.5 − 2 are clamped to 1 and −1,
        // and the used-up two-sample voice is removed.
        mixer.Add(Clip(1, 1.5f, -2f));
        mixer.Mix(output, 1f);
        Assert.Equal([1f, -1f], output);
        Assert.Equal(1, mixer.ActiveVoices);

        output = new float[4];
        mixer.Mix(output, 1f);
        // The remaining voice has two samples of 0.5 left, then silence, and it is removed once
        // done.
        Assert.Equal([0.5f, 0.5f, 0f, 0f], output);
        Assert.Equal(0, mixer.ActiveVoices);
    }
}
