using System.Runtime.CompilerServices;

// Todas las pruebas comparten el archivo de configuración: una a la vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VellaVio.Tests;

internal static class TestSetup
{
    /// <summary>AppConfig.FilePath sigue a XDG_CONFIG_HOME en Linux: una carpeta temporal que ya existe,
    /// para no tocar nunca la configuración real del usuario.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryConfigFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vellavio-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }
}
