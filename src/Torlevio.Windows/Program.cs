using System.Security;
using Torlevio.Core;

namespace Torlevio.Windows;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        var kind = WindowsLaunchArguments.Classify(args, out var ticket);
        if (kind == WindowsLaunchKind.Invalid) return 2;
        var smokeTest = args.Contains("--smoke-test");
        using var instance = new SingleInstance($"Torlevio.Windows.{Environment.UserName}");
        if (!smokeTest && !instance.IsFirst)
        {
            if (ticket is null) instance.ActivateRunning();
            else instance.HandOn(args[0]);
            return 0;
        }
        try { WindowsIntegration.RegisterUrlScheme(); }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or SecurityException) { }

        ApplicationConfiguration.Initialize();
        using var form = new MainForm(args.Contains("--background"), smokeTest, args.Contains("--require-audio"), ticket,
            kind == WindowsLaunchKind.CreemPurchaseReturn);
        if (!smokeTest) instance.Listen(url => form.BeginInvoke(async () =>
        {
            switch (WindowsLaunchArguments.Classify([url], out var handedTicket))
            {
                case WindowsLaunchKind.PurchaseComplete: await form.HandlePurchaseReturnAsync(handedTicket!); break;
                case WindowsLaunchKind.CreemPurchaseReturn: await form.HandleCreemPurchaseReturnAsync(handedTicket); break;
            }
        }));
        Application.Run(form);
        if (!smokeTest || form.error is null) return 0;
        Console.Error.WriteLine(form.error);
        return 1;
    }
}
