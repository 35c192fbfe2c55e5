/*
 * Turns decoded audio into interleaved stereo clips at 48 kHz for mixing. Prepare validates the
 * input, resamples and upmixes it, runs a per-channel low cut and limiter, trims the silent head,
 * and derives a gain from a weighted RMS and the peak. AdaptOutputRate resamples a prepared clip
 * to a device rate and trims again. Both rely on Resample, which feeds NAudio's WDL resampler from
 * an in-memory provider.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Torlevio.Core;

/// <summary>
/// The samples are interleaved stereo. The gain is applied by the mixer at playback.
/// </summary>
public sealed record PreparedSound(float[] Samples, float Gain);

public static class SoundPreparation
{
    public const int OutputSampleRate = 48000;

    /// <summary>
    /// Passing OutputSampleRate returns the same instance, and rates outside 8000..384000 throw.
    /// The head trim keeps 32 frames before the first frame where either channel reaches 0.003. A
    /// clip that stays quiet throughout is left untrimmed.
    /// </summary>
    public static PreparedSound AdaptOutputRate(PreparedSound sound, int targetSampleRate)
    {
        if (targetSampleRate == OutputSampleRate) return sound;
        if (targetSampleRate is < 8000 or > 384000) throw new ArgumentOutOfRangeException(nameof(targetSampleRate));

        var adapted = Resample(sound.Samples, OutputSampleRate, 2, targetSampleRate);
        var firstAudible = -1;
        for (var i = 0; i < adapted.Length / 2 && firstAudible < 0; i++)
        {
            if (Math.Max(Math.Abs(adapted[i * 2]), Math.Abs(adapted[i * 2 + 1])) >= 0.003f)
            {
                firstAudible = Math.Max(0, i - 32);
            }
        }
        if (firstAudible > 0)
        {
            var trimmed = new float[adapted.Length - firstAudible * 2];
            Array.Copy(adapted, firstAudible * 2, trimmed, 0, trimmed.Length);
            adapted = trimmed;
        }
        return sound with { Samples = adapted };
    }

    /// <summary>
    /// Returns null for bad arguments, for empty output, when no sample reaches 0.003 after
    /// filtering, or when the peak or RMS is near zero.
    /// </summary>
    public static PreparedSound? Prepare(float[] input, int sampleRate, int channels, double recommendedVolume)
    {
        if (sampleRate <= 0 || channels is < 1 or > 2 || input.Length < channels || input.Length % channels != 0)
        {
            return null;
        }
        var samples = ConvertToStereo(input, sampleRate, channels);
        var frames = samples.Length / 2;
        if (frames == 0) return null;

        // Low cut clears DC and speaker rumble; gentle limiting tames transient peaks.
        for (var channel = 0; channel < 2; channel++)
        {
            var previousInput = 0f;
            var previousHigh = 0f;
            var previousDrive = 0f;
            for (var i = channel; i < samples.Length; i += 2)
            {
                var source = samples[i];
                // This is a one-pole high-pass: y = 0.98(y_prev + x - x_prev). Above 0.5 the slope
                // is cut to a third, so 0.8 becomes 0.6, and then 0.66 after the 1.1 boost.
                // Presence adds 0.15 times (drive - 0.3 times the previous drive).
                float high = 0.98f * (previousHigh + source - previousInput);
                previousInput = source;
                previousHigh = high;
                var magnitude = Math.Abs(high);
                var drive = magnitude > 0.5f ? MathF.CopySign(0.5f + (magnitude - 0.5f) / 3, high) : high;
                drive *= 1.1f;
                var presence = drive - 0.3f * previousDrive;
                drive += presence * 0.15f;
                previousDrive = drive;
                samples[i] = drive;
            }
        }

        var first = -1;
        for (var frame = 0; frame < frames && first < 0; frame++)
        {
            for (var channel = 0; channel < 2; channel++)
            {
                if (Math.Abs(samples[frame * 2 + channel]) >= 0.003f)
                {
                    first = Math.Max(0, frame - 32);
                    break;
                }
            }
        }
        if (first < 0) return null;

        // Skip the silent head but keep the complete clip, including a quiet sustain or release tail.
        var start = first * 2;
        double energy = 0;
        double weight = 0;
        var peak = 0f;
        for (var channel = 0; channel < 2; channel++)
        {
            var lastOutput = 0f;
            for (var i = start + channel; i < samples.Length; i += 2)
            {
                var sample = samples[i];
                var delta = Math.Abs(sample - lastOutput);
                // Samples that jump further from the previous one weigh more, so sharp transients
                // count more in the RMS.
                var sampleWeight = 1.0 + delta * 0.5;
                energy += sample * sample * sampleWeight;
                weight += sampleWeight;
                peak = Math.Max(peak, Math.Abs(sample));
                lastOutput = sample;
            }
        }
        if (peak <= 0.0001 || weight == 0) return null;
        var rms = Math.Sqrt(energy / weight);
        if (rms <= 0.0001) return null;
        // Bring every clip to one common loudness, bounded by its peak.
        var gain = (float)(Math.Clamp(Math.Min(Math.Min(0.04 / rms, 0.92 / peak), 8.0), 0.05, 8.0) *
            recommendedVolume);
        var trimmedSamples = new float[samples.Length - start];
        Array.Copy(samples, start, trimmedSamples, 0, trimmedSamples.Length);
        return new PreparedSound(trimmedSamples, gain);
    }

    private static float[] ConvertToStereo(float[] input, int sampleRate, int channels)
    {
        var resampled = Resample(input, sampleRate, channels, OutputSampleRate);
        if (channels == 2) return resampled;
        // Mono is copied into both channels.
        var stereo = new float[resampled.Length * 2];
        for (var i = 0; i < resampled.Length; i++)
        {
            stereo[i * 2] = resampled[i];
            stereo[i * 2 + 1] = resampled[i];
        }
        return stereo;
    }

    private static float[] Resample(float[] input, int sourceRate, int channels, int targetRate)
    {
        if (sourceRate == targetRate) return input;
        var sourceFrames = input.Length / channels;
        // For example, 1000 frames resampled from 44100 to 48000 give floor(1088.4) = 1088 frames.
        var targetFrames = Math.Max(1, (int)Math.Floor(sourceFrames * (double)targetRate / sourceRate));
        var output = new float[targetFrames * channels];
        var resampler = new WdlResamplingSampleProvider(new ArraySamples(input, sourceRate, channels), targetRate);
        var written = 0;
        while (written < output.Length)
        {
            var count = resampler.Read(output.AsSpan(written));
            if (count == 0) break;
            written += count;
        }
        // A short read leaves the output shorter rather than padded with zeros.
        if (written != output.Length) Array.Resize(ref output, written);
        return output;
    }

    private sealed class ArraySamples : ISampleProvider
    {
        private readonly float[] samples;
        private readonly int channels;
        private int position;

        public ArraySamples(float[] samples, int sampleRate, int channels)
        {
            this.samples = samples;
            this.channels = channels;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        }

        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// Rounds down to whole frames and returns 0 once the array is exhausted, which ends the
        /// read loop in Resample.
        /// </summary>
        public int Read(Span<float> buffer)
        {
            var count = Math.Min(buffer.Length, samples.Length - position);
            count -= count % channels;
            samples.AsSpan(position, count).CopyTo(buffer);
            position += count;
            return count;
        }
    }
}
