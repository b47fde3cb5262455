/*
 * Tests Updater's version check and download against the in-process stub server: a version above
 * Updater.Current yields its info, while an equal or lower one yields null. Each test restores the
 * server version in finally, so later tests see the current version.
 */
namespace QuaneTia;

public class UpdaterTests
{
    private static Stubs.ProviderServer Server => TestServer.Server;

    [Fact]
    public async Task A_newer_version_gives_its_info_and_the_same_or_an_older_one_none()
    {
        var c = Updater.Current;
        try
        {
            // With Current 2.3.x, the server reports 2.4.0.
            Server.Version = $"{c.Major}.{c.Minor + 1}.0";
            Server.Notes = "접속 속도 개선";
            var info = await Updater.CheckAsync();
            Assert.Equal((Server.Version, "접속 속도 개선"), (info?.Version, info?.Notes));
            Assert.EndsWith("/download/QuaneTiaSetup.exe", info!.Url);

            // ToString(3) gives major.minor.build, exactly matching Current.
            Server.Version = c.ToString(3);
            Assert.Null(await Updater.CheckAsync());
            Server.Version = $"{c.Major - 1}.9.9";
            Assert.Null(await Updater.CheckAsync());
        }
        finally { Server.Version = c.ToString(3); }
    }

    [Fact]
    public async Task An_unreachable_server_gives_none_and_a_failed_download_false()
    {
        Assert.Null(await TestServer.WhileDown(Updater.CheckAsync));

        Assert.False(await Updater.DownloadAndApplyAsync(new("9.0.0", "", LegacyApi.Server + "download/missing.exe"), new Progress<int>()));
    }
}
