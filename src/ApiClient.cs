/*
 * Sends JSON-RPC 2.0 POSTs to an Odoo server for licence checks and product lookups, and downloads
 * product images. The URL every request uses comes from the saved resolved base URL, or else from
 * the raw ServerUrl. ResolveEndpointAsync probes https and then http candidates with throwaway
 * clients; it writes the first one that answers, and the certificate policy that worked, back into
 * the shared AppConfig, saves it and rebuilds the HttpClient. All RPC methods go through RpcAsync,
 * which turns a 404 and a JSON-RPC error member into distinct exceptions; ValidateLicenseAsync
 * maps those to LicenseResult codes. CurrencyInfo formats amounts using currency settings sent by
 * the server.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VellaVio;

/// <summary>Resultado de la validación de licencia.</summary>
public sealed class LicenseResult
{
    public bool Authorized;
    /// <summary>
    /// Empty when authorized, otherwise a code such as "network", "module_missing", "invalid_token"
    /// or whatever string the server returned; FriendlyMessage only tells "network" apart from
    /// everything else.
    /// </summary>
    public string Error = "";

    /// <summary>Mensaje seguro para mostrar al cliente (NO revela el token requerido).</summary>
    public string FriendlyMessage => Error == "network"
        ? "Sin conexión con el servidor."
        : "Este sistema no está autorizado para usar el consultor VELVONOR.\n" +
          "Comuníquese con PELSATIX para activarlo.";

    /// <summary>Detalle técnico solo para log/diagnóstico.</summary>
    public string TechnicalMessage => Error switch
    {
        "module_missing" => "El servidor no tiene disponible el servicio de licencia VELVONOR (módulo velvonor_mobile_license faltante o sin actualizar; requiere v11.0.1.1.0+ y reinicio).",
        "license_not_configured" => "El servidor tiene el módulo de licencia sin token configurado (Ajustes de Odoo).",
        "invalid_token" => "El servidor rechazó la licencia de la aplicación (token distinto al estándar VELVONOR).",
        "network" => "Sin conexión con el servidor.",
        _ => Error,
    };
}

/// <summary>Cliente de las rutas auth='public' JSON-RPC de Odoo.</summary>
public sealed class ApiClient : IDisposable
{
    // Token de licencia FIJO compilado en el .exe. NUNCA se edita desde la GUI ni la config.
    private const string LicenseToken = "YOUR_LICENSE_TOKEN";
    /// <summary>
    /// The caller's instance, kept by reference, so ApplyResolution's changes and saves are visible
    /// to anyone else holding the same AppConfig.
    /// </summary>
    private readonly AppConfig _cfg;
    /// <summary>
    /// Replaced on every Rebuild, so nothing outside this class should keep a reference to it.
    /// </summary>
    private HttpClient _http;
    /// <summary>
    /// Incremented atomically per call so each JSON-RPC request carries a distinct id, starting at
    /// 1.
    /// </summary>
    private int _rpcId;

    public ApiClient(AppConfig cfg)
    {
        _cfg = cfg;
        // _http is only ever assigned in Rebuild, so it must run here before any request method is
        // used.
        Rebuild();
    }

    /// <summary>Recrea el HttpClient (necesario tras cambiar la política TLS propia).</summary>
    public void Rebuild()
    {
        // Null on the first call from the constructor; later calls release the previous client
        // before building its replacement.
        _http?.Dispose();
        var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        // AllowInvalidCert is read only here, so a change to it takes effect only after another
        // Rebuild, which ApplyResolution performs.
        if (_cfg.AllowInvalidCert)
        {
            // Solo cuando explícitamente se autoriza un certificado propio (sis/SmarterASP).
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        }
        // When the 15 s timeout expires, HttpClient throws TaskCanceledException, which
        // ValidateLicenseAsync reports as "network".
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
    }

    public string BaseUrl
    {
        get
        {
            // A resolved URL from a successful probe takes precedence over whatever the user
            // typed.
            if (!string.IsNullOrWhiteSpace(_cfg.ResolvedBaseUrl))
            {
                return _cfg.ResolvedBaseUrl.TrimEnd('/');
            }
            var s = (_cfg.ServerUrl ?? "").Trim().TrimEnd('/');
            if (s.Length > 0 && !s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                s = "https://" + s;   // dominio suelto: por defecto HTTPS
            }
            return s;
        }
    }

    /// <summary>
    /// Resuelve la base URL: HTTPS primero; si no responde (ni un 404: cualquier
    /// respuesta cuenta) prueba HTTP; si falla el TLS y la config ya autoriza un
    /// certificado propio (autofirmado de sis/SmarterASP), reintenta aceptándolo. Persiste lo encontrado.
    /// </summary>
    public async Task<bool> ResolveEndpointAsync(CancellationToken ct = default)
    {
        var raw = (_cfg.ServerUrl ?? "").Trim().TrimEnd('/');
        // Without a server there is nothing to probe, and the config is left untouched.
        if (raw.Length == 0)
        {
            return false;
        }
        // An explicit scheme is tried alone; a bare host tries https before http, so http is
        // chosen only when https gives no response at all.
        var candidates = new List<string>();
        if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            candidates.Add(raw);
        }
        else
        {
            candidates.Add("https://" + raw);
            candidates.Add("http://" + raw);
        }
        foreach (var candidate in candidates)
        {
            var res = await ProbeAsync(candidate, lax: false, ct).ConfigureAwait(false);
            if (res == ProbeOutcome.Reachable)
            {
                ApplyResolution(candidate, false);
                return true;
            }
            // The certificate-ignoring retry runs only when the strict probe failed in a way that
            // looks like TLS and the config already allows it; any other failure moves on to the
            // next candidate.
            if (res == ProbeOutcome.TlsError && _cfg.AllowInvalidCert &&
                await ProbeAsync(candidate, lax: true, ct).ConfigureAwait(false) == ProbeOutcome.Reachable)
            {
                ApplyResolution(candidate, true);
                return true;
            }
        }
        // No candidate answered, so the previous resolution and saved config stay as they were.
        return false;
    }

    private void ApplyResolution(string baseUrl, bool trustInvalid)
    {
        _cfg.ResolvedBaseUrl = baseUrl;
        // A strict success writes false here, clearing an earlier permission, so later TLS
        // failures get no lenient retry unless it is turned on again.
        _cfg.AllowInvalidCert = trustInvalid;
        _cfg.Save();
        // Must follow the assignments above because Rebuild reads AllowInvalidCert to configure
        // the handler.
        Rebuild();
        Logger.Info("Servidor resuelto: " + baseUrl + (trustInvalid ? " (certificado propio aceptado)" : ""));
    }

    /// <summary>Descarta la resolución guardada (por si cambió el server).</summary>
    public void ClearResolution()
    {
        // Only changes memory: nothing is saved and the client is not rebuilt, but BaseUrl falls
        // back to ServerUrl at once.
        _cfg.ResolvedBaseUrl = "";
    }

    private enum ProbeOutcome { Reachable, TlsError, Unreachable }

    /// <summary>
    /// Uses its own short-lived client with a 6 s timeout, so probing never depends on the current
    /// _http policy. GetAsync does not throw on status codes, so a 404 or a 500 both count as
    /// Reachable. Cancellation through ct is caught too and reported as Unreachable, so
    /// ResolveEndpointAsync then returns false instead of throwing.
    /// </summary>
    private static async Task<ProbeOutcome> ProbeAsync(string baseUrl, bool lax, CancellationToken ct)
    {
        try
        {
            var handler = new HttpClientHandler();
            if (lax)
            {
                handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
            }
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
            // Ruta conocida que responde 404: cualquier respuesta = hay Odoo ahí.
            using var resp = await http.GetAsync(baseUrl + "/velvonor_mobile_license/api/ping",
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            return ProbeOutcome.Reachable;
        }
        catch (Exception ex)
        {
            return HasTlsError(ex) ? ProbeOutcome.TlsError : ProbeOutcome.Unreachable;
        }
    }

    private static bool HasTlsError(Exception ex)
    {
        // Walks the whole inner-exception chain, because the TLS failure is usually wrapped inside
        // an HttpRequestException.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is System.Security.Authentication.AuthenticationException)
            {
                return true;
            }
            // Case-insensitive keyword matching also covers localized messages, such as Spanish
            // ones containing "certificado".
            if (e.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
                e.Message.Contains("certificado", StringComparison.OrdinalIgnoreCase) ||
                e.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>POST JSON-RPC 2.0 → campo <c>result</c>. Lanza Exception si hay <c>error</c>.</summary>
    private async Task<JsonNode?> RpcAsync(string path, object parameters, CancellationToken ct)
    {
        // "@params" is needed because params is a C# keyword; the default serializer keeps the
        // property names exactly as written.
        var payload = new
        {
            jsonrpc = "2.0",
            method = "call",
            @params = parameters,
            id = Interlocked.Increment(ref _rpcId),
        };
        using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(BaseUrl + path, content, ct).ConfigureAwait(false);
        // Checked before the general status test so that a missing route gets its own exception
        // type, which ValidateLicenseAsync maps to "module_missing".
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            // El módulo del server no está instalado/actualizado en esta ruta.
            throw new EndpointMissingException(path);
        }
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // Any other non-2xx status ends up here; the licence check treats it as "network".
            throw new HttpRequestException("HTTP " + (int)resp.StatusCode + " en " + path);
        }
        var node = JsonNode.Parse(body);
        var error = node?["error"];
        if (error != null)
        {
            // Prefers Odoo's detailed error.data.message, then error.message, then a fixed text.
            var msg = error["data"]?["message"]?.GetValue<string>()
                      ?? error["message"]?.GetValue<string>()
                      ?? "Error del servidor";
            throw new InvalidOperationException(msg);
        }
        // Null when the reply has no result member or the result is JSON null.
        return node?["result"];
    }

    /// <summary>Licencia de cliente: token FIJO compilado en el .exe.
    /// No se lee de la config: nadie puede pegar ni cambiar el token desde la GUI.</summary>
    public async Task<LicenseResult> ValidateLicenseAsync(CancellationToken ct = default)
    {
        try
        {
            var res = await RpcAsync("/velvonor_mobile_license/api/validate", new
            {
                token = LicenseToken,
                device_id = _cfg.DeviceId,
                info = new
                {
                    platform = "windows",
                    platform_version = Environment.OSVersion.VersionString,
                    app_version = "1.4.0",
                },
            }, ct).ConfigureAwait(false);
            // A missing "authorized" counts as false. Example:
            // {"authorized":false,"error":"license_not_configured"} gives Error
            // "license_not_configured", which TechnicalMessage explains.
            var ok = res?["authorized"]?.GetValue<bool>() ?? false;
            return new LicenseResult { Authorized = ok, Error = ok ? "" : res?["error"]?.GetValue<string>() ?? "invalid_token" };
        }
        catch (EndpointMissingException)
        {
            return new LicenseResult { Authorized = false, Error = "module_missing" };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logger.Warn("Licencia: sin conexión :: " + ex.Message);
            return new LicenseResult { Authorized = false, Error = "network" };
        }
    }

    /// <summary>
    /// Kiosk routes send the trimmed KioskToken; a null token is sent as JSON null.
    /// </summary>
    public Task<JsonNode?> InitAsync(CancellationToken ct = default) =>
        RpcAsync("/velvonor_product_consultation/api/init", new { token = _cfg.KioskToken?.Trim() }, ct);

    public Task<JsonNode?> LookupAsync(string query, string mode, CancellationToken ct = default) =>
        RpcAsync("/velvonor_product_consultation/api/lookup", new { token = _cfg.KioskToken?.Trim(), query, mode }, ct);

    public Task<JsonNode?> UpdatesAsync(string lastSync, int currentProductId, CancellationToken ct = default) =>
        RpcAsync("/velvonor_product_consultation/api/updates", new
        {
            token = _cfg.KioskToken?.Trim(),
            last_sync = lastSync,
            current_product_id = currentProductId > 0 ? currentProductId : (object?)null,
        }, ct);

    public Task<JsonNode?> ProductAsync(int productId, CancellationToken ct = default) =>
        RpcAsync("/velvonor_product_consultation/api/product", new { token = _cfg.KioskToken?.Trim(), product_id = productId }, ct);

    /// <summary>Typeahead: texto parcial → lista breve (id/name/code) +config.</summary>
    public Task<JsonNode?> SuggestAsync(string query, CancellationToken ct = default) =>
        RpcAsync("/velvonor_product_consultation/api/suggest", new { token = _cfg.KioskToken?.Trim(), query }, ct);

    /// <summary>
    /// Returns null without a request when the URL is blank, and null after logging on any failure,
    /// including cancellation, so callers read null as "no image". A URL starting with "http" is
    /// used as it is; anything else is appended to BaseUrl.
    /// </summary>
    public async Task<byte[]?> GetImageAsync(string? relativeUrl, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(relativeUrl))
        {
            return null;
        }
        try
        {
            var url = relativeUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? relativeUrl
                : BaseUrl + relativeUrl;   // ya viene con el sufijo ?unique=
            return await _http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn("No se pudo descargar imagen " + relativeUrl + " :: " + ex.Message);
            return null;
        }
    }

    public void Dispose() => _http?.Dispose();
}

/// <summary>Ruta JSON-RPC ausente (404): el módulo del servidor no está instalado.</summary>
public sealed class EndpointMissingException : Exception
{
    public EndpointMissingException(string path) : base("Endpoint no disponible: " + path) { }
}

/// <summary>Formato y configuración de moneda devueltos por el server (currency.*).</summary>
public sealed class CurrencyInfo
{
    /// <summary>
    /// These defaults are what FromConfig returns when the server sends no currency node.
    /// </summary>
    public string Symbol = "";
    public string Position = "before";   // before | after
    public int DecimalPlaces = 2;
    public string DecimalPoint = ".";
    public string ThousandsSep = ",";

    public static CurrencyInfo FromConfig(JsonNode? currency)
    {
        var c = new CurrencyInfo();
        if (currency == null)
        {
            return c;
        }
        c.Symbol = currency["symbol"]?.GetValue<string>() ?? "";
        c.Position = currency["position"]?.GetValue<string>() ?? "before";
        // A value that cannot be read as an int, such as a string or a fraction, falls back to 2.
        c.DecimalPlaces = SafeInt(currency["decimal_places"], 2);
        c.DecimalPoint = currency["decimal_point"]?.GetValue<string>() ?? ".";
        c.ThousandsSep = currency["thousands_sep"]?.GetValue<string>() ?? ",";
        return c;
    }

    private static int SafeInt(JsonNode? node, int fallback)
    {
        try { return node != null ? node.GetValue<int>() : fallback; }
        catch { return fallback; }
    }

    /// <summary>Monto formateado con símbolo + separadores (m.format_amount del JS).</summary>
    public string Format(double amount)
    {
        // Clamped to 0..6; a negative DecimalPlaces gives no fractional part.
        var dec = Math.Max(0, Math.Min(DecimalPlaces, 6));
        // Rounding the absolute value first lets a carry reach the integer part: 9.996 with 2
        // places becomes 10.00, so intPart is 10.
        var abs = Math.Round(Math.Abs(amount), dec);
        var intPart = Math.Truncate(abs);
        // Parte entera sin double.ToString("N0") (ese salta en miles de forma
        // culture-dependiente); cultura invariant → hay que insertar el
        // separador de miles a mano.
        var intStr = intPart.ToString("F0");
        var b = new StringBuilder();
        for (var i = 0; i < intStr.Length; i++)
        {
            // A separator goes before every digit that has a multiple of three digits after it:
            // for "1234567", i = 1 and i = 4 give "1,234,567".
            if (i > 0 && (intStr.Length - i) % 3 == 0)
            {
                b.Append(ThousandsSep);
            }
            b.Append(intStr[i]);
        }
        var numStr = b.ToString();
        if (dec > 0)
        {
            // Round keeps abs - intPart below 1, so the string starts with "0" and one separator
            // character, which Substring(2) removes whatever the culture. Example: 1234.5 with 2
            // places gives "0.50", then "50", then "1,234.50".
            var frac = (abs - intPart).ToString("F" + dec);  // "0.xx" asegurado (Round)
            numStr += DecimalPoint + frac.Substring(2);
        }
        // The sign comes from the original amount and goes next to the digits, so with Position
        // "before" the result is Symbol + " -1,234.50".
        if (amount < 0)
        {
            numStr = "-" + numStr;
        }
        // Any Position other than "after" places the symbol before the number.
        return Position == "after" ? numStr + " " + Symbol : Symbol + " " + numStr;
    }
}
