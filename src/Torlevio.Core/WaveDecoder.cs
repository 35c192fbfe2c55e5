using NAudio.Wave;

namespace Torlevio.Core;

public sealed record DecodedWave(float[] Samples, int SampleRate, int Channels);

public static class WaveDecoder
{
    public static DecodedWave Read(string path)
    {
        using var reader = new WaveFileReader(path);
        var provider = reader.ToSampleProvider();
        var format = provider.WaveFormat;
        // checked makes an over-large file throw OverflowException instead of allocating a wrapped
        // size.
        var samples = new float[checked((int)(reader.SampleCount * format.Channels))];
        var count = 0;
        int read;
        while (count < samples.Length && (read = provider.Read(samples.AsSpan(count))) > 0)
        {
            count += read;
        }
        // Shrinks the buffer to what was actually read, in case the reader delivers fewer samples
        // than SampleCount.
        Array.Resize(ref samples, count);
        return new DecodedWave(samples, format.SampleRate, format.Channels);
    }
}
