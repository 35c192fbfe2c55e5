// Stand-in for the billing/licence API at https://store.example/api/billing/, which cannot be had here.
// The program never uses it: DirectLicense only accepts its production endpoint, and the stand-in is reached
// only through the HttpClient a test passes: new DirectLicense(path, new HttpClient(standIn)).
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Torlevio.Stubs;

public sealed class BillingStandIn : HttpMessageHandler
{
    private const string Root = "https://store.example/api/billing/";
    private const string CheckoutPrefix = "https://store.example/creem-live/checkout/";
    private const string Policy = "creem-three-device-live-v1";
    private readonly Dictionary<string, Installation> installations = new();

    private sealed class Installation(string token)
    {
        public string Token { get; } = token;
        // Checkout id -> purchase-return ticket, set once the checkout is paid.
        public Dictionary<string, string?> Checkouts { get; } = new();
        public string? LicenseKey { get; set; }
        public string? InstanceID { get; set; }
        public List<string> Events { get; } = new();
    }

    public IReadOnlyList<string> TelemetryEventNames
    {
        get { lock (installations) return installations.Values.SelectMany(item => item.Events).ToList(); }
    }

    public string MarkCheckoutPaid(string checkoutAddress)
    {
        lock (installations)
        {
            var id = checkoutAddress.StartsWith(CheckoutPrefix, StringComparison.Ordinal)
                ? checkoutAddress[CheckoutPrefix.Length..] : "";
            var owner = installations.Values.Single(item => item.Checkouts.ContainsKey(id));
            var ticket = $"crl1.{id}.{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds():D13}.{Hex(32)}";
            owner.Checkouts[id] = ticket;
            owner.LicenseKey ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            owner.InstanceID ??= "inst_" + Hex(16);
            return "torlevio-windows://creem-purchase-complete?ticket=" + ticket;
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var address = request.RequestUri!.GetLeftPart(UriPartial.Path);
        var name = address.StartsWith(Root, StringComparison.Ordinal) ? address[Root.Length..] : "";
        var body = request.Content is null ? new JsonObject()
            : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken))!.AsObject();
        var id = request.Method == HttpMethod.Get
            ? System.Web.HttpUtility.ParseQueryString(request.RequestUri.Query)["installation_id"]
            : (string?)body["installation_id"];
        if (id is null)
            return Reply(HttpStatusCode.BadRequest);
        if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } token })
            return Reply(HttpStatusCode.Unauthorized);
        lock (installations)
        {
            if (!installations.TryGetValue(id, out var installation))
                installations[id] = installation = new Installation(token);
            else if (installation.Token != token)
                return Reply(HttpStatusCode.Unauthorized);
            return (request.Method.Method, name) switch
            {
                ("GET", "status") => Status(installation),
                ("POST", "license-restore") => Restore(installation, body),
                // An installation that holds a paid licence is answered as its status is.
                ("POST", "checkout") => installation.LicenseKey is null ? Checkout(installation) : Status(installation),
                ("POST", "creem-live-handoff") => Handoff(installation, (string?)body["handoff"]),
                ("POST", "telemetry") => Telemetry(installation, body),
                // No Pancake checkout is ever handed out, so no Pancake ticket is known.
                _ => Reply(HttpStatusCode.NotFound)
            };
        }
    }

    private static HttpResponseMessage Status(Installation installation) => installation.LicenseKey is null
        ? Unpaid()
        : Reply(HttpStatusCode.OK, new
        {
            active = true, provider = "creem", billing_mode = "prod", license_policy = Policy,
            license_key = installation.LicenseKey, instance_id = installation.InstanceID
        });

    private static HttpResponseMessage Restore(Installation installation, JsonObject body)
    {
        switch ((string?)body["action"])
        {
            case "activate":
                return Reply(HttpStatusCode.Conflict, new { code = "activation_refused" });
            case "validate":
                if (installation.LicenseKey is null || (string?)body["license_key"] != installation.LicenseKey ||
                    (string?)body["instance_id"] != installation.InstanceID)
                    return Unpaid();
                return Reply(HttpStatusCode.OK, new
                {
                    active = true, provider = "creem", billing_mode = "prod", license_policy = Policy,
                    instance_id = installation.InstanceID
                });
            default:
                return Reply(HttpStatusCode.BadRequest);
        }
    }

    private static HttpResponseMessage Checkout(Installation installation)
    {
        var id = Hex(32);
        installation.Checkouts[id] = null;
        return Reply(HttpStatusCode.OK, new
        {
            active = false, provider = "creem", billing_mode = "prod", checkout_url = CheckoutPrefix + id
        });
    }

    private static HttpResponseMessage Handoff(Installation installation, string? ticket)
        => ticket is not null && installation.Checkouts.ContainsValue(ticket)
            ? Reply(HttpStatusCode.OK, new { active = true, provider = "creem", billing_mode = "prod" })
            : Reply(HttpStatusCode.NotFound);

    private static HttpResponseMessage Telemetry(Installation installation, JsonObject body)
    {
        installation.Events.AddRange(body["events"]!.AsArray().Select(item => (string)item!["name"]!));
        return Reply(HttpStatusCode.OK);
    }

    private static HttpResponseMessage Unpaid()
        => Reply(HttpStatusCode.OK, new { active = false, provider = "creem", billing_mode = "prod" });

    private static HttpResponseMessage Reply(HttpStatusCode status, object? body = null)
    {
        var response = new HttpResponseMessage(status);
        response.Headers.Add("X-Torlevio-Billing-Version", "2");
        if (body is not null)
            response.Content = JsonContent.Create(body);
        return response;
    }

    private static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
}
