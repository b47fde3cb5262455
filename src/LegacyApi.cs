/*
 * Talks to the member server for one login session per instance. Every call goes through
 * CallAsync, which form-posts to api/{name}, appends the session key once LoginAsync has set it,
 * and turns a nonzero code into ApiException. The public-IP and notice lookups swallow every
 * failure and return empty values. The other calls let HTTP, JSON and ApiException errors reach
 * the caller. Code that holds several accounts keeps one instance per account.
 */
using System.Net.Http;
using System.Text.Json;

namespace QuaneTia;

/// <summary>The member server's answer was a refusal. Code 100: the server ended the session.</summary>
public sealed class ApiException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

public sealed class LoginResult
{
    public long TotalCash { get; init; }
    /// [0] 유동IP, [1] 유동IP (일반), [2] 고정IP (리퍼), [3] 1일 무료 체험, [5] 고정IP
    public bool[] ProductActive { get; init; } = [];
    /// [0] 유동IP, [1] 일반·체험, [2] 리퍼, [3] 고정IP
    public int[] RemainDays { get; init; } = [];
}

public sealed class FixedIpEntry
{
    public string Ip { get; init; } = "";
    /// 추가 계정의 아이디. 본계정 것은 ""
    public string OwnerId { get; init; } = "";
    /// 상품의 ServerKind: "fixed" 또는 "fixed_refurbish"
    public string ApplyType { get; init; } = "";
    public string EndDate { get; init; } = "";
    /// 서울 시각
    public DateTime? EndAt { get; init; }
    public bool Live { get; set; }
    /// <summary>
    /// For example, OwnerId "abc" with Live set gives "계정 abc · 접속 중", and an empty OwnerId with
    /// Live clear gives "본계정".
    /// </summary>
    public string OwnerLabel => (OwnerId.Length > 0 ? "계정 " + OwnerId : "본계정") + (Live ? " · 접속 중" : "");
}

public sealed record NoticeItem(string Url);

public sealed record VpnAccount(string VpnId, string Server, string UserName, string Password, string FixedIp);

/// <summary>The provider's member server: form posts, JSON answers with a code (0 is success).</summary>
public sealed class LegacyApi
{
    /// 서버 주소 — QUANETIA_SERVER 로 바꿀 수 있다 (시험용 서버)
    internal static Uri Server => new(Environment.GetEnvironmentVariable("QUANETIA_SERVER") ?? "https://www.provider.example/");
    /// <summary>
    /// Shared by every instance and by Updater. A request that takes longer than 15 seconds is
    /// cancelled with an exception.
    /// </summary>
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Read once per instance, so a change to QUANETIA_SERVER reaches only instances created
    /// afterwards.
    /// </summary>
    private readonly Uri _base = Server;
    public string MemberId { get; private set; } = "";
    public string? AuthKey { get; private set; }

    /// <summary>
    /// A non-success HTTP status throws before the body is read. An answer without "code" throws
    /// when the property is looked up. A refusal without "msg" gives an empty message, which
    /// Messages.FromApi replaces with a title that carries the code.
    /// </summary>
    private async Task<JsonElement> CallAsync(string name, params (string Key, string Value)[] form)
    {
        var fields = form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)).ToList();
        // Before login, and after logout, no key is sent, so the server cannot tie the call to a
        // session.
        if (AuthKey is not null) fields.Add(new("authKey", AuthKey));
        using var res = await Http.PostAsync(new Uri(_base, "api/" + name), new FormUrlEncodedContent(fields));
        res.EnsureSuccessStatusCode();
        var json = JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement;
        var code = json.GetProperty("code").GetInt32();
        if (code != 0) throw new ApiException(code, json.TryGetProperty("msg", out var m) ? m.GetString() ?? "" : "");
        return json;
    }

    public async Task<LoginResult> LoginAsync(string id, string pw)
    {
        // Cleared first so the login request carries no old key, and a failed login leaves the
        // instance logged out.
        AuthKey = null;
        var r = await CallAsync("login", ("id", id), ("pw", pw));
        MemberId = id;
        AuthKey = r.GetProperty("authKey").GetString();
        return new LoginResult
        {
            TotalCash = r.GetProperty("totalCash").GetInt64(),
            ProductActive = r.GetProperty("productActive").EnumerateArray().Select(e => e.GetBoolean()).ToArray(),
            RemainDays = r.GetProperty("remainDays").EnumerateArray().Select(e => e.GetInt32()).ToArray(),
        };
    }

    /// 실패해도 던지지 않는다 — 키는 언제나 지운다
    public async Task LogoutAsync()
    {
        try { if (AuthKey is not null) await CallAsync("logout"); } catch { }
        AuthKey = null;
    }

    /// <summary>
    /// Once the server has ended the session, this throws ApiException with code 100, as the tests
    /// expect.
    /// </summary>
    public Task KeepAliveAsync(string productKind) => CallAsync("keepalive", ("productKind", productKind));

    /// 서버가 보는 내 주소. 알 수 없으면 ""
    public async Task<string> GetPublicIpAsync()
    {
        try { return (await CallAsync("ip")).GetProperty("ip").GetString() ?? ""; } catch { return ""; }
    }

    public async Task<List<NoticeItem>> GetNoticesAsync()
    {
        try
        {
            var r = await CallAsync("notices");
            return r.GetProperty("notices").EnumerateArray().Select(n => new NoticeItem(n.GetProperty("url").GetString() ?? "")).ToList();
        }
        catch { return new(); }
    }

    /// <summary>
    /// ownerId only labels the entries. The list is always the one for the member this instance is
    /// logged in as, and the default "" marks the main account.
    /// </summary>
    public async Task<List<FixedIpEntry>> GetFixedIpListAsync(string ownerId = "")
    {
        var r = await CallAsync("fixedips");
        return r.GetProperty("list").EnumerateArray().Select(e =>
        {
            var end = e.GetProperty("endDate").GetString() ?? "";
            return new FixedIpEntry
            {
                Ip = e.GetProperty("ip").GetString() ?? "",
                OwnerId = ownerId,
                ApplyType = e.GetProperty("applyType").GetString() ?? "",
                EndDate = end,
                EndAt = DateTime.TryParse(end, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null,
            };
        }).ToList();
    }

    /// 접속에 쓸 VPN 계정을 받는다. 돌려줄 때까지 다른 사람은 못 쓴다
    public async Task<VpnAccount> GetAccountAsync(string productKind, string serverKind, string fixedIp)
    {
        // fixedIp is posted for every product, and the tests pass "" for products that are not
        // fixed IPs.
        var r = await CallAsync("account", ("productKind", productKind), ("serverKind", serverKind), ("fixedIp", fixedIp));
        // A missing field throws; a JSON null becomes "".
        string S(string n) => r.GetProperty(n).GetString() ?? "";
        return new VpnAccount(S("vpnId"), S("server"), S("user"), S("pass"), S("fixedIp"));
    }

    public Task AccessLogAsync(bool connect, string ip, string product, string originIp)
        => CallAsync("accesslog", ("type", connect ? "connect" : "disconnect"), ("ip", ip), ("product", product), ("originIp", originIp));

    public Task ReturnAccountAsync(string vpnId) => CallAsync("return", ("vpnId", vpnId));

    /// <summary>
    /// The same endpoint as a normal return, with error=1 added.
    /// </summary>
    public Task ReturnAccountErrorAsync(string vpnId) => CallAsync("return", ("vpnId", vpnId), ("error", "1"));
}
