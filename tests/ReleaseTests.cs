/*
 * Tests of the update check and download through the app's Release class against the running
 * stand-in server (stubs/), which ci offers version 1.1.0 and whose admin page on
 * http://127.0.0.1:8080/release changes the offered release and how it is tampered with.
 */
using Xunit;

[Collection("Release")]
public class ReleaseTests
{
    /// <summary>Sets the stand-in's release; tamper is none, manifest or package.</summary>
    static async Task Offer(string version, string tamper)
    {
        using var http = new HttpClient();
        using var answer = await http.PostAsync("http://127.0.0.1:8080/release", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["version"] = version, ["notes"] = "Исправления", ["tamper"] = tamper }));
        answer.EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task SignedReleaseDownloadsAndVerifies()
    {
        await Offer("1.1.0", "none");
        var latest = await Release.Latest();
        Assert.True(latest.Newer);
        Assert.Equal("Исправления", latest.Notes);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var shown = new List<int>();
        await latest.Download(path, shown.Add);
        Assert.Equal(100, shown[^1]);
        Assert.True(new FileInfo(path).Length > 0);
        File.Delete(path);
        await Offer("1.0.0", "none");
        Assert.False((await Release.Latest()).Newer);
    }

    [Fact]
    public async Task TamperedManifestOrPackageIsRefused()
    {
        try
        {
            await Offer("1.1.0", "manifest");
            await Assert.ThrowsAsync<IOException>(Release.Latest);
            await Offer("1.1.0", "package");
            var latest = await Release.Latest();
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            await Assert.ThrowsAsync<IOException>(() => latest.Download(path, _ => { }));
            Assert.False(File.Exists(path));
        }
        finally { await Offer("1.1.0", "none"); }
    }
}
