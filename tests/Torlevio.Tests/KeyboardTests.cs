/*
 * Checks how key events become pack scan codes and how held keys are tracked. KeyMapping.Map
 * builds a code from a key number, a scan code and the extended bit. KeyboardState.Apply takes
 * that code with a modifier flag, reports fresh presses and keeps Modifiers as the flags of the
 * keys still held.
 */
using Torlevio.Core;

namespace Torlevio.Tests;

public sealed class KeyboardTests
{
    [Fact]
    public void PressIsFreshOnceAndModifiersFollowHeldKeys()
    {
        var state = new KeyboardState();
        var control = KeyMapping.Map(0xA3, 0x1D, extended: true);
        var shift = KeyMapping.Map(0xA0, 0x2A, extended: false);
        var a = KeyMapping.Map(0x41, 30, extended: false);

        // Apply returns true only for a press of a key that is not already down. A second down for
        // the same key, as auto-repeat sends, gives false.
        Assert.True(state.Apply(control, 1, down: true));
        Assert.False(state.Apply(control, 1, down: true));
        Assert.True(state.Apply(shift, 2, down: true));
        Assert.True(state.Apply(a, 0, down: true));
        // The two held modifiers carry flags 1 and 2, which combine to 3. A release returns false,
        // and a later press of the same key counts as fresh again.
        Assert.Equal(3, state.Modifiers);
        Assert.False(state.Apply(a, 0, down: false));
        Assert.True(state.Apply(a, 0, down: true));
        state.Apply(control, 1, down: false);
        Assert.Equal(2, state.Modifiers);
        state.Apply(shift, 2, down: false);
        Assert.Equal(0, state.Modifiers);
    }

    [Fact]
    public void RealKeysMapToPackScanCodes()
    {
        Assert.Equal(30, KeyMapping.Map(0x41, 30, extended: false));
        // 3613 is 0xE1D, which is the scan code 0x1D plus 0xE00 when extended, while the plain key
        // stays 29. The pair 28 and 3612 shows the same for 0x1C.
        Assert.Equal(3613, KeyMapping.Map(0xA3, 0x1D, extended: true));
        Assert.Equal(29, KeyMapping.Map(0xA2, 0x1D, extended: false));
        Assert.Equal(28, KeyMapping.Map(0x0D, 0x1C, extended: false));
        Assert.Equal(3612, KeyMapping.Map(0x0D, 0x1C, extended: true));
        // Numpad 8 sounds the same with NumLock on (vk 0x68) or off (vk Up, not extended); the arrow key differs.
        Assert.Equal(0xEE4D, KeyMapping.Map(0x68, 0x48, extended: false));
        Assert.Equal(0xEE4D, KeyMapping.Map(0x26, 0x48, extended: false));
        Assert.Equal(0xE048, KeyMapping.Map(0x26, 0x48, extended: true));
    }
}
