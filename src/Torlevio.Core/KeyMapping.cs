/*
 * Turns a key event, given as a virtual-key code, a hardware scan code and an extended flag, into
 * one integer key id. Specific virtual keys are tested first, in a fixed order. Only when none of
 * them matches does the scan code, split by the extended flag, decide the result.
 */
namespace Torlevio.Core;

public static class KeyMapping
{
    private static readonly int[] Numpad =
    [
        0xEE52, 0xEE4F, 0xEE50, 0xEE51, 0xEE4B, 0xEE48, 0xEE49, 0xEE47, 0xEE4D, 0xEE53
    ];

    public static int Map(uint virtualKey, uint scanCode, bool extended)
    {
        // Virtual keys 0x60 through 0x69 index Numpad by their offset, so 0x63 yields Numpad[3],
        // which is 0xEE51.
        if (virtualKey is >= 0x60 and <= 0x69) return Numpad[virtualKey - 0x60];
        if (virtualKey == 0x6A) return 55;
        if (virtualKey == 0x6B) return 78;
        if (virtualKey == 0x6D) return 74;
        if (virtualKey == 0x6E) return 83;
        if (virtualKey == 0x6F) return 3637;
        if (virtualKey == 0x90) return 69;
        if (virtualKey == 0x2C) return 3639;
        if (virtualKey == 0x13) return 3653;
        if (virtualKey == 0x2D && extended) return 3666;
        if (virtualKey == 0x5D) return 3677;
        // This test reads the scan code rather than the virtual key, so it matches whatever
        // virtual key came with it.
        if (scanCode == 0x59) return 3677;
        if (virtualKey == 0x5B) return 3675;
        if (virtualKey == 0x5C) return 3676;
        if (virtualKey == 0xA3 || (virtualKey == 0x11 && extended)) return 3613;
        if (virtualKey == 0xA5 || (virtualKey == 0x12 && extended)) return 3640;
        if (virtualKey == 0xA1) return 54;
        if (virtualKey == 0x0D && extended) return 3612;

        var scan = (int)scanCode;
        // The same scan code maps differently by flag: 0x47 gives 3655 when extended and 0xEE47
        // when not. Unlisted codes pass through unchanged.
        return extended ? scan switch
        {
            0x47 => 3655,
            0x4F => 3663,
            0x49 => 3657,
            0x51 => 3665,
            0x53 => 3667,
            0x48 => 0xE048,
            0x4B => 0xE04B,
            0x50 => 0xE050,
            0x4D => 0xE04D,
            _ => scan
        }
        : scan switch
        {
            0x47 => 0xEE47,
            0x48 => 0xEE4D,
            0x49 => 0xEE53,
            0x4B => 0xEE4B,
            0x4C => 0xEE48,
            0x4D => 0xEE49,
            0x4F => 0xEE4F,
            0x50 => 0xEE50,
            0x51 => 0xEE51,
            0x52 => 0xEE52,
            0x53 => 0x53,
            _ => scan
        };
    }
}
