/*
 * Tracks which key ids are held and the combined modifier bits of held modifier keys. A repeated
 * down event for a held key is reported as not fresh.
 */
namespace Torlevio.Core;

public sealed class KeyboardState
{
    private readonly HashSet<int> pressed = new();
    private readonly Dictionary<int, int> activeModifiers = new();
    public int Modifiers { get; private set; }

    public void Reset()
    {
        pressed.Clear();
        activeModifiers.Clear();
        Modifiers = 0;
    }

    /// <summary>
    /// Returns true only for the first down of a key; releases always return false. A modifier is
    /// recorded only on that first down.
    /// </summary>
    public bool Apply(int scan, int modifier, bool down)
    {
        if (!down)
        {
            pressed.Remove(scan);
            if (activeModifiers.Remove(scan))
            {
                RefreshModifiers();
            }
            return false;
        }

        var fresh = pressed.Add(scan);
        if (modifier != 0 && fresh)
        {
            activeModifiers[scan] = modifier;
            RefreshModifiers();
        }
        return fresh;
    }

    /// <summary>
    /// Releasing one of two keys that share a bit keeps that bit set.
    /// </summary>
    private void RefreshModifiers()
    {
        var modifiers = 0;
        foreach (var active in activeModifiers.Values)
        {
            modifiers |= active;
        }
        Modifiers = modifiers;
    }
}
