/*
 * Keeps one installation's license state in a file and reconciles it with a billing web service
 * over HTTP. The constructor loads or creates an Installation record, which holds an id and a
 * bearer token wrapped by ILicenseSecretProtector. The network methods other than telemetry take
 * the single-slot gate, send that token, check the billing-version header and validate the JSON
 * reply field by field. A passing reply leads RecordVerification or a checkout branch to build a
 * new record, Save it and swap it into the volatile installation field. IsPurchased is derived
 * from verifiedUtcTicks, and StartPolling repeats RefreshAsync in the background while activation
 * is pending.
 */
using System.IO;
using System.Net.Http.Json;

namespace Torlevio.Core;

public sealed class DirectLicense : IDisposable
{
    /// <summary>
    /// Raised at the end of RecordVerification, after the new record is saved and published and
    /// while the gate is still held. The checkout and late-legacy transitions save state without
    /// raising it.
    /// </summary>
    public event Action? Changed;
    public bool IsPurchased
    {
        get
        {
            // Volatile.Read pairs with the Volatile.Write calls elsewhere, because the polling
            // task and UI callers read this without taking the gate.
            var verified = Volatile.Read(ref verifiedUtcTicks);
            var age = clock.GetUtcNow().UtcTicks - verified;
            // Zero means never verified. A negative age, from a clock set back, also fails.
            // Example: verified 10 days ago gives an age below the 30-day grace, so this returns
            // true; verified 31 days ago returns false.
            return verified > 0 && age >= 0 && age < OfflineGrace.Ticks;
        }
    }
    public bool AwaitingActivation => installation.AwaitingActivation;
    /// <summary>
    /// The pattern captures one snapshot of the volatile record, so both flags come from the same
    /// Installation even if another thread swaps it between the two checks.
    /// </summary>
    public bool AwaitingPancakeActivation =>
        installation is { } current && current.AwaitingActivation && current.AwaitingPancake;
    public bool IdentityRecoveryRequired => identityRecoveryRequired;
    /// <summary>
    /// Only checks that a protected key is stored, not that it decrypts, so ReadRecoveryCodeAsync
    /// can still return null when this is true.
    /// </summary>
    public bool CanCopyRecoveryCode => IsPurchased && installation.ProtectedLicenseKey is not null;
    public async Task<string?> ReadRecoveryCodeAsync()
    {
        // The gate keeps the record and its protected key from being replaced halfway through the
        // read.
        await gate.WaitAsync();
        try { return IsPurchased ? ReadProtectedKey() : null; }
        finally { gate.Release(); }
    }

