/*
 * Compile-time version metadata; UserAgent embeds the Version string.
 */
namespace VellaVio;

internal static class AppInfo
{
    public const string Version = "1.4.0";
    public const long VersionCode = 8;
    public const string UserAgent = "VellaVioWin/" + Version;
}
