using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using OdooStandIn;

namespace VellaVio.Tests;

/// <summary>Inicia el stand-in del servidor Odoo en este proceso, en un puerto libre de 127.0.0.1.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the server choose a free port, so Url is read back from the bound address
        // afterwards.
        _app = StandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Url = _app.Urls.Single();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

public class ServerTests : IClassFixture<StandInFixture>
{
    private readonly StandInFixture _server;

    public ServerTests(StandInFixture server) => _server = server;

    private ApiClient Client(string token = "main") => new(new AppConfig { ServerUrl = _server.Url, KioskToken = token });

    private static string ClosedUrl()
    {
        // Binds a free loopback port and releases it at once, which gives a URL where nothing
        // listens.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    [Fact]
    public async Task Resolve_BareHost_FallsBackToHttpAndSaves()
    {
        // Stripping the scheme leaves host:port, so resolution must fall back from https to http,
        // and BaseUrl ends up as the http URL.
        var bare = _server.Url.Replace("http://", "");
        var cfg = new AppConfig { ServerUrl = bare };
        using var api = new ApiClient(cfg);

        Assert.True(await api.ResolveEndpointAsync());

        Assert.Equal(_server.Url, api.BaseUrl);
        var saved = AppConfig.Load();
        Assert.Equal(_server.Url, saved.ResolvedBaseUrl);
        // A plain http endpoint must leave AllowInvalidCert off in the saved config.
        Assert.False(saved.AllowInvalidCert);
        cfg.ServerUrl = "otro.example";
        // After clearing, BaseUrl ignores the saved resolution and is built from the new ServerUrl
        // with https prefixed.
        api.ClearResolution();
        Assert.Equal("https://otro.example", api.BaseUrl);
    }

    [Fact]
    public async Task Resolve_FailsWhenEmptyOrNothingListens()
    {
        using var empty = new ApiClient(new AppConfig());
        Assert.False(await empty.ResolveEndpointAsync());
        // A bare host on a port with no listener gives false instead of throwing.
        using var closed = new ApiClient(new AppConfig { ServerUrl = ClosedUrl().Replace("http://", "") });
        Assert.False(await closed.ResolveEndpointAsync());
    }

    [Fact]
    public async Task Resolve_SelfSignedCertOnlyWhenAllowed()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day back to a day ahead, so the certificate is current but signed by no
        // trusted authority.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pfx");
        // The same password protects the PFX and is passed to Kestrel through the command-line
        // configuration below.
        File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, "prueba"));
        await using var https = StandIn.Build(["--urls", "https://127.0.0.1:0",
            "--Kestrel:Certificates:Default:Path=" + pfx, "--Kestrel:Certificates:Default:Password=prueba"]);
        await https.StartAsync();

        var cfg = new AppConfig { ServerUrl = https.Urls.Single() };
        using var strict = new ApiClient(cfg);
        // With AllowInvalidCert false, the untrusted certificate makes resolution fail, and the
        // flag stays off.
        Assert.False(await strict.ResolveEndpointAsync());
        Assert.False(cfg.AllowInvalidCert);

        cfg.AllowInvalidCert = true;
        using var allowed = new ApiClient(cfg);
        Assert.True(await allowed.ResolveEndpointAsync());
        // Resolution that succeeds with the flag on writes it to the saved config.
        Assert.True(AppConfig.Load().AllowInvalidCert);
    }

    [Fact]
    public async Task License_IsRefusedWithTheReason()
    {
        using var api = Client();
        var refused = await api.ValidateLicenseAsync();
        Assert.False(refused.Authorized);
        Assert.Equal("invalid_token", refused.Error);
        Assert.Contains("no está autorizado", refused.FriendlyMessage);
        Assert.Contains("rechazó la licencia", refused.TechnicalMessage);

        // Under an unmapped path prefix, the license route is absent; the client reports
        // module_missing and names the license module.
        using var noModule = new ApiClient(new AppConfig { ServerUrl = _server.Url + "/sin-modulo" });
        var missing = await noModule.ValidateLicenseAsync();
        Assert.Equal("module_missing", missing.Error);
        Assert.Contains("velvonor_mobile_license", missing.TechnicalMessage);

        // A refused connection becomes the network error, with a fixed friendly message.
        using var offline = new ApiClient(new AppConfig { ServerUrl = ClosedUrl() });
        var network = await offline.ValidateLicenseAsync();
        Assert.False(network.Authorized);
        Assert.Equal("network", network.Error);
        Assert.Equal("Sin conexión con el servidor.", network.FriendlyMessage);
    }

    [Fact]
    public async Task InitCurrency_FormatsLookedUpPrice()
    {
        using var api = Client();
        var init = await api.InitAsync();
        var found = await api.LookupAsync("7501234500011", "barcode");

        var currency = CurrencyInfo.FromConfig(init!["config"]!["currency"]);
        Assert.Equal("$ 1,250.50", currency.Format(found!["product"]!["price"]!.GetValue<double>()));
        Assert.False(string.IsNullOrEmpty(init["server_time"]!.GetValue<string>()));
    }

    /// <summary>
    /// Barcode mode matches the barcode or internal code exactly, while name mode matches a
    /// case-insensitive substring. So Leche in barcode mode finds nothing, and expectedId 0 means
    /// not found.
    /// </summary>
    [Theory]
    [InlineData("7501234500042", "barcode", 4)]
    [InlineData("LEC-1000", "barcode", 4)]
    [InlineData("leche", "name", 4)]
    [InlineData("Leche", "barcode", 0)]
    public async Task Lookup_ByBarcodeCodeOrName(string query, string mode, int expectedId)
    {
        using var api = Client();
        var res = await api.LookupAsync(query, mode);

        Assert.Equal(expectedId > 0, res!["found"]!.GetValue<bool>());
        if (expectedId > 0)
        {
            Assert.Equal(expectedId, res["product"]!["id"]!.GetValue<int>());
            Assert.Equal("Leche entera 1 L", res["product"]!["name"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task ServerErrors_MapToExceptions()
    {
        using var wrongToken = Client("otro");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => wrongToken.InitAsync());
        Assert.Equal("Token de kiosco inválido o vacío.", ex.Message);

        using var api = Client();
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => api.ProductAsync(999));
        Assert.Contains("999", unknown.Message);

        using var noModule = new ApiClient(new AppConfig { ServerUrl = _server.Url + "/sin-modulo" });
        // A kiosk route under a missing path throws EndpointMissingException instead of returning
        // a result.
        await Assert.ThrowsAsync<EndpointMissingException>(() => noModule.LookupAsync("x", "name"));
    }

    [Fact]
    public async Task Suggest_GivesShortListWithConfig()
    {
        using var api = Client();
        var res = await api.SuggestAsync("caf");

        var items = res!["items"]!.AsArray();
        // Only products 1 and 2 match caf in name or code; items keep catalog order, capped at
        // eight.
        Assert.Equal([1, 2], items.Select(i => i!["id"]!.GetValue<int>()));
        Assert.Equal("CAF-500", items[0]!["code"]!.GetValue<string>());
        Assert.Equal("$", res["config"]!["currency"]!["symbol"]!.GetValue<string>());
    }

    [Fact]
    public async Task Product_GivesProductById()
    {
        using var api = Client();
        var res = await api.ProductAsync(3);

        Assert.Equal("AZU-1000", res!["product"]!["code"]!.GetValue<string>());
        Assert.Equal(89.9, res["product"]!["price"]!.GetValue<double>());
    }

    [Fact]
    public async Task Updates_SinceLastSync()
    {
        using var api = Client();
        // Products whose write_date sorts after the timestamp as text are 2 and 4, and asking for
        // id 2 also returns its full record.
        var res = await api.UpdatesAsync("2026-11-15 00:00:00", 2);

        Assert.Equal([2, 4], res!["changed_ids"]!.AsArray().Select(i => i!.GetValue<int>()));
        Assert.Equal(2, res["product"]!["id"]!.GetValue<int>());
        Assert.False(string.IsNullOrEmpty(res["server_time"]!.GetValue<string>()));

        var unchanged = await api.UpdatesAsync("2026-11-15 00:00:00", 1);
        // Product 1 is not among the changed ids, so no record comes back for it.
        Assert.Null(unchanged!["product"]);
        // An empty last_sync sorts before every write_date, so all five catalog products count as
        // changed.
        var all = await api.UpdatesAsync("", 0);
        Assert.Equal(5, all!["changed_ids"]!.AsArray().Count);
    }

    [Fact]
    public async Task GetImage_DownloadsProductImage()
    {
        using var api = Client();
        var product = await api.ProductAsync(1);

        var bytes = await api.GetImageAsync(product!["product"]!["image_url"]!.GetValue<string>());
        // Only the first four bytes are compared, against the start of the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes![..4]);
        // An empty URL and an unknown product id both give null instead of throwing.
        Assert.Null(await api.GetImageAsync(""));
        Assert.Null(await api.GetImageAsync("/web/image/product.product/999/image_512"));
    }
}
