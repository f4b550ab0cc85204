/*
 * Persists the consultant's settings as indented JSON in the user's ApplicationData folder. Load
 * falls back to a new default instance when the file is absent, unreadable or holds null, and both
 * Load and Save make sure a DeviceId exists, so the id stays stable once it has been saved.
 * ApiClient changes ResolvedBaseUrl and AllowInvalidCert and saves them through this class.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaVio;

/// <summary>Configuración persistida del consultor (token de kiosco + servidor).</summary>
public sealed class AppConfig
{
    public string ServerUrl { get; set; } = "";
    public string KioskToken { get; set; } = "main";     // velvonor_pc_kiosk.token
    public bool AutoStart { get; set; } = true;
    public bool FullScreen { get; set; } = true;
    /// <summary>
    /// When true, ApiClient accepts any server certificate; endpoint resolution overwrites it with
    /// the policy that actually worked.
    /// </summary>
    public bool AllowInvalidCert { get; set; }

    /// <summary>Base URL efectiva ya resuelta por el auto-probe (https/http +
    /// certificado propio).
    /// Si está vacía, se usa <see cref="ServerUrl"/>.</summary>
    public string ResolvedBaseUrl { get; set; } = "";

    public string DeviceId { get; set; } = "";       // id estable del equipo (licencia)
    public string LastLicenseOkUtc { get; set; } = "";

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VELVONOR", "consulta.config.json");

    /// <summary>
    /// Requires only a server and a kiosk token; ResolvedBaseUrl is not needed because BaseUrl
    /// falls back to ServerUrl.
    /// </summary>
    public bool IsComplete => !string.IsNullOrWhiteSpace(ServerUrl)
                              && !string.IsNullOrWhiteSpace(KioskToken);

    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Properties missing from the file keep their initializer values; a file
                // containing just null deserializes to null and falls through to a fresh instance.
                var cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath));
                if (cfg != null)
                {
                    cfg.EnsureDeviceId();
                    return cfg;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("No se pudo leer la configuración, se usa una nueva", ex);
        }
        // The fresh instance is not written here, so until Save is called each run generates a new
        // DeviceId.
        var fresh = new AppConfig();
        fresh.EnsureDeviceId();
        return fresh;
    }

    public void Save()
    {
        try
        {
            // Called before serializing so the saved file always contains an id.
            EnsureDeviceId();
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // Failures are only logged, so callers cannot tell whether the write succeeded.
            Logger.Error("No se pudo guardar la configuración", ex);
        }
    }

    public void EnsureDeviceId()
    {
        if (string.IsNullOrWhiteSpace(DeviceId))
        {
            // Produces "WIN-" followed by 32 uppercase hex digits.
            DeviceId = "WIN-" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }
}
