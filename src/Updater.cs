/*
 * Asks the member server's api/version for the newest version and reports it only when it is newer
 * than this assembly. DownloadAndApplyAsync then streams the installer to the temp folder,
 * reporting percent progress, and starts it. Both methods turn every failure into null or false.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace QuaneTia;

/// <summary>Checks the provider's version notice, downloads the installer and starts it.</summary>
public static class Updater
{
    public sealed record Info(string Version, string Notes, string Url);

    public static Version Current => typeof(Updater).Assembly.GetName().Version ?? new Version(2, 0, 0);

    /// 더 새 버전일 때만 Info. 서버가 안 되거나 엉뚱한 답이면 null
    public static async Task<Info?> CheckAsync()
    {
        try
        {
            var server = LegacyApi.Server;
            var r = JsonDocument.Parse(await LegacyApi.Http.GetStringAsync(new Uri(server, "api/version"))).RootElement;
            var v = r.GetProperty("version").GetString() ?? "";
            static Version Full(Version x) => new(x.Major, x.Minor, Math.Max(x.Build, 0), Math.Max(x.Revision, 0));
            if (!Version.TryParse(v, out var ver) || Full(ver) <= Full(Current)) return null;
            // A relative url is resolved against the server address.
            return new Info(v, r.GetProperty("notes").GetString() ?? "", new Uri(server, r.GetProperty("url").GetString()).ToString());
        }
        catch { return null; }
    }

    /// 설치 파일을 받아 조용히 실행한다 — 설치 프로그램이 이 프로그램을 바꾸고 다시 켠다. 실패하면 false
    public static async Task<bool> DownloadAndApplyAsync(Info info, IProgress<int> progress)
    {
        var path = Path.Combine(Path.GetTempPath(), "QuaneTiaSetup.exe");
        try
        {
            // The using block closes the file before the installer is started.
            using (var res = await LegacyApi.Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                // Without a Content-Length, total is 0 and no progress is reported.
                var total = res.Content.Headers.ContentLength ?? 0;
                await using var src = await res.Content.ReadAsStreamAsync();
                await using var dst = File.Create(path);
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    // For example, 40960 bytes of 81920 reports 50.
                    if (total > 0) progress.Report((int)(done * 100 / total));
                }
            }
            Process.Start(new ProcessStartInfo(path, "/VERYSILENT") { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }
}
