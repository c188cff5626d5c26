/*
 * Checks Updater against the update feed served by StandInServer. The feed's ReleaseVersion
 * setting is changed between calls to steer each outcome. CheckAsync keeps the manifest it reads
 * in Latest, and DownloadAsync checks the downloaded file against that manifest's hash.
 */
using ObsaTia.Core.Infra;

namespace ObsaTia.Core.Tests;

/// <summary>The updater against the stand-in's update feed.</summary>
public class UpdaterTests
{
    [Fact]
    public async Task The_published_version_decides_between_up_to_date_available_and_nothing_published()
    {
        await using var server = await StandInServer.StartAsync();
        var updater = new Updater(new HttpClient(), server.Url + "/download/operator/latest.json");

        Assert.Equal(UpdateState.UpToDate, await updater.CheckAsync());
        // A version far above the app's own is reported as Available.
        server.App.Configuration["ReleaseVersion"] = "v99.1";
        Assert.Equal(UpdateState.Available, await updater.CheckAsync());
        server.App.Configuration["ReleaseVersion"] = "";
        Assert.Equal(UpdateState.NoRelease, await updater.CheckAsync());
        // Latest still holds the last published manifest after a NoRelease check.
        Assert.Equal("v99.1", updater.Latest!.Version);
    }

    [Fact]
    public async Task A_download_is_kept_only_when_its_hash_matches_the_manifest()
    {
        // Setting the release version at start gives the check a manifest to download.
        await using var server = await StandInServer.StartAsync("--ReleaseVersion", "99.0.7");
        var updater = new Updater(new HttpClient(), server.Url + "/download/operator/latest.json");
        await updater.CheckAsync();
        var m = updater.Latest!;

        var file = await updater.DownloadAsync(m);
        Assert.Equal(m.Sha256, Updater.Sha256Of(file!));
        File.Delete(file!);

        // With the expected hash changed, DownloadAsync returns null and leaves no file at the
        // download path.
        m.Sha256 = new string('0', 64);
        Assert.Null(await updater.DownloadAsync(m));
        Assert.False(File.Exists(file));
    }
}
