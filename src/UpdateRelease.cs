/*
 * Turns the portal's build_info JSON into a checked update description, or null when no update is
 * offered. Parse checks the top-level flags first, then reads the release object with lenient
 * defaults. It returns the release only after the package name, version, hash, size and download
 * URL all pass; structural or check failures throw InstallerDownloadException.
 */
using System.Text.Json;

namespace VellaVio;

/// <summary>Actualización de la aplicación publicada en el portal.</summary>
public sealed class UpdateRelease
{
    public string VersionName { get; init; } = "";
    public long VersionCode { get; init; }
    public bool Mandatory { get; init; }
    public string Notes { get; init; } = "";
    public long FileSize { get; init; }
    public string Sha256 { get; init; } = "";
    public string DownloadUrl { get; init; } = "";

    public const string BaseUrl = "https://portal.example";
    public const string AppKey = "consulta_windows";
    public const string PackageName = "com.velvonor.consulta.windows";
    /// <summary>
    /// Largest accepted installer size: 512 × 1024 × 1024 = 536,870,912 bytes.
    /// </summary>
    private const long MaxBytes = 512L * 1024 * 1024;

    /// <summary>Interpreta la respuesta de build_info; devuelve null si el portal no anuncia nada.</summary>
    public static UpdateRelease? Parse(string json, long currentCode, string baseUrl = BaseUrl)
    {
        // Input that is not valid JSON throws JsonException here, not InstallerDownloadException.
        using var doc = JsonDocument.Parse(json);
        // A missing or non-true ok flag marks a malformed response, unlike update_available being
        // false, which returns null.
        if (!doc.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw new InstallerDownloadException("El portal devolvió una respuesta de actualización inválida.");
        if (!doc.RootElement.TryGetProperty("update_available", out var avail)
            || avail.ValueKind != JsonValueKind.True) return null;
        JsonElement data;
        // The helpers read data, which is assigned before any call; a missing or mistyped field
        // yields "" or 0, so the final check rejects it.
        string Str(string n) => data.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? "" : "";
        long Num(string n) => data.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Number
            && p.TryGetInt64(out var v) ? v : 0;
        if (!doc.RootElement.TryGetProperty("release", out data) || data.ValueKind != JsonValueKind.Object)
            throw new InstallerDownloadException("La publicación no contiene una versión.");
        var rel = new UpdateRelease
        {
            VersionName = Str("version_name"),
            VersionCode = Num("version_code"),
            Mandatory = data.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True,
            Notes = Str("release_notes").Trim(),
            FileSize = Num("file_size"),
            Sha256 = Str("sha256").ToLowerInvariant(),
            DownloadUrl = Str("download_url"),
        };
        // Validación: identidad de la app + versión mayor + hash + tamaño + URL del mismo servidor.
        var origin = new Uri(baseUrl);
        var validUrl = Uri.TryCreate(rel.DownloadUrl, UriKind.Absolute, out var u)
            && u.Scheme == origin.Scheme
            && string.Equals(u.Host, origin.Host, StringComparison.OrdinalIgnoreCase)
            && u.Port == origin.Port
            && u.AbsolutePath.StartsWith("/velvonor/apps/download/", StringComparison.Ordinal);
        // The update must be strictly newer: with currentCode 8, version_code 8 is rejected; the
        // hash was lowercased, so uppercase hex passes.
        if (Str("package_name") != PackageName || rel.VersionCode <= currentCode
            || rel.VersionName.Length == 0
            || !System.Text.RegularExpressions.Regex.IsMatch(rel.Sha256, "^[a-f0-9]{64}$")
            || rel.FileSize <= 0 || rel.FileSize > MaxBytes || !validUrl)
            throw new InstallerDownloadException("La publicación no superó la validación de identidad y versión.");
        return rel;
    }
}

/// <summary>La actualización anunciada no es válida o no se pudo descargar.</summary>
public sealed class InstallerDownloadException : Exception
{
    public InstallerDownloadException(string message) : base(message) { }
}
