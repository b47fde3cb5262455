using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace QuaneTia;

/// <summary>Dials, checks and hangs up the VPN through Windows' own dialer, rasdial.exe, with the program's own phonebook entry.</summary>
public static class RasService
{
    private const string Entry = "QuaneTia";
    internal static string Phonebook => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaneTia", "QuaneTia.pbk");

    /// 0 이면 연결됨, 아니면 다이얼러의 오류 번호
    public static async Task<int> DialAsync(string server, string user, string password, VpnProtocol protocol, bool koreaOnly)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Phonebook)!);
        // 이 프로토콜만 쓰는 VPN 전략
        var strategy = protocol switch { VpnProtocol.Pptp => 1, VpnProtocol.L2tp => 3, VpnProtocol.Sstp => 5, _ => 7 };
        // 국내만: 터널을 기본 경로로 쓰지 않는다 — 국내 경로는 VPN 서버가 내려 준다
        await File.WriteAllTextAsync(Phonebook, $"[{Entry}]\r\nMEDIA=rastapi\r\nDEVICE=vpn\r\nPhoneNumber={server}\r\n" +
                                                $"VpnStrategy={strategy}\r\nIpPrioritizeRemote={(koreaOnly ? 0 : 1)}\r\n");
        var (exit, output) = await RunAsync(Entry, user, password, "/phonebook:" + Phonebook);
        if (exit == 0) return 0;
        var m = Regex.Match(output, @"\b\d{3,4}\b");
        return m.Success ? int.Parse(m.Value) : exit;
    }

    public static async Task<bool> IsConnectedAsync()
        => (await RunAsync()).Output.Split('\n').Any(l => l.Trim() == Entry);

    public static Task HangUpAsync() => RunAsync(Entry, "/disconnect");

    /// 창 없이 돌리고, 끝날 때까지 UI 스레드를 막지 않는다
    private static async Task<(int Exit, string Output)> RunAsync(params string[] args)
    {
        var psi = new ProcessStartInfo("rasdial") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, output);
    }
}