    /// <summary>
    /// How long after the last trusted verification IsPurchased stays true without reaching the
    /// server.
    /// </summary>
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);
    /// <summary>
    /// Lifetime of each polling CancellationTokenSource; the loop in StartPolling stops when it
    /// expires.
    /// </summary>
    private static readonly TimeSpan PollingWindow = TimeSpan.FromMinutes(30);
    /// <summary>
    /// The base ends in a slash, so relative names such as "status" or "checkout" resolve beneath
    /// it instead of replacing its last segment.
    /// </summary>
    private static readonly Uri ProductionEndpoint = new("https://store.example/api/billing/");
    /// <summary>
    /// Anchored at both ends. The host is matched case-insensitively, the default port may appear
    /// explicitly, and the path must end in "cs_" followed by a GUID-shaped hex id.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PancakeCheckout =
        new(@"\A(?i:https://pancake\.waffo\.ai)(?::443)?/store/your-store-id/checkout/cs_[0-9A-Fa-f]{8}-(?:[0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}\z");
    /// <summary>
    /// Matches "klp_", a lowercase version-4 UUID, a dot and 43 base64url characters: 4 + 36 + 1 +
    /// 43 = 84 characters, the length IsAllowedPancakeCheckout checks before using it.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PancakeBridgeState =
        new(@"\Aklp_[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\.[A-Za-z0-9_-]{43}\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking);
    /// <summary>
    /// Case-sensitive, so a key written with lowercase hex digits fails here even though
    /// HasPancakePrefix accepts its prefix. A match is always 70 characters long.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PancakeKey = new(@"\AKLP-W-[0-9A-F]{64}\z");
    private static readonly System.Text.RegularExpressions.Regex PancakeInstance = new(@"\Ainst_pk_[0-9a-f]{32}\z");
    /// <summary>
    /// An "inst_pk_" value also matches this pattern, so callers that need a non-pancake instance
    /// reject that prefix separately.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LegacyInstance = new(@"\A(?:inst|lki)_[A-Za-z0-9_-]{3,128}\z");
    private const string PancakeMode = "prod";
    private const string PancakeKeyPrefix = "KLP-W-";
    private const string PancakeCheckoutQuery = "";
    private const string PancakeBridgePrefix = "https://store.example/purchase/start/?state=";
    private const string PancakeCapability = "pancake-v1";
    private const string CheckoutCapability = "creem-referrer-live-v1";
    private const string CreemThreeDevicePolicy = "creem-three-device-live-v1";
    private const string CreemHandoffEndpoint = "creem-live-handoff";
    private const string CreemReleaseMode = "prod";
    /// <summary>
    /// Anchored pattern for the non-pancake checkout URL: a fixed path ending in exactly 64
    /// lowercase hex characters.
    /// </summary>
    private const string CreemReleaseBridge = @"\Ahttps://store\.example/creem-live/checkout/[a-f0-9]{64}\z";
    private const string PancakeCheckoutHost = "pancake.waffo.ai";

    private static bool IsAllowedCreemLiveBridge(string value)
        => System.Text.RegularExpressions.Regex.IsMatch(value, CreemReleaseBridge,
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Both markers must be present as JSON strings with these exact values. An absent marker reads
    /// as null and fails, and a non-string marker throws inside ReadBillingMarker.
    /// </summary>
    private static void RequireCreemLiveProvider(StatusReply reply)
    {
        if (ReadBillingMarker(reply.Provider) != "creem" ||
            ReadBillingMarker(reply.BillingMode) != CreemReleaseMode)
            throw new InvalidDataException("New Creem Live flow requires explicit production provider markers");
    }

    /// <summary>
    /// requireKey separates a fresh delivery, which must carry a durable key, from a validation
    /// made with a stored key, which must not echo one. When expectedInstance is given, the
    /// returned instance must equal it. For example, RefreshAsync with a stored key passes
    /// requireKey false and the stored instance id.
    /// </summary>
    private static void RequireCreemLiveFulfillment(
        StatusReply reply,
        bool requireKey,
        string? expectedInstance = null)
    {
        RequireCreemLiveProvider(reply);
        if (reply.LicensePolicy != CreemThreeDevicePolicy ||
            reply.InstanceID is not { } instance ||
            !LegacyInstance.IsMatch(instance) ||
            instance.StartsWith("inst_pk_", StringComparison.OrdinalIgnoreCase) ||
            (expectedInstance is not null && instance != expectedInstance))
            throw new InvalidDataException("Invalid new Creem Live fulfillment binding");
        if (requireKey)
        {
            var key = reply.LicenseKey;
            // Same limits ActivateKeyAsync applies to typed keys: 8 to 256 characters, no NUL, CR
            // or LF, and no pancake prefix.
            if (key is null || key.Length is < 8 or > 256 ||
                key.IndexOfAny(['\0', '\r', '\n']) >= 0 || HasPancakePrefix(key))
                throw new InvalidDataException("New Creem Live fulfillment requires its durable key");
        }
        else if (reply.LicenseKey is not null)
            throw new InvalidDataException("Unexpected live validation key");
    }

    /// <summary>
    /// Chooses the capability for the status query. Example: a fresh install has neither
    /// PendingCreemLive nor CreemLiveEntitlement, so it asks with PancakeCapability. A record with
    /// PendingCreemLive set, no pending pancake activation and no "inst_pk_" instance asks with
    /// CheckoutCapability.
    /// </summary>
    private string StatusCapability => installation.AwaitingPancake ||
        PancakeInstance.IsMatch(installation.LicenseInstanceID ?? "") ||
        !(installation.PendingCreemLive || installation.CreemLiveEntitlement)
            ? PancakeCapability
            : CheckoutCapability;

    /// <summary>
    /// Serializes the stateful operations. SemaphoreSlim is used because the holders await I/O, and
    /// it is not reentrant, so a holder must release it before calling another gated method.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly HttpClient http;
    private readonly Uri endpoint;
    private readonly string path;
    private readonly ILicenseSecretProtector protector;
    private readonly TimeProvider clock;
    /// <summary>
    /// Replaced as a whole record, built with `with`, only after Save succeeds, so readers outside
    /// the gate see either the old record or the new one.
    /// </summary>
    private volatile Installation installation;
    /// <summary>
    /// Token source of the current polling loop; StartPolling cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? polling;
    /// <summary>
    /// UTC ticks of the last trusted verification, or 0 when there is none. It is read and written
    /// through Volatile.
    /// </summary>
    private long verifiedUtcTicks;
    /// <summary>
    /// Set when the license file cannot be read and recovery is allowed. It blocks the
    /// token-bearing calls until RecordVerification saves a record that has both a key and an
    /// instance.
    /// </summary>
    private bool identityRecoveryRequired;

    /// <summary>
    /// Unless allowIdentityRecovery is set, an InvalidDataException from Load propagates and no
    /// object is built. Any endpoint other than the production one throws.
    /// </summary>
    public DirectLicense(string path, HttpClient? client = null, Uri? endpoint = null,
        ILicenseSecretProtector? protector = null, TimeProvider? clock = null,
        bool allowIdentityRecovery = false)
    {
        this.path = path;
        // With redirects disabled, a 3xx reply reaches EnsureSuccessStatusCode as a non-success
        // status instead of being followed.
        http = client ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        this.endpoint = endpoint is null || endpoint == ProductionEndpoint ? ProductionEndpoint
            : throw new ArgumentException("Production Creem release requires the official production endpoint.", nameof(endpoint));
        this.protector = protector ?? new WindowsLicenseSecretProtector();
        this.clock = clock ?? TimeProvider.System;
        // Load returns null only when neither the file nor its backup exists, so a first run
        // creates and saves a new identity.
        try { installation = Load() ?? Create(); }
        catch (InvalidDataException) when (allowIdentityRecovery)
        {
            identityRecoveryRequired = true;
            // The new identity is not saved, so the unreadable file stays in place until
            // RecordVerification copies it aside during a key restore.
            installation = Create(persist: false);
        }
        // A stored key that fails HasProtectedKeyDamage starts the session unverified even when
        // its verification proof decrypts correctly.
        verifiedUtcTicks = HasProtectedKeyDamage() ? 0 : RestoreVerifiedTicks(installation);
    }

    public Task RefreshAsync(CancellationToken cancellationToken = default)
        => RefreshAsync(cancellationToken, false);

    public Task RefreshPendingPancakeCheckoutAsync()
        => RefreshAsync(CancellationToken.None, true);

    /// <summary>
    /// Only runs for a pending Creem Live checkout, or for an offline install that already holds a
    /// CreemLiveEntitlement with a non-pancake instance. The handoff reply must be a bare
    /// acknowledgement. The license itself is then fetched by the RefreshAsync call made after the
    /// gate is released.
    /// </summary>
    public async Task<bool> RefreshAfterCreemPurchaseReturnAsync(string? ticket = null)
    {
        // Read before the gate, from whatever record is current at that moment.
        bool offline = IsPurchased && installation.CreemLiveEntitlement &&
            installation.LicenseInstanceID is { } instance &&
            LegacyInstance.IsMatch(instance) && !PancakeInstance.IsMatch(instance);
        if (ticket is null || IdentityRecoveryRequired ||
            (!(AwaitingActivation && installation.PendingCreemLive) && !offline))
            return false;
        if (ticket is not null)
        {
            // The ticket format is checked before any request is sent; a malformed ticket returns
            // false.
            if (!WindowsLaunchArguments.IsCreemPurchaseTicket(ticket))
                return false;
            await gate.WaitAsync();
            try
            {
                RequireReadableIdentity();
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    new Uri(endpoint, CreemHandoffEndpoint))
                {
                    Headers =
                    {
                        Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                            "Bearer", installation.Token)
                    },
                    Content = System.Net.Http.Json.JsonContent.Create(
                        new { installation_id = installation.Id, platform = "windows",
                            capability = CheckoutCapability, handoff = ticket })
                };
                using var response = await http.SendAsync(request);
                // A non-200 status returns false instead of throwing, although transport
                // exceptions still propagate.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    return false;
                RequireEditionAwareBilling(response);
                var reply = await response.Content.ReadFromJsonAsync<CheckoutReply>();
                if (reply is null)
                    return false;
                RequireCreemLiveProvider(reply);
                // Any delivery field in the acknowledgement, such as a URL, key, instance or
                // policy, makes it return false, so a key can only arrive through the status path.
                if (reply is not { Active: true } || IsPancake(reply) ||
                    reply.CheckoutUrl is not null || reply.LicenseKey is not null ||
                    reply.InstanceID is not null || reply.LicensePolicy is not null)
                    return false;
            }
            finally
            {
                gate.Release();
            }
        }
        // Called after the finally block has released the gate, because RefreshAsync takes the
        // same non-reentrant semaphore.
        await RefreshAsync();
        return true;
    }

    /// <summary>
    /// Hands a purchase-return ticket to the server for a pending pancake activation, or for an
    /// already purchased pancake instance. It returns true only for a 200 reply whose body says
    /// Accepted, and it does not change local state.
    /// </summary>
    public async Task<bool> AcceptPurchaseReturnAsync(string ticket)
    {
        if (!WindowsLaunchArguments.IsPurchaseTicket(ticket))
            return false;
        await gate.WaitAsync();
        try
        {
            bool offlinePancake = IsPurchased && installation.LicenseInstanceID is { } instance &&
                PancakeInstance.IsMatch(instance);
            if (IdentityRecoveryRequired || (!AwaitingPancakeActivation && !offlinePancake))
                return false;
            using var request = new HttpRequestMessage(HttpMethod.Post,
                new Uri(endpoint, "pancake-handoff"))
            {
                Headers =
                {
                    Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Bearer", installation.Token)
                },
                Content = System.Net.Http.Json.JsonContent.Create(new
                {
                    installation_id = installation.Id, platform = "windows",
                    handoff = ticket
                })
            };
            using var response = await http.SendAsync(request);
            return response.StatusCode == System.Net.HttpStatusCode.OK &&
                (await response.Content.ReadFromJsonAsync<PurchaseReturnReply>())?.Accepted == true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Shared refresh path. It queries status when no key is stored and validates the stored key
    /// otherwise. After that it handles a late legacy entitlement, applies the provider-specific
    /// checks, and records the result. An exception leaves the saved record unchanged, except for
    /// the legacy settlement step.
    /// </summary>
    private async Task RefreshAsync(
        CancellationToken cancellationToken,
        bool pendingPancakeOnly)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // The pending-pancake overload returns quietly when no pancake activation is pending.
            if (pendingPancakeOnly && !AwaitingPancakeActivation)
                return;
            RequireReadableIdentity();
            var key = ReadProtectedKey();
            // A damaged stored key throws here rather than being sent to the server.
            if (HasProtectedKeyDamage(key)) throw new InvalidDataException("The protected Windows license key is damaged.");
            // While a pancake activation is pending, any old key is ignored so the status call can
            // deliver the new key.
            if (installation.AwaitingPancake) key = null;
            using var request = key is null
                ? new HttpRequestMessage(HttpMethod.Get,
                    new Uri(endpoint, "status?installation_id=" + Uri.EscapeDataString(installation.Id) + "&platform=windows&capability=" + StatusCapability))
                : RestoreRequest("validate", key, installation.LicenseInstanceID);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", installation.Token);
            using var response = await http.SendAsync(request, cancellationToken);
            // Any non-2xx reply throws HttpRequestException before the body is read.
            response.EnsureSuccessStatusCode();
            RequireEditionAwareBilling(response);
            var reply = await response.Content.ReadFromJsonAsync<StatusReply>(cancellationToken);
            // A missing body or a missing active field throws; after this line, reply is non-null.
            var active = reply?.Active ?? throw new InvalidDataException("Invalid license status");
            // Handles a server answer with the older entitlement contract while a Creem Live
            // checkout is pending locally. Only a bare, active reply on a record with no key,
            // instance or entitlement is accepted. PendingCreemLive is then cleared and status is
            // asked again under PancakeCapability.
            if (reply.EntitlementContract == "legacy-creem-v1" && installation.PendingCreemLive)
            {
                RequireCreemLiveProvider(reply);
                if (!active || !installation.AwaitingActivation || installation.AwaitingPancake ||
                    installation.CreemLiveEntitlement || key is not null ||
                    installation.LicenseInstanceID is not null || reply.LicenseKey is not null ||
                    reply.InstanceID is not null || reply.LicensePolicy is not null ||
                    reply.AdditionalStatusFields?.Count > 0)
                    throw new InvalidDataException("Invalid late legacy entitlement transition");
                // Saved before the recheck, so a failing recheck still leaves PendingCreemLive
                // cleared and later refreshes take the legacy path.
                var settled = installation with { PendingCreemLive = false };
                Save(settled);
                installation = settled;
                using var legacyRequest = new HttpRequestMessage(HttpMethod.Get,
                    new Uri(endpoint, "status?installation_id=" + Uri.EscapeDataString(installation.Id) + "&platform=windows&capability=" + PancakeCapability));
                legacyRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", installation.Token);
                using var legacyResponse = await http.SendAsync(legacyRequest, cancellationToken);
                legacyResponse.EnsureSuccessStatusCode();
                RequireEditionAwareBilling(legacyResponse);
                reply = await legacyResponse.Content.ReadFromJsonAsync<StatusReply>(cancellationToken);
                active = reply?.Active ?? throw new InvalidDataException("Invalid legacy status recheck");
                if (reply.LicenseKey is not null || reply.InstanceID is not null ||
                    reply.LicensePolicy is not null || reply.EntitlementContract is not null ||
                    reply.AdditionalStatusFields?.Count > 0)
                    throw new InvalidDataException("Legacy status recheck returned a different entitlement contract");
                // The markers must be both absent or exactly "creem" and "prod". Example: provider
                // "creem" with no mode passes the first test, fails the second and throws.
                if (active)
                {
                    var provider = ReadBillingMarker(reply.Provider);
                    var mode = ReadBillingMarker(reply.BillingMode);
                    if ((provider is not null || mode is not null) &&
                        (provider != "creem" || mode != "prod"))
                        throw new InvalidDataException("Legacy status recheck returned an ambiguous provider");
                }
            }
            bool pancake = IsPancake(reply);
            // The Creem Live rules apply when either local flag is set or when the reply names the
            // three-device policy.
            bool creemLive = installation.PendingCreemLive ||
                installation.CreemLiveEntitlement ||
                reply.LicensePolicy == CreemThreeDevicePolicy;
            if (creemLive)
            {
                RequireCreemLiveProvider(reply);
                // With no stored key the reply must deliver one. With a stored key it must not
                // echo it, and its instance must equal the stored one.
                if (active)
                    RequireCreemLiveFulfillment(
                        reply,
                        key is null,
                        key is null ? null : installation.LicenseInstanceID);
            }
            var policy = reply.LicensePolicy;
            if (policy is not null and not CreemThreeDevicePolicy)
                throw new InvalidDataException("Unexpected Creem Test license policy");
            // With a stored key, the provider implied by the reply must match the key's prefix. An
            // active pancake reply must keep the stored instance, and an inactive Creem Live reply
            // may omit the instance but not change it.
            if (key is not null)
            {
                RequireRestoreProvider(reply, pancake, key);
                if (active && pancake && reply.InstanceID != installation.LicenseInstanceID)
                    throw new InvalidDataException("Invalid license instance");
                if (creemLive && !active && reply.InstanceID is not null &&
                    reply.InstanceID != installation.LicenseInstanceID)
                    throw new InvalidDataException("Invalid inactive release Creem license instance");
            }
            else
            {
                // Pancake delivery: the key and the instance must both match their exact shapes
                // before the key is protected and recorded.
                if (active && pancake)
                {
                    if (reply.LicenseKey is not { } storeKey || !PancakeKey.IsMatch(storeKey) ||
                        reply.InstanceID is not { } storeInstance || !PancakeInstance.IsMatch(storeInstance))
                        throw new InvalidDataException("Invalid license status");
                    RecordVerification(true, true, ProtectKey(storeKey), storeInstance);
                    return;
                }
                // A non-pancake active reply that carries any delivery field must carry the
                // complete Creem Live set. The last argument then marks the saved record with
                // CreemLiveEntitlement.
                if (active && !pancake &&
                    (reply.LicenseKey is not null || reply.InstanceID is not null ||
                        reply.LicensePolicy is not null))
                {
                    if (reply.LicensePolicy != CreemThreeDevicePolicy ||
                        reply.LicenseKey is not { } liveKey || liveKey.Length is < 8 or > 256 ||
                        liveKey.IndexOfAny(['\0', '\r', '\n']) >= 0 || HasPancakePrefix(liveKey) ||
                        reply.InstanceID is not { } liveInstance || !LegacyInstance.IsMatch(liveInstance) ||
                        liveInstance.StartsWith("inst_pk_", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Invalid Creem Live license delivery");
                    RecordVerification(true, false, ProtectKey(liveKey), liveInstance, true);
                    return;
                }
                // Otherwise a non-pancake reply must be bare, and it cannot satisfy a record that
                // is waiting for a pancake activation.
                if (!pancake && (reply.LicenseKey is not null || reply.InstanceID is not null || installation.AwaitingPancake))
                    throw new InvalidDataException("Invalid license status");
            }
            // Plain status outcome. The null arguments keep the stored key and instance, and an
            // inactive result clears LastVerifiedAt and verifiedUtcTicks.
            RecordVerification(active, pancake, null, null,
                policy == CreemThreeDevicePolicy);
        }
        finally { gate.Release(); }
    }

    public async Task<bool> ActivateKeyAsync(string key, CancellationToken cancellationToken = default)
    {
        // A null key becomes "", which fails the length check and throws ArgumentException before
        // the gate is taken.
        key = key?.Trim() ?? "";
        if (key.Length is < 8 or > 256 || key.Contains('\n') || key.Contains('\r') ||
            (HasPancakePrefix(key) && !PancakeKey.IsMatch(key)))
            throw new ArgumentException("Enter a valid Windows license key.", nameof(key));
        await gate.WaitAsync(cancellationToken);
        try {
        // Protected before the request, so a protector failure stops activation before anything is
        // sent.
        var protectedKey = ProtectKey(key);
        using var request = RestoreRequest("activate", key, null);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer", installation.Token);
        using var response = await http.SendAsync(request, cancellationToken);
        // Only a 409 reply whose body has the code "activation_refused" gets the dedicated
        // exception. Other 409 replies fall through to EnsureSuccessStatusCode.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            RequireEditionAwareBilling(response);
            RestoreError? refused = null;
            // An unreadable 409 body is ignored so that the generic HTTP failure below reports it.
            try { refused = await response.Content.ReadFromJsonAsync<RestoreError>(cancellationToken); }
            catch (System.Text.Json.JsonException) { }
            if (refused?.Code == "activation_refused")
                throw new LicenseActivationRefusedException();
        }
        response.EnsureSuccessStatusCode();
        RequireEditionAwareBilling(response);
        var reply = await response.Content.ReadFromJsonAsync<StatusReply>(cancellationToken);
        var active = reply?.Active ?? throw new InvalidDataException("Invalid license response");
            bool pancake = IsPancake(reply);
            RequireRestoreProvider(reply, pancake, key);
            // An active non-pancake reply must either follow the three-device policy without
            // echoing the key, or declare the legacy contract with no policy.
            if (active && !pancake)
            {
                RequireCreemLiveProvider(reply);
                if (reply.LicensePolicy == CreemThreeDevicePolicy)
                    RequireCreemLiveFulfillment(reply, false);
                else if (reply.LicensePolicy is not null ||
                    reply.EntitlementContract != "legacy-creem-v1")
                    throw new InvalidDataException(
                        "New-capability legacy restore requires its explicit entitlement contract");
            }
            // An inactive key returns false without touching the saved state.
            if (!active)
                return false;
            var instanceID = reply.InstanceID;
            // The instance must be present and match the provider's shape, and a non-pancake
            // instance must not carry the pancake prefix.
            if (instanceID is null ||
                (pancake ? !PancakeInstance.IsMatch(instanceID) :
                    !LegacyInstance.IsMatch(instanceID) || instanceID.StartsWith("inst_pk_", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Invalid license instance");
            RecordVerification(true, pancake, protectedKey, instanceID,
                reply.LicensePolicy == CreemThreeDevicePolicy);
            return true;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The capability follows the key's prefix, not the installation flags. The request has no
    /// Authorization header, so callers add it.
    /// </summary>
    private HttpRequestMessage RestoreRequest(string action, string key, string? instanceID) =>
        new(HttpMethod.Post, new Uri(endpoint, "license-restore"))
        {
            Content = System.Net.Http.Json.JsonContent.Create(new
            {
                installation_id = installation.Id,
                platform = "windows",
                action,
                license_key = key,
                instance_id = instanceID,
                capability = HasPancakePrefix(key) ? PancakeCapability : CheckoutCapability
            })
        };

    /// <summary>
    /// Builds the next record. Null key and instance arguments keep the stored values. An active
    /// result stamps the time, adds a proof and clears the awaiting flags, while an inactive result
    /// keeps CreemLiveEntitlement as it was.
    /// </summary>
    private void RecordVerification(
        bool active,
        bool pancake,
        string? protectedKey = null,
        string? instanceID = null,
        bool requireCreemProof = false)
    {
        var saved = installation with
        {
            ProtectedLicenseKey = protectedKey ?? installation.ProtectedLicenseKey,
            LicenseInstanceID = instanceID ?? installation.LicenseInstanceID,
            LastVerifiedAt = active ? clock.GetUtcNow() : null,
            VerificationProof = null,
            PendingCreemLive = !active && installation.PendingCreemLive,
            CreemLiveEntitlement = active ? requireCreemProof : installation.CreemLiveEntitlement
        };
        if (active)
        {
            saved = saved with
            {
                VerificationProof = ProtectVerification(saved, pancake || requireCreemProof),
                AwaitingActivation = false,
                AwaitingPancake = false
            };
        }
        // Recovery overwrites the unreadable file only for an active result with both a key and an
        // instance. Before that, the file and its backup are copied to uniquely named files.
        if (identityRecoveryRequired)
        {
            if (!active || saved.ProtectedLicenseKey is null || saved.LicenseInstanceID is null)
                throw new InvalidDataException("Restore this installation with a valid Windows license key.");
            var backup = path + ".unreadable." + Guid.NewGuid().ToString("N");
            if (File.Exists(path)) File.Copy(path, backup, false);
            if (File.Exists(path + ".bak")) File.Copy(path + ".bak", backup + ".bak", false);
        }
        // For an inactive result the ticks are zeroed before Save, so a failed save still leaves
        // IsPurchased false. For an active result they are set after Save, so an unsaved
        // verification never grants access.
        if (!active) Volatile.Write(ref verifiedUtcTicks, 0);
        Save(saved);
        installation = saved;
        identityRecoveryRequired = false;
        if (active) Volatile.Write(ref verifiedUtcTicks, saved.LastVerifiedAt!.Value.UtcTicks);
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns null when the server reports an existing entitlement and returns the checkout URI
    /// otherwise. Only a URL result clears the stored key, instance and verification.
    /// </summary>
    public async Task<Uri?> BeginCheckoutAsync(
        string language = "en",
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            RequireReadableIdentity();
            using var request = new HttpRequestMessage(HttpMethod.Post,
                new Uri(endpoint, "checkout"))
            {
                Headers =
                {
                    Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Bearer", installation.Token)
                },
                Content = System.Net.Http.Json.JsonContent.Create(new
                {
                    installation_id = installation.Id,
                    platform = "windows",
                    language,
                    license_key = ReadProtectedKey(),
                    instance_id = installation.LicenseInstanceID,
                    capability = CheckoutCapability
                })
            };
            using var response = await http.SendAsync(request, cancellationToken);
            // Runs before EnsureSuccessStatusCode, so it sees non-success responses first.
            await BillingUpdateGuidance.ThrowIfRequiredAsync(response, cancellationToken);
            response.EnsureSuccessStatusCode();
            RequireEditionAwareBilling(response);
            var reply = await response.Content.ReadFromJsonAsync<CheckoutReply>(cancellationToken)
                ?? throw new InvalidDataException("Invalid checkout response");
            bool pancake = IsPancake(reply);
            if (!pancake)
            {
                RequireCreemLiveProvider(reply);
                // An active legacy entitlement needs no checkout and nothing is saved. It is
                // refused if the local record already expects Creem Live or if the reply carries
                // delivery fields.
                if (reply.Active == true && reply.EntitlementContract == "legacy-creem-v1")
                {
                    if (installation.PendingCreemLive || installation.CreemLiveEntitlement ||
                        reply.LicenseKey is not null || reply.InstanceID is not null ||
                        reply.LicensePolicy is not null || reply.CheckoutUrl is not null)
                        throw new InvalidDataException("Invalid legacy entitlement provenance");
                    return null;
                }
                if (reply.Active == true)
                    RequireCreemLiveFulfillment(reply, true);
            }
            if (reply.Active == true)
            {
                // For an active Creem Live reply the delivered key is not stored here. The record
                // is only marked pending, so a later refresh completes the activation.
                if (!pancake)
                {
                    var pendingCreem = installation with
                    {
                        AwaitingActivation = true,
                        AwaitingPancake = false,
                        PendingCreemLive = true
                    };
                    Save(pendingCreem);
                    installation = pendingCreem;
                }
                // Saves only when the record is not already waiting for a pancake activation,
                // which avoids a redundant write.
                if (pancake && (!installation.AwaitingPancake || !installation.AwaitingActivation))
                {
                    var pendingPancake = installation with
                    {
                        AwaitingActivation = true,
                        AwaitingPancake = true,
                        PendingCreemLive = false,
                        CreemLiveEntitlement = false
                    };
                    Save(pendingPancake);
                    installation = pendingPancake;
                }
                return null;
            }
            // The URL must be absolute and https, and it must match the provider's pattern;
            // anything else throws before any state changes.
            var address = reply.CheckoutUrl;
            if (address is null || !Uri.TryCreate(address, UriKind.Absolute, out var checkout) ||
                checkout.Scheme != Uri.UriSchemeHttps ||
                (pancake ? !IsAllowedPancakeCheckout(address, checkout) : !IsAllowedCreemLiveBridge(address)))
                throw new InvalidDataException("Unexpected checkout URL");
            // Clears the key, instance and proof and zeroes the ticks, so IsPurchased turns false
            // as soon as the user is sent to checkout.
            var awaiting = installation with
            {
                AwaitingActivation = true,
                AwaitingPancake = pancake,
                ProtectedLicenseKey = null,
                LicenseInstanceID = null,
                LastVerifiedAt = null,
                VerificationProof = null,
                PendingCreemLive = !pancake,
                CreemLiveEntitlement = false
            };
            Save(awaiting);
            Volatile.Write(ref verifiedUtcTicks, 0);
            installation = awaiting;
            return checkout;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Accepts either the fixed bridge prefix followed by an 84-character state, or the checkout
    /// host with a full-pattern match. The length test keeps longer strings from reaching the state
    /// regex.
    /// </summary>
    private static bool IsAllowedPancakeCheckout(string address, Uri parsed)
    {
        if (address.Length == PancakeBridgePrefix.Length + 84 &&
            address.StartsWith(PancakeBridgePrefix, StringComparison.Ordinal))
            return PancakeBridgeState.IsMatch(address[PancakeBridgePrefix.Length..]);
        return parsed.Host.Equals(PancakeCheckoutHost, StringComparison.OrdinalIgnoreCase) &&
            PancakeCheckout.IsMatch(address);
    }

    /// <summary>
    /// Polling starts in finally, so it also starts when the refresh throws; the exception still
    /// reaches the caller.
    /// </summary>
    public async Task RefreshPendingCheckoutAsync()
    {
        try { await RefreshAsync(); }
        finally { if (AwaitingActivation) StartPolling(); }
    }

    /// <summary>
    /// Examples: ("creem", null) is false; ("pancake", null) and (null, "prod") both throw, so a
    /// half-labelled reply is never treated as either provider.
    /// </summary>
    private static bool IsPancake(StatusReply reply)
        => (ReadBillingMarker(reply.Provider), ReadBillingMarker(reply.BillingMode)) switch
        {
            ("pancake", "prod") => true,
            (null, null) => false,
            ("creem", "prod" or null) => false,
            _ => throw new InvalidDataException("Unexpected billing provider or mode")
        };

    /// <summary>
    /// Undefined means the property was absent. A JSON null has the kind Null and therefore throws,
    /// along with numbers and objects.
    /// </summary>
    private static string? ReadBillingMarker(System.Text.Json.JsonElement value)
        => value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Undefined => null,
            System.Text.Json.JsonValueKind.String => value.GetString(),
            _ => throw new InvalidDataException("Unexpected billing provider or mode")
        };

    /// <summary>
    /// Case-insensitive, so "klp-w-..." also counts as a pancake key here, although PancakeKey
    /// later rejects it.
    /// </summary>
    private static bool HasPancakePrefix(string key)
        => key.StartsWith("KLP-", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("KLPT-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pancake replies may not carry a policy, and other replies may carry only the three-device
    /// policy. The provider must agree with the key's prefix, and an echoed key must equal the key
    /// that was sent.
    /// </summary>
    private static void RequireRestoreProvider(StatusReply reply, bool pancake, string key)
    {
        if (reply.LicensePolicy is { } policy && (pancake || policy != CreemThreeDevicePolicy))
            throw new InvalidDataException("Unexpected Creem Live license policy");
        if (pancake != HasPancakePrefix(key) || (pancake && !PancakeKey.IsMatch(key)) ||
            (reply.LicenseKey is not null && reply.LicenseKey != key))
            throw new InvalidDataException("Unexpected license provider or code");
    }

    private static void RequireEditionAwareBilling(HttpResponseMessage response)
    {
        // Requires exactly one header value, "2". A missing header, several values or any other
        // value throws BillingUnavailableException.
        if (!response.Headers.TryGetValues("X-Torlevio-Billing-Version", out var values) ||
            !values.SequenceEqual(["2"]))
            throw new BillingUnavailableException();
    }

    /// <summary>
    /// Does not take the gate. It returns false during identity recovery, on HTTP failures, and on
    /// timeouts or cancellation. Other exceptions, and non-success statuses turned into false, do
    /// not change any state.
    /// </summary>
    public async Task<bool> ReportTelemetryAsync(
        IReadOnlyList<TelemetryEvent> events,
        long sessionID,
        string version,
        long? firstLaunchMilliseconds = null,
        CancellationToken cancellationToken = default)
    {
        if (identityRecoveryRequired) return false;
        using var request = new HttpRequestMessage(
            HttpMethod.Post, new Uri(endpoint, "telemetry"))
        {
            Headers =
            {
                Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", installation.Token)
            },
            Content = System.Net.Http.Json.JsonContent.Create(new
            {
                installation_id = installation.Id,
                platform = "windows",
                session_id = sessionID,
                version,
                first_launch_timestamp_ms = firstLaunchMilliseconds,
                events = events.Select(item =>
                {
                    // A null OccurredAt gives a null timestamp. Parameters are added only when
                    // present, after passing through TelemetryParameters.Safe.
                    var fields = new Dictionary<string, object?>
                    {
                        ["id"] = item.ID,
                        ["name"] = item.Name,
                        ["access_state"] = item.AccessState,
                        ["timestamp_ms"] = item.OccurredAt?.ToUnixTimeMilliseconds()
                    };
                    if (item.Parameters is not null)
                        fields["parameters"] = TelemetryParameters.Safe(item.Parameters);
                    return fields;
                }).ToArray()
            })
        };
        try
        {
            using var response = await http.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    public void EnsurePancakeActivationPolling()
    {
        // `polling?.IsCancellationRequested != false` is true when there is no loop yet, or when
        // the last one was cancelled or outlived its 30-minute window.
        if (AwaitingPancakeActivation && polling?.IsCancellationRequested != false)
            StartPolling();
    }

    public void StartPolling()
    {
        // The previous loop is cancelled before its source is disposed, so at most one loop
        // started here keeps polling.
        polling?.Cancel();
        polling?.Dispose();
        polling = new CancellationTokenSource(PollingWindow);
        var token = polling.Token;
        _ = Task.Run(async () =>
        {
            int attempt = 0;
            // Stops once the record is purchased and no longer awaiting activation, or when the
            // token fires.
            while (!token.IsCancellationRequested && (AwaitingActivation || !IsPurchased))
            {
                try
                {
                    // Attempts 0 to 23 wait 5 seconds, about two minutes in total, and later
                    // attempts wait 30 seconds.
                    await Task.Delay(attempt < 24 ? 5000 : 30000, token);
                    await RefreshAsync(token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException) { break; }
                catch (Exception exception) when (
                    exception is HttpRequestException or System.Text.Json.JsonException or IOException or InvalidDataException
                        or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { }
                attempt++;
            }
        }, token);
    }

    /// <summary>
    /// The primary file is tried first. A record recovered from the backup, or one whose plain
    /// token was just protected, is written back through Save. Files that exist but cannot be read
    /// throw.
    /// </summary>
    private Installation? Load()
    {
        var saved = TryRead(path, out var migrated);
        if (saved is null)
        {
            saved = TryRead(path + ".bak", out migrated);
            if (saved is not null) migrated = true;
        }
        if (saved is not null)
        {
            if (migrated) Save(saved);
            return saved;
        }
        if (File.Exists(path) || File.Exists(path + ".bak"))
            throw new InvalidDataException(
                "The Torlevio license file is damaged. Contact support@store.example with your order ID.");
        return null;
    }

    /// <summary>
    /// Returns null instead of throwing on I/O, JSON, Base64 or protector failures, an id that is
    /// not a "D"-format GUID, a token bound to another id, or a token shorter than 40 characters.
    /// </summary>
    private Installation? TryRead(string filename, out bool migrated)
    {
        migrated = false;
        try
        {
            var saved = System.Text.Json.JsonSerializer.Deserialize<Installation>(File.ReadAllText(filename));
            if (saved is null || !Guid.TryParseExact(saved.Id, "D", out _)) return null;
            if (!string.IsNullOrEmpty(saved.ProtectedToken))
            {
                var payload = protector.Unprotect(Convert.FromBase64String(saved.ProtectedToken));
                try
                {
                    var text = System.Text.Encoding.UTF8.GetString(payload);
                    var prefix = $"Torlevio.Windows.Installation|{saved.Id}|";
                    if (!text.StartsWith(prefix, StringComparison.Ordinal)) return null;
                    // The prefix ties the protected token to this record's id, so a protected
                    // token copied from another record is rejected.
                    saved.Token = text[prefix.Length..];
                }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
            }
            else
            {
                // A plain token from the older "Token" JSON field is accepted and protected, and
                // migrated tells Load to rewrite the file.
                saved.Token = saved.LegacyToken ?? "";
                if (saved.Token.Length < 40) return null;
                saved.ProtectedToken = ProtectToken(saved.Id, saved.Token);
                migrated = true;
            }
            return saved.Token.Length >= 40 ? saved : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            System.Text.Json.JsonException or FormatException or System.Security.Cryptography.CryptographicException)
        { return null; }
    }

    private void RequireReadableIdentity()
    {
        if (identityRecoveryRequired)
            throw new InvalidDataException("Restore this installation with a valid Windows license key.");
    }

    private Installation Create(bool persist = true)
    {
        var created = new Installation
        {
            Id = Guid.NewGuid().ToString("D"),
            Token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_')
        };
        created.ProtectedToken = ProtectToken(created.Id, created.Token);
        if (persist) Save(created);
        return created;
    }

    private string ProtectToken(string id, string token)
        => ProtectPayload($"Torlevio.Windows.Installation|{id}|{token}");

    private void Save(Installation candidate)
    {
        // Clearing LegacyToken keeps the plain token out of the file, because that property is
        // skipped when null.
        candidate.LegacyToken = null;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var backup = path + ".bak";
        if (Directory.Exists(backup))
            throw new IOException("The license backup path is unavailable.");
        // The staged, previous and staged-backup names share a fresh GUID, so concurrent or
        // leftover files do not collide.
        var stagedPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var stagedBackup = stagedPath + ".bak";
        var previous = stagedPath + ".previous";
        bool replacing = File.Exists(path);
        try
        {
            using (var staged = new FileStream(
                stagedPath, FileMode.CreateNew, FileAccess.Write))
            {
                System.Text.Json.JsonSerializer.Serialize(staged, candidate);
                // Flush(true) pushes the data to disk before the staged file replaces the live
                // one.
                staged.Flush(true);
            }
            File.Copy(stagedPath, stagedBackup);
            // File.Replace keeps the old primary as "previous", so it can be restored if the
            // backup step fails.
            if (replacing)
                File.Replace(stagedPath, path, previous);
            else
                File.Move(stagedPath, path);
            try
            {
                File.Move(stagedBackup, backup, true);
            }
            catch
            {
                // Rolls the primary back, or removes a newly created one, so the primary and its
                // backup do not diverge, then rethrows.
                if (replacing)
                    File.Move(previous, path, true);
                else
                    File.Delete(path);
                throw;
            }
            DeleteStagedFile(previous);
        }
        finally
        {
            DeleteStagedFile(stagedPath);
            DeleteStagedFile(stagedBackup);
        }
    }

    /// <summary>
    /// Cleanup failures are ignored so they cannot hide the outcome of the save.
    /// </summary>
    private static void DeleteStagedFile(string filename)
    {
        try { File.Delete(filename); }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Trusts the saved time only if the proof decrypts to exactly the payload recomputed from the
    /// current record. Changing the id, token, time, key, instance or Creem flag makes it return 0.
    /// </summary>
    private long RestoreVerifiedTicks(Installation saved)
    {
        if (saved.LastVerifiedAt is not { } verifiedAt ||
            saved.VerificationProof is not { } proof ||
            (!OperatingSystem.IsWindows() && protector is WindowsLicenseSecretProtector)) return 0;
        try
        {
            var payload = protector.Unprotect(Convert.FromBase64String(proof));
            try
            {
                return System.Text.Encoding.UTF8.GetString(payload) == VerificationPayload(saved)
                    ? verifiedAt.UtcTicks : 0;
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
        }
        catch (Exception exception) when (exception is FormatException or
            System.Security.Cryptography.CryptographicException) { return 0; }
    }

    /// <summary>
    /// The plaintext includes the id and token, so a protected key copied into another installation
    /// fails the prefix check in ReadProtectedKey.
    /// </summary>
    private string ProtectKey(string key)
        => ProtectPayload($"Torlevio.Windows.Key|{installation.Id}|{installation.Token}|{key}");

    private string ProtectPayload(string payload)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(payload);
        try
        {
            var protectedBytes = protector.Protect(bytes);
            // An empty result is treated as a protector failure rather than stored as an empty key
            // or proof.
            if (protectedBytes.Length == 0)
                throw new System.Security.Cryptography.CryptographicException("Windows protected storage returned no data.");
            return Convert.ToBase64String(protectedBytes);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    private string? ReadProtectedKey()
    {
        var protectedKey = installation.ProtectedLicenseKey;
        if (protectedKey is null) return null;
        try
        {
            var payload = protector.Unprotect(Convert.FromBase64String(protectedKey));
            try
            {
                var text = System.Text.Encoding.UTF8.GetString(payload);
                var prefix = $"Torlevio.Windows.Key|{installation.Id}|{installation.Token}|";
                // Returns null for a prefix from another id or token, or for an empty key.
                return text.StartsWith(prefix, StringComparison.Ordinal) && text.Length > prefix.Length ? text[prefix.Length..] : null;
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
        }
        catch (Exception exception) when (exception is FormatException or
            System.Security.Cryptography.CryptographicException) { return null; }
    }

    private bool HasProtectedKeyDamage()
        => HasProtectedKeyDamage(ReadProtectedKey());

    /// <summary>
    /// A key without an instance, an instance without a key, or an unreadable key counts as damage.
    /// Example: a non-pancake key with an "inst_pk_" instance is damaged, and so is a pancake key
    /// whose instance lacks that prefix.
    /// </summary>
    private bool HasProtectedKeyDamage(string? key)
    {
        var instanceID = installation.LicenseInstanceID;
        if (installation.ProtectedLicenseKey is null && instanceID is null) return false;
        if (key is null || string.IsNullOrWhiteSpace(instanceID))
            return true;
        return HasPancakePrefix(key)
            ? !PancakeKey.IsMatch(key) || !PancakeInstance.IsMatch(instanceID)
            : instanceID.StartsWith("inst_pk_", StringComparison.OrdinalIgnoreCase);
    }

    private string? ProtectVerification(Installation saved, bool required)
    {
        // When no proof is required, the default protector off Windows simply yields no proof
        // instead of failing.
        if (!required && !OperatingSystem.IsWindows() && protector is WindowsLicenseSecretProtector)
            return null;
        try { return ProtectPayload(VerificationPayload(saved)); }
        catch (System.Security.Cryptography.CryptographicException) when (!required) { return null; }
    }

    private static string VerificationPayload(Installation saved)
    {
        // Example: an empty LastVerifiedAt leaves the final segment empty. The protected key is
        // ciphertext, so the proof is bound to those exact stored bytes.
        var payload = $"Torlevio.Windows|{saved.Id}|{saved.Token}|{saved.LastVerifiedAt?.UtcTicks}";
        if (saved.CreemLiveEntitlement) payload += "|" + CheckoutCapability;
        return saved.ProtectedLicenseKey is null && saved.LicenseInstanceID is null
            ? payload : $"{payload}|{saved.ProtectedLicenseKey}|{saved.LicenseInstanceID}";
    }

    /// <summary>
    /// Also disposes the HttpClient, including one passed in by the caller.
    /// </summary>
    public void Dispose() { polling?.Cancel(); polling?.Dispose(); gate.Dispose(); http.Dispose(); }

    /// <summary>
    /// Persisted form of the installation. The plain Token is never serialized, and LegacyToken
    /// only reads the older "Token" field. Flags that are false are omitted when written.
    /// </summary>
    private sealed record Installation
    {
        public string Id { get; set; } = "";
        [System.Text.Json.Serialization.JsonIgnore] public string Token { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("Token")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? LegacyToken { get; set; }
        public string? ProtectedToken { get; set; }
        public DateTimeOffset? LastVerifiedAt { get; set; }
        public string? VerificationProof { get; set; }
        public bool AwaitingActivation { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        public bool AwaitingPancake { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        public bool PendingCreemLive { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        public bool CreemLiveEntitlement { get; set; }
        public string? ProtectedLicenseKey { get; set; }
        public string? LicenseInstanceID { get; set; }
    }

    /// <summary>
    /// ReadFromJsonAsync uses web defaults, so Active and Provider bind case-insensitively to
    /// fields such as "active". Unknown fields land in AdditionalStatusFields, and the legacy
    /// checks reject them.
    /// </summary>
    private class StatusReply
    {
        public bool? Active { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("entitlement_contract")]
        public string? EntitlementContract { get; set; }
        [System.Text.Json.Serialization.JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalStatusFields { get; set; }
        /// <summary>
        /// Kept as JsonElement so an absent marker can be told apart from a JSON null or a
        /// non-string value.
        /// </summary>
        public System.Text.Json.JsonElement Provider { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("billing_mode")]
        public System.Text.Json.JsonElement BillingMode { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("license_key")]
        public string? LicenseKey { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("instance_id")]
        public string? InstanceID { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("license_policy")]
        public string? LicensePolicy { get; set; }
    }

    private sealed class RestoreError
    {
        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public string? Code { get; set; }
    }

    private sealed record PurchaseReturnReply(bool Accepted);

    /// <summary>
    /// Derives from StatusReply so that IsPancake and the Require helpers can validate checkout and
    /// handoff replies too.
    /// </summary>
    private sealed class CheckoutReply : StatusReply
    {
        [System.Text.Json.Serialization.JsonPropertyName("checkout_url")]
        public string? CheckoutUrl { get; set; }
    }

}
