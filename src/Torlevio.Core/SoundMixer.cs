/*
 * Mixes a bounded set of prepared sounds into one output buffer. It uses parallel arrays of sounds
 * and read positions, which stay packed in insertion order. Add appends to the arrays and drops
 * the oldest entry when they are full. Each Mix call advances every voice by up to the buffer
 * length, removes voices that have finished, and clamps the sum to -1..1.
 */
namespace Torlevio.Core;

public sealed class SoundMixer
{
    private readonly PreparedSound[] sounds;
    private readonly int[] positions;
    private int count;

    public int ActiveVoices => count;

    public SoundMixer(int maxVoices)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxVoices);
        sounds = new PreparedSound[maxVoices];
        positions = new int[maxVoices];
    }

    /// <summary>
    /// Empty clips are ignored. At capacity, both arrays shift left by one, which discards index 0,
    /// the oldest voice.
    /// </summary>
    public void Add(PreparedSound sound)
    {
        if (sound.Samples.Length == 0)
        {
            return;
        }
        if (count == sounds.Length)
        {
            Array.Copy(sounds, 1, sounds, 0, count - 1);
            Array.Copy(positions, 1, positions, 0, count - 1);
            count--;
        }
        sounds[count] = sound;
        positions[count] = 0;
        count++;
    }

    public void Clear()
    {
        Array.Clear(sounds);
        Array.Clear(positions);
        count = 0;
    }

    public void Mix(Span<float> output, float masterGain)
    {
        output.Clear();
        // Runs from last to first so that Remove, which shifts later entries down, never skips a
        // voice that has not been mixed yet.
        for (var voice = count - 1; voice >= 0; voice--)
        {
            var sound = sounds[voice];
            var remaining = sound.Samples.Length - positions[voice];
            // These are array elements. A voice shorter than the buffer contributes only to the
            // front of it.
            var frames = Math.Min(output.Length, remaining);
            var gain = masterGain * sound.Gain;
            for (var frame = 0; frame < frames; frame++)
            {
                output[frame] += sound.Samples[positions[voice] + frame] * gain;
            }

            positions[voice] += frames;
            if (positions[voice] >= sound.Samples.Length)
            {
                Remove(voice);
            }
        }

        for (var frame = 0; frame < output.Length; frame++)
        {
            output[frame] = Math.Clamp(output[frame], -1f, 1f);
        }
    }

    private void Remove(int voice)
    {
        count--;
        if (voice < count)
        {
            Array.Copy(sounds, voice + 1, sounds, voice, count - voice);
            Array.Copy(positions, voice + 1, positions, voice, count - voice);
        }
        sounds[count] = null!;
        positions[count] = 0;
    }
}
