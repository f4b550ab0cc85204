/*
 * Tests UpdateRelease.Parse on an update announcement, given the current version code 8 and the
 * portal base URL. A valid announcement yields a release with trimmed notes and a lowercased
 * SHA-256. With update_available false, Parse yields null, and each broken field must throw
 * InstallerDownloadException.
 */
using System.Text.Json.Nodes;

namespace VellaVio.Tests;

public class UpdateReleaseTests
{
    private const string Portal = "https://portal.example";

    /// <summary>
    /// Baseline announcement that passes every check; the theory below alters one field of it at a
    /// time.
    /// </summary>
    private static JsonObject Announcement() => JsonNode.Parse("""
        {"ok": true, "update_available": true, "release": {
          "package_name": "com.velvonor.consulta.windows", "version_name": "1.5.0", "version_code": 9,
          "mandatory": true, "release_notes": " Mejoras ", "file_size": 1048576,
          "sha256": "ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef0123456789",
          "download_url": "https://portal.example/velvonor/apps/download/consulta_windows/9"}}
        """)!.AsObject();

    [Fact]
    public void Parse_ValidAnnouncement_GivesRelease()
    {
        var rel = UpdateRelease.Parse(Announcement().ToJsonString(), 8, Portal);

        Assert.NotNull(rel);
        Assert.Equal("1.5.0", rel.VersionName);
        Assert.Equal(9, rel.VersionCode);
        Assert.True(rel.Mandatory);
        Assert.Equal("Mejoras", rel.Notes);
        Assert.Equal(1048576, rel.FileSize);
        Assert.Equal("abcdef0123456789abcdef0123456789abcdef0123456789abcdef0123456789", rel.Sha256);
        Assert.Equal("https://portal.example/velvonor/apps/download/consulta_windows/9", rel.DownloadUrl);
    }

    [Fact]
    public void Parse_NothingAnnounced_GivesNull()
    {
        var json = Announcement();
        json["update_available"] = false;
        Assert.Null(UpdateRelease.Parse(json.ToJsonString(), 8, Portal));
    }

    /// <summary>
    /// Each case breaks one rule: ok missing or a string, release missing, another package name, a
    /// download URL on another host, over http or off the download path, a version code not above
    /// 8, a short hash, or a file size of zero or just above 512 MiB (536870913 = 512 × 1048576 +
    /// 1).
    /// </summary>
    [Theory]
    [InlineData("ok", null)]
    [InlineData("ok", "\"true\"")]
    [InlineData("release", null)]
    [InlineData("release.package_name", "\"com.otra.app\"")]
    [InlineData("release.download_url", "\"https://otro.example/velvonor/apps/download/consulta_windows/9\"")]
    [InlineData("release.download_url", "\"http://portal.example/velvonor/apps/download/consulta_windows/9\"")]
    [InlineData("release.download_url", "\"https://portal.example/otra/ruta/consulta_windows/9\"")]
    [InlineData("release.version_code", "8")]
    [InlineData("release.sha256", "\"abc123\"")]
    [InlineData("release.file_size", "0")]
    [InlineData("release.file_size", "536870913")]
    public void Parse_InvalidAnnouncement_Throws(string field, string? value)
    {
        var json = Announcement();
        // A release. prefix edits the nested release object, the last dot-separated part names the
        // key, and a null value removes that key.
        var target = field.StartsWith("release.") ? json["release"]!.AsObject() : json;
        var name = field.Split('.')[^1];
        if (value == null)
        {
            target.Remove(name);
        }
        else
        {
            target[name] = JsonNode.Parse(value);
        }

        Assert.Throws<InstallerDownloadException>(() => UpdateRelease.Parse(json.ToJsonString(), 8, Portal));
    }
}
