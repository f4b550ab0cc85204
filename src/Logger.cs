namespace VellaVio;

/// <summary>Log de texto en consulta.log, junto a la configuración. Nunca lanza.</summary>
public static class Logger
{
    private static readonly object _lock = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception ex) => Write("ERROR", message + " :: " + ex.Message);

    private static void Write(string level, string message)
    {
        try
        {
            var dir = Path.GetDirectoryName(AppConfig.FilePath)!;
            Directory.CreateDirectory(dir);
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(dir, "consulta.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + Environment.NewLine);
            }
        }
        catch
        {
            // El log nunca debe tumbar la aplicación.
        }
    }
}
