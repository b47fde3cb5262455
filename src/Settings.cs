/*
 * Keeps the user's choices in one JSON file. Load reads the file, falling back to defaults on any
 * failure, and remembers the path that Save writes back to. The main and extra accounts' passwords
 * are stored as base64 of DPAPI data scoped to the current Windows user.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaneTia;

public enum IpChangeMode { Manual, Sequential, Random }
public enum ProtocolMode { Auto, Pptp, L2tp, Sstp }
/// 다이얼러가 쓸 수 있는 프로토콜
public enum VpnProtocol { Pptp, L2tp, Sstp, Ikev2 }

public sealed class ExtraAccount
{
    public string Id { get; set; } = "";
    public string? ProtectedPassword { get; set; }
    /// <summary>
    /// Gives null when nothing is stored or the data can't be decrypted.
    /// </summary>
    public string? GetPassword() => Settings.Unprotect(ProtectedPassword);
    public void SetPassword(string? pw) => ProtectedPassword = Settings.Protect(pw);
}

/// <summary>The saved choices: one JSON file in the user's application-data folder.</summary>
public sealed class Settings
{
    /// <summary>
    /// Enums are written by name, so "Random" is stored rather than 2.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Private, so it is not serialized. Load sets it, and Save relies on that.
    /// </summary>
    private string _path = "";

    public string MemberId { get; set; } = "";
    public bool AutoLogin { get; set; }
    /// 비밀번호는 이 Windows 사용자만 풀 수 있게(DPAPI) 싸서 둔다
    public string? ProtectedPassword { get; set; }
    public string ServerKind { get; set; } = "";
    public string LastProductKind { get; set; } = "";
    public string LastFixedIp { get; set; } = "";
    public IpChangeMode IpChange { get; set; }
    public int AutoChangeMinutes { get; set; }
    public int FixedAutoChangeMinutes { get; set; }
    public bool FixedRotateRandom { get; set; }
    public ProtocolMode Protocol { get; set; }
    /// VPN 서버별로 마지막에 붙었던 프로토콜
    public Dictionary<string, VpnProtocol> GoodProtocolByServer { get; set; } = new();
    public bool ReconnectOnDrop { get; set; }
    public bool ConnectOnStart { get; set; }
    public bool CloseToTray { get; set; }
    public bool KoreaOnly { get; set; }
    public List<ExtraAccount> ExtraAccounts { get; set; } = new();
    public List<string> ExpiryAlerted { get; set; } = new();

    public string? GetPassword() => Unprotect(ProtectedPassword);
    public void SetPassword(string? pw) => ProtectedPassword = Protect(pw);

    /// 파일이 없거나 읽을 수 없으면 기본값
    public static Settings Load(string? path = null)
    {
        path ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaneTia", "settings.json");
        Settings s;
        // A missing or unreadable file, or broken JSON, gives defaults. A file holding just null
        // also gives defaults.
        try { s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json) ?? new(); }
        catch { s = new(); }
        s._path = path;
        return s;
    }

    public void Save()
    {
        // Creates the folder on the first save, so Save works before any file exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>
    /// null stays null, so no password is stored.
    /// </summary>
    internal static string? Protect(string? pw) => pw is null ? null
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(pw), null, DataProtectionScope.CurrentUser));

    internal static string? Unprotect(string? data)
    {
        if (data is null) return null;
        // Bad base64, or data protected by another Windows user, gives null rather than an
        // exception.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(data), null, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }
}
