/*
 * Checks that AppConfig survives a save and load round trip with its generated device id, and that
 * an unparsable file yields a fresh config plus an error log line. Both tests write only under the
 * temporary XDG_CONFIG_HOME folder, which the first test asserts before saving.
 */
namespace VellaVio.Tests;

public class AppConfigTests
{
    [Fact]
    public void SaveThenLoad_KeepsValuesAndDeviceId()
    {
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, AppConfig.FilePath);
        var cfg = new AppConfig { ServerUrl = "odoo.example", KioskToken = "caja1", FullScreen = false };
        cfg.Save();

        var loaded = AppConfig.Load();

        Assert.Equal("odoo.example", loaded.ServerUrl);
        Assert.Equal("caja1", loaded.KioskToken);
        Assert.False(loaded.FullScreen);
        Assert.StartsWith("WIN-", loaded.DeviceId);
        Assert.Equal(cfg.DeviceId, loaded.DeviceId);
        Assert.True(loaded.IsComplete);
        // A whitespace-only kiosk token counts as missing, as does a default config with nothing
        // set.
        loaded.KioskToken = " ";
        Assert.False(loaded.IsComplete);
        Assert.False(new AppConfig().IsComplete);
    }

    [Fact]
    public void Load_UnreadableFile_GivesFreshConfigAndLogsIt()
    {
        var old = new AppConfig { ServerUrl = "odoo.example" };
        old.Save();
        File.WriteAllText(AppConfig.FilePath, "{ no es json");

        var cfg = AppConfig.Load();

        Assert.Equal("", cfg.ServerUrl);
        Assert.StartsWith("WIN-", cfg.DeviceId);
        // The broken file's device id is not recovered; the fresh config generates a new one.
        Assert.NotEqual(old.DeviceId, cfg.DeviceId);
        var log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(AppConfig.FilePath)!, "consulta.log"));
        Assert.Contains("[ERROR] No se pudo leer la configuración", log);
    }
}
