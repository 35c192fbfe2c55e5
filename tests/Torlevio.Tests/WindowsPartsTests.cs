/*
 * Checks two Windows helpers. KeyboardHook.HotkeyLabel names a hotkey from its code and modifier
 * flags. SingleInstance lets a later instance pass a URL to the first.
 */
using Torlevio.Core;
using Torlevio.Windows;

namespace Torlevio.Tests;

public sealed class WindowsPartsTests
{
    [Fact]
    public void HotkeyLabelNamesModifiersAndKey()
    {
        // Flags 3 name both Ctrl and Shift, and flags 0 leave the key name alone.
        Assert.Equal("Ctrl + Shift + K", KeyboardHook.HotkeyLabel(KeyMapping.Map(0x4B, 0x25, false), 3));
        Assert.Equal("F5", KeyboardHook.HotkeyLabel(KeyMapping.Map(0x74, 0x3F, false), 0));
    }

    [Fact]
    public void SecondInstanceHandsThePurchaseUrlToTheFirst()
    {
        // A fresh name per run keeps this pair apart from any other instance. Delivery is awaited
        // for up to five seconds because it arrives asynchronously.
        var name = "Torlevio.Tests." + Guid.NewGuid().ToString("N");
        const string url = "torlevio-windows://purchase-complete?ticket=klp_00000000-0000-0000-0000-000000000000.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";
        var received = new TaskCompletionSource<string>();
        using var first = new SingleInstance(name);
        first.Listen(received.SetResult);
        using var second = new SingleInstance(name);

        Assert.True(first.IsFirst);
        Assert.False(second.IsFirst);
        Assert.True(second.HandOn(url));
        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal(url, received.Task.Result);
    }
}
