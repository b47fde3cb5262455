// STAND-IN: a plain replacement for the provider's member server (sign-in, paid products, VPN accounts,
// notices, version notice and installer download), which can't be had here. It is not the real service.
// Members come from --member id:pw or a test's AddMember; every member is unpaid until a test's own call
// (SetProduct, AddFixedIp) makes it paid. Binds to 127.0.0.1 only.
using System.Security.Cryptography;

namespace Stubs;

public sealed class ProviderServer
{
    private sealed class Member(string pw)
    {
        public string Pw = pw;
        public bool[] Active = new bool[6];
        public int[] Days = new int[4];
        public List<(string Ip, string ApplyType, DateTime End)> Fixed = new();
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Member> _members = new();
    private readonly Dictionary<string, string> _sessions = new();    // key → member id
    private readonly Dictionary<string, string> _ended = new();       // key → why the server ended it
    private readonly Dictionary<string, string> _busy = new();        // vpn id → member id
    private readonly List<string> _notices = ["https://www.provider.example/site/bbs/view.php?boardid=1&no=1"];
    private WebApplication? _app;

    public string AccessLogPath { get; }
    public string Version { get; set; } = "2.0.0";
    public string Notes { get; set; } = "";

    public ProviderServer(string accessLogPath) => AccessLogPath = accessLogPath;

    public static async Task Main(string[] args)
    {
        string Opt(string name, string def) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? def;
        var server = new ProviderServer(Opt("--log", Path.Combine(Path.GetTempPath(), "provider-access.log")));
        for (var i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--member" && args[i + 1].Split(':', 2) is [var id, var pw]) server.AddMember(id, pw);
        Console.WriteLine("stand-in member server at " + await server.StartAsync(Opt("--urls", "http://127.0.0.1:5080")));
        await server._app!.WaitForShutdownAsync();
    }

    public void AddMember(string id, string pw) { lock (_lock) _members[id] = new Member(pw); }

    /// index as in the login's productActive: 0 유동IP, 1 일반, 2 리퍼, 3 체험, 5 고정IP
    public void SetProduct(string id, int index, int days)
    {
        lock (_lock)
        {
            _members[id].Active[index] = true;
            _members[id].Days[index switch { 0 => 0, 1 or 3 => 1, 2 => 2, _ => 3 }] = days;
        }
    }

    /// end: Seoul time
    public void AddFixedIp(string id, string ip, string applyType, DateTime end) { lock (_lock) _members[id].Fixed.Add((ip, applyType, end)); }

    public async Task<string> StartAsync(string url)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls(url);
        b.Logging.ClearProviders();
        _app = b.Build();
        _app.MapPost("/api/{name}", async (string name, HttpContext ctx) =>
        {
            var f = await ctx.Request.ReadFormAsync();
            lock (_lock) return Handle(name, k => f[k].ToString(), ctx.Connection.RemoteIpAddress?.ToString() ?? "");
        });
        _app.MapGet("/api/version", () => Results.Json(new { version = Version, notes = Notes, url = "download/QuaneTiaSetup.exe" }));
        _app.MapGet("/download/QuaneTiaSetup.exe", () => Results.Bytes(new byte[256 * 1024], "application/octet-stream"));
        await _app.StartAsync();
        return _app.Urls.First();
    }

    public Task StopAsync() => _app!.StopAsync();

    private static IResult Ok() => Results.Json(new { code = 0 });
    private static IResult Refuse(int code, string msg) => Results.Json(new { code, msg });

    private IResult Handle(string name, Func<string, string> f, string caller)
    {
        switch (name)
        {
            case "login":
                if (!_members.TryGetValue(f("id"), out var m) || m.Pw != f("pw")) return Refuse(1, "아이디 또는 비밀번호가 맞지 않습니다.");
                // 같은 아이디의 이전 세션은 끝난다
                foreach (var old in _sessions.Where(s => s.Value == f("id")).Select(s => s.Key).ToList())
                {
                    _sessions.Remove(old);
                    _ended[old] = "다른 곳에서 같은 아이디로 로그인했습니다.";
                }
                var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                _sessions[key] = f("id");
                return Results.Json(new { code = 0, authKey = key, totalCash = 0, productActive = m.Active, remainDays = m.Days });
            case "ip":
                return Results.Json(new { code = 0, ip = caller });
            case "notices":
                return Results.Json(new { code = 0, notices = _notices.Select(u => new { url = u }) });
        }

        if (!_sessions.TryGetValue(f("authKey"), out var id))
            return Refuse(100, _ended.GetValueOrDefault(f("authKey"), "로그인이 필요합니다."));
        var member = _members[id];
        switch (name)
        {
            case "logout":
                _sessions.Remove(f("authKey"));
                return Ok();
            case "keepalive":
                return Ok();
            case "fixedips":
                return Results.Json(new { code = 0, list = member.Fixed.Select(x => new { ip = x.Ip, applyType = x.ApplyType, endDate = x.End.ToString("yyyy-MM-dd HH:mm") }) });
            case "account":
                return Account(id, member, f("serverKind"), f("fixedIp"));
            case "return":
                // 일반 반환이든 오류 반환이든 계정을 풀어 준다
                if (_busy.GetValueOrDefault(f("vpnId")) == id) _busy.Remove(f("vpnId"));
                return Ok();
            case "accesslog":
                File.AppendAllText(AccessLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{id}\t{f("type")}\t{f("ip")}\t{f("product")}\t{f("originIp")}\n");
                return Ok();
        }
        return Refuse(404, "알 수 없는 요청입니다.");
    }

    private IResult Account(string id, Member m, string serverKind, string fixedIp)
    {
        var index = serverKind switch
        {
            "fixed" => 5, "fixed_refurbish" => 2, "normal" => 1, "quanetia000" => 3,
            "quanetia001" or "premium001" or "premium002" or "premium003" or "premium004" or "premium005"
                or "premium006" or "premium007" or "premium008" or "premium009" => 0,
            _ => -1,
        };
        if (index < 0) return Refuse(5, "없는 서버입니다.");
        if (!m.Active[index]) return Refuse(2, "사용 중인 상품이 아닙니다.");

        string vpnId;
        if (index is 5 or 2)
        {
            if (!m.Fixed.Any(x => x.Ip == fixedIp && x.ApplyType == serverKind)) return Refuse(4, "이 계정의 고정IP 가 아닙니다.");
            vpnId = "fixed-" + fixedIp;
            if (_busy.ContainsKey(vpnId)) return Refuse(3, "이 고정IP 는 이미 접속 중입니다.");
        }
        else
        {
            // 서버마다 계정 2개
            var free = Enumerable.Range(1, 2).Select(n => $"{serverKind}-{n}").FirstOrDefault(v => !_busy.ContainsKey(v));
            if (free is null) return Refuse(3, "남는 접속 계정이 없습니다. 잠시 후 다시 시도해 주세요.");
            vpnId = free;
            fixedIp = "";
        }
        _busy[vpnId] = id;
        return Results.Json(new { code = 0, vpnId, server = serverKind + ".vpn.localhost", user = vpnId, pass = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)), fixedIp });
    }
}
