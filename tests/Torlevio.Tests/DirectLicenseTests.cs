using Torlevio.Core;
using Torlevio.Stubs;

namespace Torlevio.Tests;

public sealed class DirectLicenseTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "torlevio-tests-" + Guid.NewGuid().ToString("N"));
    private readonly BillingStandIn store = new();

    private string LicensePath => Path.Combine(folder, "license.json");

    private DirectLicense Open(HttpMessageHandler? handler = null, bool allowIdentityRecovery = false)
        => new(LicensePath, new HttpClient(handler ?? store), allowIdentityRecovery: allowIdentityRecovery);

    private static TelemetryEvent Event(string name)
        => new(Guid.NewGuid().ToString(), name, "trial", DateTimeOffset.UtcNow);

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public async Task BuyingThroughTheCreemReturnPurchasesAndTheKeyRestores()
    {
        using (var license = Open())
        {
            await license.RefreshAsync();
            Assert.False(license.IsPurchased);

            var checkout = await license.BeginCheckoutAsync("en");
            Assert.Matches(@"\Ahttps://store\.example/creem-live/checkout/[a-f0-9]{64}\z", checkout!.AbsoluteUri);
            Assert.True(license.AwaitingActivation);
            Assert.False(license.IsPurchased);
            await license.RefreshAsync();
            Assert.False(license.IsPurchased);

            var returnUrl = store.MarkCheckoutPaid(checkout.AbsoluteUri);
            Assert.Equal(WindowsLaunchKind.CreemPurchaseReturn, WindowsLaunchArguments.Classify([returnUrl], out var ticket));
            var forged = ticket![..^1] + (ticket[^1] == '0' ? '1' : '0');
            Assert.False(await license.RefreshAfterCreemPurchaseReturnAsync(forged));
            Assert.False(license.IsPurchased);

            Assert.True(await license.RefreshAfterCreemPurchaseReturnAsync(ticket));
            Assert.True(license.IsPurchased);
            Assert.False(license.AwaitingActivation);
            Assert.True(license.CanCopyRecoveryCode);
            Assert.NotNull(await license.ReadRecoveryCodeAsync());

            // "Refresh purchase" on a purchased licence keeps it, as BuyAsync runs it.
            Assert.Null(await license.BeginCheckoutAsync("en"));
            Assert.True(license.IsPurchased);
            await license.RefreshAsync();
            Assert.True(license.IsPurchased);
            Assert.False(license.AwaitingActivation);
        }

        // A restart validates the stored key and instance with the store.
        using var restarted = Open();
        await restarted.RefreshAsync();
        Assert.True(restarted.IsPurchased);
        Assert.NotNull(await restarted.ReadRecoveryCodeAsync());
    }

    [Fact]
    public async Task LicenceKeysAreRefusedOrRejected()
    {
        using var license = Open();
        await Assert.ThrowsAsync<LicenseActivationRefusedException>(() => license.ActivateKeyAsync("ABCD-1234-EFGH-5678"));
        await Assert.ThrowsAsync<ArgumentException>(() => license.ActivateKeyAsync("short"));
        await Assert.ThrowsAsync<ArgumentException>(() => license.ActivateKeyAsync("KLP-W-NOT-A-PANCAKE-KEY"));
        Assert.False(license.IsPurchased);
    }

    [Fact]
    public async Task RepliesWithoutTheBillingVersionAreUnavailable()
    {
        using var license = Open(new WithoutBillingVersion(store));
        await Assert.ThrowsAsync<BillingUnavailableException>(() => license.RefreshAsync());
        await Assert.ThrowsAsync<BillingUnavailableException>(() => license.BeginCheckoutAsync("en"));
        await Assert.ThrowsAsync<BillingUnavailableException>(() => license.ActivateKeyAsync("ABCD-1234-EFGH-5678"));
        Assert.False(license.AwaitingActivation);
    }

    [Fact]
    public async Task DamagedLicenceFileRequiresIdentityRecovery()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(LicensePath, "garbage");
        Assert.Throws<InvalidDataException>(() => Open());

        using var license = Open(allowIdentityRecovery: true);
        Assert.True(license.IdentityRecoveryRequired);
        Assert.False(license.IsPurchased);
        await Assert.ThrowsAsync<InvalidDataException>(() => license.BeginCheckoutAsync("en"));
        Assert.False(await license.ReportTelemetryAsync([Event("app_active")], 1, "1.0"));
        Assert.Equal("garbage", File.ReadAllText(LicensePath));
    }

    [Fact]
    public async Task TelemetryReachesTheStore()
    {
        using var license = Open();
        Assert.True(await license.ReportTelemetryAsync([Event("app_active"), Event("purchase_started")], 7, "1.0"));
        Assert.Equal(["app_active", "purchase_started"], store.TelemetryEventNames);
    }

    private sealed class WithoutBillingVersion(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            response.Headers.Remove("X-Torlevio-Billing-Version");
            return response;
        }
    }
}
