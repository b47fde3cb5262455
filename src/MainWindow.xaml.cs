/*
 * Runs the main window of a VPN client: it builds product tabs from the login result, asks the
 * server for a VPN account, dials it through RasService with protocol fallback, and hands the
 * account back when the link ends. One `_state` field, changed only through SetState, drives the
 * buttons, tabs and tray icon. Several DispatcherTimers poll the link, keep the session alive, run
 * the elapsed clock, rotate IPs, and check for updates and expiring services. A connect goes
 * StartConnectAsync → ConnectAsync → GetAccountAsync → DialAsync, and any disconnect ends with
 * HangUpAsync then SafeReturnAsync, which uses the session saved in `_activeApi`. Extra accounts
 * each keep their own LegacyApi session in `_extraApis`, and closing either hides the window to
 * the tray or runs one cleanup pass that disconnects, logs out and shuts down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Controls = System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using WF = System.Windows.Forms;

namespace QuaneTia;

public partial class MainWindow
{
    /// <summary>
    /// A normal cycle is Idle → Connecting → Connected → Disconnecting → Idle. The connect button,
    /// the product tabs and the timer handlers all check this value before doing anything.
    /// </summary>
    private enum State { Idle, Connecting, Connected, Disconnecting }
    /// <summary>
    /// The combo box shows Name through this ToString override. Kind is the server kind that is
    /// sent to GetAccountAsync and saved in settings, and the saved selection is found again by
    /// matching Kind.
    /// </summary>
    private sealed record ServerChoice(string Name, string Kind)
    {
        public override string ToString() => Name;
    }
    /// <summary>
    /// A Value of 0 means automatic change is off. ConnectAsync starts `_autoChangeTimer` only when
    /// the chosen Value is above 0.
    /// </summary>
    private sealed record Minutes(string Name, int Value)
    {
        public override string ToString() => Name;
    }
    /// <summary>
    /// The first entry is the fallback when the saved ServerKind matches no entry. Its Kind is the
    /// same as the default ServerKind of the dynamic product in BuildProducts.
    /// </summary>
    private static readonly ServerChoice[] ServerChoices =
    [
        new("자동 배정", "quanetia001"),
        new("프리미엄 1", "premium001"), new("프리미엄 2", "premium002"), new("프리미엄 3", "premium003"),
        new("프리미엄 4", "premium004"), new("프리미엄 5", "premium005"), new("프리미엄 6", "premium006"),
        new("프리미엄 7", "premium007"), new("프리미엄 8", "premium008"), new("프리미엄 9", "premium009"),
    ];

    /// <summary>
    /// The pool used by the sequential and random modes of PickServerKind. It repeats the premium
    /// kinds of ServerChoices without the auto-assign entry, so the two lists have to be changed
    /// together.
    /// </summary>
    private static readonly string[] PremiumKinds =
        ["premium001", "premium002", "premium003", "premium004", "premium005",
         "premium006", "premium007", "premium008", "premium009"];

    private static readonly Minutes[] AutoChangeChoices =
    [
        new("사용 안 함", 0), new("5분마다", 5), new("10분마다", 10), new("30분마다", 30), new("60분마다", 60),
    ];

    /// <summary>
    /// BuildProducts reads the ProductActive and RemainDays arrays of this result by index.
    /// </summary>
    private readonly LoginResult _login;
    private readonly List<ProductItem> _products = new();
    private List<FixedIpEntry> _fixedIps = new();
    private List<NoticeItem> _notices = new();
    /// <summary>
    /// Started after a successful dial and stopped by StopConnectedTimers, so it only polls the
    /// link while connected.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Unlike the other connection timers, this one is started in the constructor and runs whether
    /// or not a VPN is up. Only logout, forced logout, update and close stop it.
    /// </summary>
    private readonly DispatcherTimer _keepAliveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
    private readonly DispatcherTimer _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// No interval is set here. ConnectAsync sets it from the chosen minutes every time a dial
    /// succeeds.
    /// </summary>
    private readonly DispatcherTimer _autoChangeTimer = new();
    private readonly DispatcherTimer _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
    private readonly DispatcherTimer _expiryTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
    private System.Drawing.Icon? _iconOff, _iconOn;
    private readonly WF.NotifyIcon _tray = new();
    private State _state = State.Idle;
    /// <summary>
    /// ConnectAsync sets these two fields and SafeReturnAsync clears them. A non-null `_account`
    /// means an account is still held and has to be handed back.
    /// </summary>
    private VpnAccount? _account;
    private ProductItem? _connectedProduct;
    /// <summary>
    /// Sent with every keep-alive. It stays "1" until a product tab is checked.
    /// </summary>
    private string _currentProductKind = "1";
    /// <summary>
    /// The public IP seen without the tunnel. It is read on load and again after each disconnect,
    /// and it is sent with the access logs.
    /// </summary>
    private string _originIp = "";
    private DateTime _connectedAt;
    /// <summary>
    /// Never reset. PickServerKind takes it modulo the pool size, so it simply cycles.
    /// </summary>
    private int _sequenceIndex;
    /// <summary>
    /// Counts automatic reconnects after a drop, up to 3. A user-started connect and any successful
    /// reconnect set it back to 0.
    /// </summary>
    private int _reconnectTries;
    /// <summary>
    /// `_exit` means cleanup has started, so Window_Closing lets the close through. `_closed` means
    /// OnClosed has run. `_trayExit` means the user picked exit from the tray menu, which skips
    /// only the hide-to-tray step.
    /// </summary>
    private bool _exit, _closed, _trayExit;
    /// <summary>
    /// The action of the message box button. It is replaced by every Show call, and the value
    /// "update:" runs ApplyUpdateAsync instead of opening a page.
    /// </summary>
    private string? _msgUrl;
    private readonly bool _autoConnect;
    /// <summary>
    /// One logged-in session per extra account, keyed by account id. The same dictionary object is
    /// handed to AccountsWindow.
    /// </summary>
    private readonly Dictionary<string, LegacyApi> _extraApis = new();
    /// <summary>
    /// True once the extra accounts have been logged in for this session. LogoutExtrasAsync resets
    /// it, so the next load logs them in again.
    /// </summary>
    private bool _extraLoaded;
    /// <summary>
    /// An empty owner id means the main account. An id without a session here also falls back to
    /// the main session.
    /// </summary>
    private LegacyApi ApiFor(string ownerId) => ownerId.Length > 0 && _extraApis.TryGetValue(ownerId, out var a) ? a : App.Api;
    private LegacyApi _activeApi = App.Api;      // 지금 연결에 쓴 계정 — 안전반환 때도 이 계정을 써야 한다
    /// <summary>
    /// Maps each product to its tab, so SetState can enable or disable the tabs and BuildProducts
    /// can check the last used one.
    /// </summary>
    private readonly Dictionary<ProductItem, Controls.RadioButton> _tabs = new();
    private ProductItem? _currentProduct;
    private bool _expiryCheckedOnce;
    private Updater.Info? _update;
    private bool _ready;   // InitializeComponent 중에는 Checked 이벤트가 먼저 온다

    public MainWindow(LoginResult login, bool autoConnect = false)
    {
        InitializeComponent();
        _login = login;
        _autoConnect = autoConnect;
        MemberText.Text = $"{App.Api.MemberId} 님  ·  v{Updater.Current.ToString(3)}";
        SettingsMemberText.Text = $"{App.Api.MemberId}   ·   보유 캐시 {login.TotalCash:N0}";
        // Falls back to the text "2.0" when the assembly has no version.
        VersionText.Text = "QuaneTia " + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.0");

        var s = App.Settings;
        ServerBox.ItemsSource = ServerChoices;
        // If the saved kind is not in the list, the auto-assign entry is selected.
        ServerBox.SelectedItem = ServerChoices.FirstOrDefault(c => c.Kind == s.ServerKind) ?? ServerChoices[0];
        AutoChangeBox.ItemsSource = AutoChangeChoices;
        AutoChangeBox.SelectedItem = AutoChangeChoices.FirstOrDefault(m => m.Value == s.AutoChangeMinutes) ?? AutoChangeChoices[0];
        FixedAutoChangeBox.ItemsSource = AutoChangeChoices;
        FixedAutoChangeBox.SelectedItem = AutoChangeChoices.FirstOrDefault(m => m.Value == s.FixedAutoChangeMinutes) ?? AutoChangeChoices[0];
        if (s.FixedRotateRandom) FixedRandomRadio.IsChecked = true;
        switch (s.IpChange)
        {
            case IpChangeMode.Sequential: SeqRadio.IsChecked = true; break;
            case IpChangeMode.Random:     RandomRadio.IsChecked = true; break;
            default:                      ManualRadio.IsChecked = true; break;
        }
        // PPTP/L2TP은 이제 쓰지 않는다
        if (s.Protocol is ProtocolMode.Pptp or ProtocolMode.L2tp) { s.Protocol = ProtocolMode.Auto; s.Save(); }
        // 서버별로 기억해 둔 PPTP/L2TP 도 지운다
        var oldProtos = s.GoodProtocolByServer.Where(kv => kv.Value is VpnProtocol.Pptp or VpnProtocol.L2tp).Select(kv => kv.Key).ToList();
        // Settings are saved only when at least one stale entry was removed.
        if (oldProtos.Count > 0) { foreach (var k in oldProtos) s.GoodProtocolByServer.Remove(k); s.Save(); }
        // Only the SSTP and auto radios are set here. Any saved mode other than Sstp shows as
        // auto.
        if (s.Protocol == ProtocolMode.Sstp) SstpRadio.IsChecked = true; else AutoRadio.IsChecked = true;
        ReconnectCheck.IsChecked = s.ReconnectOnDrop;
        ConnectOnStartCheck.IsChecked = s.ConnectOnStart;
        CloseToTrayCheck.IsChecked = s.CloseToTray;
        if (s.KoreaOnly) KoreaOnlyRadio.IsChecked = true; else AllTrafficRadio.IsChecked = true;

        // The tab checked inside BuildProducts fires ProductTab_Checked while `_ready` is still
        // false. Setting `_ready` only after this keeps the restore of saved values from being
        // written straight back by the change handlers.
        BuildProducts();
        SetupTray();
        _ready = true;

        _statusTimer.Tick += StatusTimer_Tick;
        _keepAliveTimer.Tick += KeepAliveTimer_Tick;
        // Uses TotalHours, so the hours go past 24 instead of wrapping. For example, 26 h 5 min 3
        // s shows as "26:05:03".
        _clockTimer.Tick += (_, __) => { if (_state == State.Connected) { var t = DateTime.Now - _connectedAt; ElapsedText.Text = $@"{(int)t.TotalHours:00}:{t:mm\:ss}"; } };
        // Only fires a change while connected, and only when the connected product allows one: a
        // server choice, or two or more fixed IPs in the list.
        _autoChangeTimer.Tick += async (_, __) => { if (_state == State.Connected && CanChangeIp(_connectedProduct)) await ChangeIpAsync(); };
        _keepAliveTimer.Start();
        _updateTimer.Tick += async (_, __) => await BackgroundUpdateAsync();
        _updateTimer.Start();
        _expiryTimer.Tick += async (_, __) => await CheckExpiryAsync();
        _expiryTimer.Start();

        // Order matters here. A leftover connection is hung up first, so the origin IP read next
        // is the user's own address, not a tunnel address.
        Loaded += async (_, __) =>
        {
            // 비정상 종료 등으로 살아 있는 연결을 떠안으면 같은 계정이 서버에 걸려 있게 된다
            if (await RasService.IsConnectedAsync()) await RasService.HangUpAsync();
            // Read before any dial, so access logs report the address the user had without the
            // VPN.
            _originIp = await App.Api.GetPublicIpAsync();
            RefreshServiceRow();
            _notices = await App.Api.GetNoticesAsync();
            if (_notices.Count > 0)
            {
                // 공지 개수를 먼저 보여 준다
                NoticeCount.Text = _notices.Count.ToString();
                NoticeButton.Visibility = Visibility.Visible;
            }
            // Runs only when there is at least one product. It is awaited, so the update and
            // expiry checks start only after the connect attempt has finished.
            if (_autoConnect && _products.Count > 0) await StartConnectAsync();   // 자동로그인 + 시작 시 자동 접속
            // Not awaited, so the expiry check below starts while this network call may still be
            // pending.
            CheckUpdateAsync(manual: false);
            await CheckExpiryAsync();
        };
    }

    // ── 기간 만료 임박 ───────────────────────────────────────────
    private async Task CheckExpiryAsync()
    {
        // Called by a timer as well, so it stops once the window has closed.
        if (_closed) return;
        // The EndAt values from the server are Seoul time, so "now" has to be in the same zone.
        var now = KoreaNow();
        var soon = new List<string>();
        var keys = new List<string>();

        // 고정IP는 계정마다 따로 묶여 있으니 계정별로 보여 준다
        if (_products.Any(p => p.IsFixedIp))
        {
            // Logs in the extra accounts first if that has not happened yet. This is done only
            // when idle, so it never runs during a connect.
            if (!_extraLoaded && App.Settings.ExtraAccounts.Count > 0 && _state == State.Idle) await LoadFixedIpsAsync();
            var lists = new List<FixedIpEntry>();
            // Each account's request fails on its own. A broken session only drops that account's
            // entries from the list.
            try { lists.AddRange(await App.Api.GetFixedIpListAsync()); } catch { }
            foreach (var (id, api) in _extraApis.ToList())
                try { lists.AddRange(await api.GetFixedIpListAsync(id)); } catch { }
            foreach (var f in lists)
            {
                // Keeps entries that end within the next 24 hours. With now at 10:00, an end at
                // 09:00 the next day (23 h away) is kept, while an entry with no end, an end
                // already past, or an end 25 h away is skipped.
                if (f.EndAt is not { } end || end <= now || end - now > TimeSpan.FromHours(24)) continue;
                // The owner falls back to the main member id, so the same IP under two owners
                // gives two keys. The key is checked against earlier runs (the settings) and
                // against this run (`keys`).
                var key = $"{(f.OwnerId.Length > 0 ? f.OwnerId : App.Api.MemberId)}|{f.Ip}|{f.EndDate}";
                if (App.Settings.ExpiryAlerted.Contains(key) || keys.Contains(key)) continue;
                keys.Add(key);
                soon.Add($"고정IP {f.Ip}{(f.OwnerId.Length > 0 ? $" (계정 {f.OwnerId})" : "")} — {end:M월 d일 HH:mm} 종료");
            }
        }
        // 유동IP 같은 기간제는 실행할 때 한 번, 같은 날에는 한 번만 알린다
        if (!_expiryCheckedOnce)
        {
            _expiryCheckedOnce = true;
            // This branch runs once per window lifetime. It covers non-fixed products whose
            // remaining days are above 0 and at most 1.
            foreach (var p in _products.Where(p => !p.IsFixedIp && p.RemainDays is > 0 and <= 1))
            {
                // The key ends with today's date, so the same product alerts at most once per day.
                var key = $"{App.Api.MemberId}|{p.ServerKind}|{now:yyyy-MM-dd}";
                if (App.Settings.ExpiryAlerted.Contains(key)) continue;
                keys.Add(key);
                soon.Add($"{p.Name} — 남은 기간 1일 이하");
            }
        }

        // Checks `_closed` again because the window may have closed during the awaits above.
        if (_closed || soon.Count == 0) return;

        // 지난 약속은 적어 두지 않는다
        App.Settings.ExpiryAlerted.RemoveAll(k => DateTime.TryParse(k[(k.LastIndexOf('|') + 1)..], out var d) && d < now.AddDays(-2));

        // Saved before anything is shown, so the next timer tick does not raise the same alert
        // again.
        App.Settings.ExpiryAlerted.AddRange(keys);
        App.Settings.Save();
        var title = soon.Count == 1 ? "서비스 기간이 하루 안에 끝납니다" : $"서비스 {soon.Count}개의 기간이 하루 안에 끝납니다";
        Show(new UserMessage(title, string.Join("\n", soon) + "\n끝나면 접속이 끊깁니다. 계속 쓰려면 미리 연장해 주세요.",
                             "연장하기", "https://www.provider.example/myzone/ip"));
        // A failed balloon is ignored, because the in-window message above already carries the
        // same text.
        try { _tray.ShowBalloonTip(10000, $"QuaneTia · {title}", string.Join("\n", soon), WF.ToolTipIcon.Warning); } catch { }
    }

    /// LegacyApi가 읽는 서버 시각은 모두 서울 기준이다. UTC를 그대로 쓰면 9시간 차이가 난다.
    private static DateTime KoreaNow()
    {
        // Uses the Windows time zone id. If that lookup throws, the result is UTC plus a fixed
        // nine-hour offset.
        try { return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Korea Standard Time"); }
        catch { return DateTime.UtcNow.AddHours(9); }
    }

    // ── 업데이트: 시작할 때 + 6시간마다 확인해서 알린다 ──────────────
    private async Task CheckUpdateAsync(bool manual)
    {
        // The button stays disabled until the check returns. An automatic check leaves the text
        // empty while it waits.
        UpdateCheckButton.IsEnabled = false;
        UpdateText.Text = manual ? "확인하는 중..." : "";
        _update = await Updater.CheckAsync();
        UpdateCheckButton.IsEnabled = true;
        if (_update is null) { UpdateText.Text = "지금 버전(v" + Updater.Current.ToString(3) + ")이 최신입니다."; return; }
        UpdateText.Text = $"새 버전 {_update.Version} 이 있습니다. {_update.Notes}";
        // The action "update:" is routed by MsgAction_Click to ApplyUpdateAsync.
        Show(new UserMessage($"새 버전 {_update.Version} 이 있습니다", _update.Notes, "지금 업데이트", "update:"));
    }

    /// 연결 중이 아니고 자동로그인이면 묻지 않고 바로 받는다
    private async Task BackgroundUpdateAsync()
    {
        // While connected, or without auto-login, this only notifies, just like the start-up
        // check. Otherwise it downloads and restarts without asking.
        if (_state != State.Idle || !App.Settings.AutoLogin) { await CheckUpdateAsync(false); return; }
        _update = await Updater.CheckAsync();
        if (_update is null) return;
        Show(new UserMessage($"새 버전 {_update.Version} 으로 바꾸는 중입니다", "끝나면 자동으로 다시 켜집니다."));
        await ApplyUpdateAsync();
    }

    private async void UpdateCheck_Click(object sender, RoutedEventArgs e) => await CheckUpdateAsync(true);

    private async Task ApplyUpdateAsync()
    {
        if (_update is null) return;
        // Disconnects first, so the held account is handed back before the application exits.
        if (_state is State.Connected or State.Connecting) await DisconnectAsync(userRequested: true);
        MsgAction.IsEnabled = false;
        // The Progress callback writes the percentage into the message detail. For example, 42
        // shows as "... 42%".
        var progress = new Progress<int>(p => MsgDetail.Text = $"내려받는 중... {p}%");
        MsgDetail.Text = "내려받는 중...";
        if (!await Updater.DownloadAndApplyAsync(_update, progress))
        {
            MsgAction.IsEnabled = true;
            Show(new UserMessage("업데이트를 내려받지 못했습니다", "잠시 후 다시 시도하거나 홈페이지에서 새 버전을 받아 주세요.", "홈페이지", "https://www.provider.example/"));
            return;
        }
        // Set before Shutdown, so Window_Closing returns at once instead of hiding to the tray or
        // running its own cleanup.
        _exit = true;
        _keepAliveTimer.Stop();
        await App.Api.LogoutAsync();
        await LogoutExtrasAsync();
        _tray.Visible = false;
        Application.Current.Shutdown();    // 바로 켜기는 Updater가 예약해 뒀다
    }

    // ══ 설정 화면 ══════════════════════════════════════════════════
    private void ShowPanel(UIElement panel)
    {
        // Exactly one panel is shown. Any other element passed in hides both.
        MainPanel.Visibility = panel == MainPanel ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = panel == SettingsPanel ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Setting_Changed(object sender, RoutedEventArgs e)
    {
        // Every settings control saves immediately once construction is done.
        if (_ready) SaveChoices();   // 첫 InitializeComponent 중에는 컨트롤이 아직 null — 이후 변경은 즉시 저장
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e) => ShowPanel(SettingsPanel);
    /// <summary>
    /// Saves again on the way back, which covers controls that do not raise Setting_Changed.
    /// </summary>
    private void BackToMain_Click(object sender, RoutedEventArgs e) { SaveChoices(); ShowPanel(MainPanel); }

    /// 지금 화면의 선택과 설정을 모두 저장한다
    private void SaveChoices()
    {
        var s = App.Settings;
        // These three fields are only overwritten when there is a selection. A missing selection
        // keeps the value saved before.
        if (CurrentProduct is { } p) s.LastProductKind = p.ProductKind;
        if (FixedIpList.SelectedItem is FixedIpEntry f) s.LastFixedIp = f.Ip;
        if (ServerBox.SelectedItem is ServerChoice c) s.ServerKind = c.Kind;
        s.IpChange = SeqRadio.IsChecked == true ? IpChangeMode.Sequential
                   : RandomRadio.IsChecked == true ? IpChangeMode.Random : IpChangeMode.Manual;
        // No selection is saved as 0, which means off.
        s.AutoChangeMinutes = (AutoChangeBox.SelectedItem as Minutes)?.Value ?? 0;
        s.FixedRotateRandom = FixedRandomRadio.IsChecked == true;
        s.FixedAutoChangeMinutes = (FixedAutoChangeBox.SelectedItem as Minutes)?.Value ?? 0;
        // The radios are checked in this order, so if several were somehow checked, L2TP would win
        // over PPTP and SSTP.
        s.Protocol = L2tpRadio.IsChecked == true ? ProtocolMode.L2tp
                   : PptpRadio.IsChecked == true ? ProtocolMode.Pptp
                   : SstpRadio.IsChecked == true ? ProtocolMode.Sstp : ProtocolMode.Auto;
        s.ReconnectOnDrop = ReconnectCheck.IsChecked == true;
        s.ConnectOnStart = ConnectOnStartCheck.IsChecked == true;
        s.CloseToTray = CloseToTrayCheck.IsChecked == true;
        s.KoreaOnly = KoreaOnlyRadio.IsChecked == true;
        s.Save();
    }

    // ══ 상품 탭 ═══════════════════════════════════════════════════
    private void BuildProducts()
    {
        // An index past the end of the array counts as inactive, and a missing day count counts as
        // 0, so shorter arrays from the server do not throw.
        bool Active(int i) => i < _login.ProductActive.Length && _login.ProductActive[i];
        int Days(int i) => i < _login.RemainDays.Length ? _login.RemainDays[i] : 0;

        // The order of these adds is the tab order.
        if (Active(5)) _products.Add(new ProductItem { Name = "고정IP", ProductKind = "6", ServerKind = "fixed", IsFixedIp = true, RemainDays = Days(3) });
        if (Active(2)) _products.Add(new ProductItem { Name = "고정IP (리퍼)", ProductKind = "3", ServerKind = "fixed_refurbish", IsFixedIp = true, RemainDays = Days(2) });
        if (Active(0)) _products.Add(new ProductItem { Name = "유동IP", ProductKind = "1", ServerKind = "quanetia001", CanChooseServer = true, RemainDays = Days(0) });
        if (Active(1)) _products.Add(new ProductItem { Name = "유동IP (일반)", ProductKind = "2", ServerKind = "normal", RemainDays = Days(1) });
        // Two products share ProductKind "2", so restoring by LastProductKind below picks the
        // first of them.
        if (Active(3)) _products.Add(new ProductItem { Name = "1일 무료 체험", ProductKind = "2", ServerKind = "quanetia000", RemainDays = Days(1) });

        // 본계정에 고정IP가 없어도 추가 계정이 있으면 고정IP 탭을 보여 준다
        if (!_products.Any(p => p.IsFixedIp) && App.Settings.ExtraAccounts.Count > 0)
            _products.Insert(0, new ProductItem { Name = "고정IP", ProductKind = "6", ServerKind = "fixed", IsFixedIp = true });

        // With no products no tabs are built, so CurrentProduct stays null and StartConnectAsync
        // returns early.
        if (_products.Count == 0)
        {
            NoProductText.Visibility = Visibility.Visible;
            ConnectButton.IsEnabled = false;
            return;
        }

        _tabs.Clear();
        foreach (var p in _products)
        {
            // The shared GroupName makes the tabs mutually exclusive. Tag carries the product to
            // ProductTab_Checked.
            var tab = new Controls.RadioButton { Content = p.Name, GroupName = "prod", Style = (Style)FindResource("TabRadio"), Tag = p };
            tab.Checked += ProductTab_Checked;
            ProductTabPanel.Children.Add(tab);
            _tabs[p] = tab;
        }

        // 마지막에 썼던 상품을 다시 고른다
        var first = _products.FirstOrDefault(p => p.ProductKind == App.Settings.LastProductKind) ?? _products[0];
        // Checking the tab raises Checked, and that is what sets `_currentProduct` and the panels.
        _tabs[first].IsChecked = true;
    }

    private ProductItem? CurrentProduct => _currentProduct;

    private async void ProductTab_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not Controls.RadioButton rb || rb.Tag is not ProductItem p) return;
        // `_currentProductKind` is what KeepAliveTimer_Tick sends to the server.
        _currentProduct = p;
        _currentProductKind = p.ProductKind;
        DynamicPanel.Visibility = p.CanChooseServer ? Visibility.Visible : Visibility.Collapsed;
        FixedPanel.Visibility = p.IsFixedIp ? Visibility.Visible : Visibility.Collapsed;
        AddAccountButton.Visibility = p.IsFixedIp ? Visibility.Visible : Visibility.Collapsed;

        if (p.IsFixedIp)
        {
            // The list is reloaded every time a fixed tab is chosen, so entries added on the
            // website show up without a restart.
            await LoadFixedIpsAsync();
            RebindFixedList(p);
        }
        if (_ready) SaveChoices();                 // 이후의 탭 클릭도 저장 — 창을 닫으면 마지막 선택이 남아 있어야 한다
        RefreshServiceRow();
    }

    /// 이 상품에서 쓸 수 있는 고정IP만 목록에 보여 준다
    private void RebindFixedList(ProductItem p)
    {
        // 본계정 고정IP는 이 상품 종류의 것만, 추가 계정 것은 모두 보여 준다
        var shown = _fixedIps.Where(f => f.OwnerId.Length > 0 || f.ApplyType == p.ServerKind).ToList();
        FixedIpList.ItemsSource = shown;
        // Restores the last used IP if it is shown, otherwise the first entry. An empty list
        // leaves nothing selected.
        FixedIpList.SelectedItem = shown.FirstOrDefault(f => f.Ip == App.Settings.LastFixedIp) ?? shown.FirstOrDefault();
        // Rotation needs at least two entries, which matches CanChangeIp.
        FixedRotatePanel.Visibility = shown.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// 설정된 고정IP 목록 — 계정별. 계정을 하나도 추가하지 않아도 본계정 것은 보인다
    private async Task LoadFixedIpsAsync()
    {
        var all = new List<FixedIpEntry>();
        try { all.AddRange(await App.Api.GetFixedIpListAsync()); }
        catch (ApiException ex) { HandleApiError(ex); if (ex.Code == 100) return; }
        catch (Exception ex) { Show(Messages.Network(ex)); }

        if (!_extraLoaded)
        {
            _extraLoaded = true;
            // 재시작 뒤에는 비밀번호가 남아 있으니 다시 로그인해 둔다
            foreach (var acc in App.Settings.ExtraAccounts.ToList())
                if (!_extraApis.ContainsKey(acc.Id) && acc.GetPassword() is { } pw)
                    try { var api = new LegacyApi(); await api.LoginAsync(acc.Id, pw); _extraApis[acc.Id] = api; }
                    catch { }
        }
        foreach (var (id, api) in _extraApis)
            try { all.AddRange(await api.GetFixedIpListAsync(id)); } catch { }

        // The whole list is replaced. RebindFixedList then filters it for the current tab.
        _fixedIps = all;
    }

    private void IpMode_Changed(object sender, RoutedEventArgs e)
    {
        // ServerKindRow — 최초 생성자 전 null 가능하므로 null 가드 주의
        if (ServerKindRow is not null)
            ServerKindRow.Visibility = ManualRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void ManageAccounts_Click(object sender, RoutedEventArgs e)
    {
        // The dialog gets the live session dictionary, so sessions it adds or removes are the ones
        // used here.
        var dlg = new AccountsWindow(_extraApis) { Owner = this };
        dlg.ShowDialog();
        if (!dlg.Changed) return;

        // 계정이 바뀌었으니 고정IP 목록을 다시 읽는다
        await LoadFixedIpsAsync();
        if (CurrentProduct is { IsFixedIp: true } p) { RebindFixedList(p); RefreshServiceRow(); }
    }

    private void RefreshServiceRow()
    {
        // Returns while connected so the connection detail set by SetState is not overwritten.
        if (_state == State.Connected) return;
        var p = CurrentProduct;
        if (p is null) { StatusLine.Text = ""; return; }

        if (p.IsFixedIp)
        {
            var sel = FixedIpList.SelectedItem as FixedIpEntry;
            StatusLine.Text = sel is null ? "접속할 고정IP 를 목록에서 고르세요"
                                          : $"선택: {sel.Ip} ({sel.OwnerLabel})   ·   내 IP {_originIp}";
        }
        else
        {
            var mode = SeqRadio.IsChecked == true ? "순차" : RandomRadio.IsChecked == true ? "랜덤" : "자동 배정";
            StatusLine.Text = $"유동IP · {mode}   ·   내 IP {_originIp}";
        }
    }

    private void FixedIpList_SelectionChanged(object sender, Controls.SelectionChangedEventArgs e)
    {
        if (FixedIpList.SelectedItem is FixedIpEntry f)
        {
            // Each selection is saved at once, so a restart comes back to the same IP.
            App.Settings.LastFixedIp = f.Ip;
            App.Settings.Save();
        }
        RefreshServiceRow();
    }

    // 고정IP 더블클릭 — 이미 접속해 있으면 그 IP로 바꿔 접속한다. 아니면 그 IP로 새로 접속.
    private async void FixedIpList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FixedIpList.SelectedItem is not FixedIpEntry f) return;
        if (_state == State.Connected)
        {
            // Double-clicking the entry that is already live does nothing. Clicks while connecting
            // or disconnecting are ignored too.
            if (!f.Live) await SwitchFixedIpAsync(f);
            return;
        }
        if (_state == State.Idle) await StartConnectAsync();
    }

    /// 접속 중인 고정IP 를 다른 번호로 바꾼다 — 끊고 그 IP 로 다시 접속한다.
    private async Task SwitchFixedIpAsync(FixedIpEntry target)
    {
        // Prefers the connected product, because the visible tab may differ from it.
        var product = _connectedProduct ?? CurrentProduct;
        if (product is null || !product.IsFixedIp) return;

        StopConnectedTimers();
        SetState(State.Disconnecting, "IP 를 바꾸는 중");
        try { await RasService.HangUpAsync(); } catch { }
        // Not awaited, so the reconnect starts right away. SafeReturnAsync copies and clears the
        // account fields before its first await, so ConnectAsync cannot overwrite them before they
        // are read.
        _ = SafeReturnAsync(false);

        // Fixed products do not choose servers, so their own ServerKind is used.
        await ConnectAsync(product, product.ServerKind, target);
    }

    /// 바로 접속·IP 자동변경이 모두 이 함수로 서버를 고른다
    private string PickServerKind(ProductItem product)
    {
        if (!product.CanChooseServer) return product.ServerKind;

        if (SeqRadio.IsChecked == true)
        {
            // Cycles through the pool. An index of 10 gives 10 % 9 = 1, which is "premium002".
            var kind = PremiumKinds[_sequenceIndex % PremiumKinds.Length];
            _sequenceIndex++;
            return kind;
        }
        if (RandomRadio.IsChecked == true) return PremiumKinds[Random.Shared.Next(PremiumKinds.Length)];
        // Manual mode uses the combo box choice, falling back to the product's default kind.
        return (ServerBox.SelectedItem as ServerChoice)?.Kind ?? product.ServerKind;
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // The same button connects and disconnects. Clicks during a transition are ignored.
        if (_state == State.Connected) { await DisconnectAsync(userRequested: true); return; }
        if (_state != State.Idle) return;
        await StartConnectAsync();
    }

    private async Task StartConnectAsync()
    {
        var product = CurrentProduct;
        if (product is null) return;

        FixedIpEntry? fixedIp = null;
        if (product.IsFixedIp)
        {
            fixedIp = FixedIpList.SelectedItem as FixedIpEntry;
            if (fixedIp is null)
            {
                Show(new UserMessage("설정된 고정IP 가 없습니다", "홈페이지 마이존 › 고정IP 설정에서 IP 를 먼저 지정해 주세요.",
                                     "마이존 열기", "https://www.provider.example/site/myzone/fixedip_renew.php?fixedipViewType=1"));
                return;
            }
        }

        // 접속할 때의 선택을 저장해 둔다
        SaveChoices();
        // A connect started by the user gives the automatic reconnects a fresh budget.
        _reconnectTries = 0;
        await ConnectAsync(product, PickServerKind(product), fixedIp);
    }

    /// 계정을 받아 다이얼한다 — 붙으면 타이머와 접속 기록을 시작하고 true
    private async Task<bool> ConnectAsync(ProductItem product, string serverKind, FixedIpEntry? fixedIp)
    {
        SetState(State.Connecting, fixedIp is null ? $"{product.Name} 접속 중..." : $"고정IP {fixedIp.Ip} 접속 중...");
        // 추가 계정의 고정IP 는 그 계정의 세션으로 받는다
        var api = fixedIp is null ? App.Api : ApiFor(fixedIp.OwnerId);
        UserMessage? failed = null;
        ApiException? refused = null;
        try
        {
            // The fields are set right after the account is issued, so the failure path's
            // SafeReturnAsync can hand it back even if every dial fails.
            var account = await api.GetAccountAsync(product.ProductKind, serverKind, fixedIp?.Ip ?? "");
            _account = account;
            _connectedProduct = product;
            _activeApi = api;

            var s = App.Settings;
            // 자동: 이 서버에서 붙었던 프로토콜을 먼저, 다음으로 SSTP, IKEv2
            VpnProtocol[] protos = s.Protocol switch
            {
                ProtocolMode.Sstp => [VpnProtocol.Sstp],
                ProtocolMode.L2tp => [VpnProtocol.L2tp],
                ProtocolMode.Pptp => [VpnProtocol.Pptp],
                _ => s.GoodProtocolByServer.TryGetValue(account.Server, out var good)
                     ? new[] { good, VpnProtocol.Sstp, VpnProtocol.Ikev2 }.Distinct().ToArray()
                     : [VpnProtocol.Sstp, VpnProtocol.Ikev2],
            };
            foreach (var proto in protos)
            {
                ConnLog($"{product.Name} {account.Server} {account.FixedIp} {proto} 다이얼");
                // A return value of 0 is success. Any other code records a failure message and
                // moves on to the next protocol.
                var error = await RasService.DialAsync(account.Server, account.UserName, account.Password, proto, s.KoreaOnly);
                ConnLog(error == 0 ? "연결됨" : $"실패 {error}");
                if (error != 0)
                {
                    failed = new UserMessage($"VPN 에 접속하지 못했습니다 (오류 {error})", "잠시 후 다시 시도하거나 다른 서버를 골라 주세요.");
                    continue;
                }

                // A working protocol is remembered only in auto mode, so a forced protocol never
                // changes the saved preference.
                if (s.Protocol == ProtocolMode.Auto) { s.GoodProtocolByServer[account.Server] = proto; s.Save(); }
                _connectedAt = DateTime.Now;
                ProtoText.Text = proto == VpnProtocol.Ikev2 ? "IKEv2" : proto.ToString().ToUpperInvariant();
                MarkLive(fixedIp);
                SetState(State.Connected, $"{product.Name} · {(fixedIp?.Ip ?? account.Server)}");
                _statusTimer.Start();
                _clockTimer.Start();
                // Fixed IPs and dynamic IPs keep separate auto-change intervals.
                var minutes = fixedIp is null ? s.AutoChangeMinutes : s.FixedAutoChangeMinutes;
                if (minutes > 0) { _autoChangeTimer.Interval = TimeSpan.FromMinutes(minutes); _autoChangeTimer.Start(); }
                // 접속 기록 — 끝은 SafeReturnAsync 가 보낸다
                try { await api.AccessLogAsync(true, fixedIp?.Ip ?? account.Server, product.Name.Replace(" ", ""), _originIp); } catch { }
                return true;
            }
        }
        catch (ApiException ex) { refused = ex; }
        catch (Exception ex) { failed = Messages.Network(ex); }

        // Reached when every protocol failed or an exception was thrown. One of `refused` or
        // `failed` is always set here, because the protocol list is never empty.
        await SafeReturnAsync(error: true);
        SetState(State.Idle, "");
        if (refused is not null) HandleApiError(refused); else Show(failed!);
        return false;
    }

    private async Task DisconnectAsync(bool userRequested)
    {
        StopConnectedTimers();
        SetState(State.Disconnecting, "연결을 끊는 중");

        try { await RasService.HangUpAsync(); } catch { }
        // A disconnect the user asked for returns the account normally. Any other disconnect
        // returns it as an error.
        await SafeReturnAsync(error: !userRequested);
        MarkLive(null);
        SetState(State.Idle, "");

        // Read again after the tunnel is down, so the shown IP is the user's own.
        _originIp = await App.Api.GetPublicIpAsync();
        RefreshServiceRow();
    }

    /// 지금 접속해 있는 것을 표시
    private void MarkLive(FixedIpEntry? live)
    {
        // Uses reference equality, so only the exact entry object passed in is flagged, and null
        // clears every flag. Refresh makes the list re-read each entry.
        foreach (var f in _fixedIps) f.Live = ReferenceEquals(f, live);
        FixedIpList.Items.Refresh();
    }

    private async void ChangeIpButton_Click(object sender, RoutedEventArgs e) => await ChangeIpAsync();

    /// 고정IP 순환은 목록에 둘 이상 있을 때만 의미가 있다
    private bool CanChangeIp(ProductItem? p)
        => p is not null && (p.CanChooseServer || (p.IsFixedIp && FixedIpList.Items.Count >= 2));

    private void FixedAutoChange_Changed(object sender, Controls.SelectionChangedEventArgs e)
    {
        // 재시작한 뒤에도 자동변경이 유지되게 한다
        if (_ready) SaveChoices();
    }

    /// 고정IP 접속 중 IP 변경 — 목록의 다음(또는 임의의) IP로 바꿔 다시 접속한다.
    private async Task RotateFixedIpAsync()
    {
        // Works on the list as shown, so it stays within the entries RebindFixedList kept.
        var list = FixedIpList.Items.Cast<FixedIpEntry>().ToList();
        if (list.Count < 2) return;
        // Gives -1 when no entry is live. Sequential mode then goes to index 0, and random mode
        // may pick any entry.
        var i = list.FindIndex(f => f.Live);
        int next;
        if (FixedRandomRadio.IsChecked == true)
        {
            // Rolls again until the pick differs from the live entry. The loop is entered only
            // with two or more entries, so it ends.
            do next = Random.Shared.Next(list.Count); while (next == i);
        }
        else next = (i + 1) % list.Count;
        // The selection is moved too, so the list, the saved LastFixedIp and a later reconnect all
        // point at the new IP.
        FixedIpList.SelectedItem = list[next];
        await SwitchFixedIpAsync(list[next]);
    }

    /// 다른 서버로 IP를 바꾼다 — 같은 계정을 끊었다가 다른 서버로 다시 붙는다
    private async Task ChangeIpAsync()
    {
        // 고정IP는 목록의 다른 IP로 바꾼다
        if (_state == State.Connected && _connectedProduct is { IsFixedIp: true } && CanChangeIp(_connectedProduct))
        { await RotateFixedIpAsync(); return; }

        if (_state != State.Connected || _connectedProduct is not { CanChooseServer: true } product) return;
        // The server is picked before hanging up, which also advances the sequential index.
        var serverKind = PickServerKind(product);

        StopConnectedTimers();
        SetState(State.Disconnecting, "IP 를 바꾸는 중");
        try { await RasService.HangUpAsync(); } catch { }
        // Same reason as in SwitchFixedIpAsync: the old fields are captured before ConnectAsync
        // replaces them.
        _ = SafeReturnAsync(error: false);

        await ConnectAsync(product, serverKind, null);
    }

    private static void ConnLog(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaneTia");
            Directory.CreateDirectory(dir);
            var p = Path.Combine(dir, "connect.log");
            if (File.Exists(p) && new FileInfo(p).Length > 1_000_000) File.Delete(p);
            File.AppendAllText(p, $"[{DateTime.Now:MM-dd HH:mm:ss}] {s}\r\n");
        }
        catch { }
    }

    /// 접속 중에만 도는 타이머들 — 끊고 다시 붙을 때(IP 변경·고정IP 전환)는 상태 확인이 다음 접속의 것을 보면 안 된다
    private void StopConnectedTimers() { _statusTimer.Stop(); _clockTimer.Stop(); _autoChangeTimer.Stop(); }

    private async Task LogoutExtrasAsync()
    {
        // Iterates over a copy, then clears the dictionary and `_extraLoaded`, so the next
        // LoadFixedIpsAsync logs the accounts in again.
        foreach (var api in _extraApis.Values.ToList())
            try { await api.LogoutAsync(); } catch { }
        _extraApis.Clear();
        _extraLoaded = false;
    }

    private async Task SafeReturnAsync(bool error)
    {
        var account = _account;
        var product = _connectedProduct;
        var api = _activeApi;     // 접속에 쓴 계정으로 안전반환을 해야 한다
        _account = null;
        _connectedProduct = null;
        _activeApi = App.Api;
        // With no account held, or a session without an AuthKey, nothing is sent.
        if (account is null || api.AuthKey is null) return;

        // 안전반환과 접속종료 기록을 함께 보낸다
        var logTask = product is null ? Task.CompletedTask :
            api.AccessLogAsync(false,
                               account.FixedIp.Length > 0 ? account.FixedIp : account.Server,
                               product.Name.Replace(" ", ""),
                               _originIp);
        try
        {
            var returnTask = error ? api.ReturnAccountErrorAsync(account.VpnId) : api.ReturnAccountAsync(account.VpnId);
            await Task.WhenAll(logTask, returnTask);
        }
        catch { /* 반환 실패는 사용자에게 보일 일이 아니다 */ }
    }

    private async void StatusTimer_Tick(object? sender, EventArgs e)
    {
        if (_state != State.Connected) return;
        if (await RasService.IsConnectedAsync()) return;

        // 끊겼는데 상태를 "연결됨"으로 남겨 두면 사용자는 접속이 됐다고 믿는다
        _statusTimer.Stop();
        _clockTimer.Stop();
        _autoChangeTimer.Stop();
        var product = _connectedProduct;
        // 재접속은 지금 떠 있던 고정IP 에 그대로 다시 붙는다
        var reuse = product?.IsFixedIp == true ? FixedIpList.SelectedItem as FixedIpEntry : null;
        await SafeReturnAsync(error: true);                       // 쓰던 계정을 돌려준다
        SetState(State.Idle, "");

        // Allows up to 3 attempts, each after a 3 s pause. Once the third attempt fails, the next
        // drop shows the final message. A success hides the message and resets the count.
        if (App.Settings.ReconnectOnDrop && product is not null && _reconnectTries < 3)
        {
            _reconnectTries++;
            Show(new UserMessage($"연결이 끊어져 다시 접속합니다 ({_reconnectTries}/3)", ""));
            await Task.Delay(3000);
            if (await ConnectAsync(product, PickServerKind(product), reuse)) { HideMessage(); _reconnectTries = 0; }
            return;
        }
        Show(new UserMessage("VPN 연결이 끊어졌습니다", "다시 접속해 주세요."));
    }

    private async void KeepAliveTimer_Tick(object? sender, EventArgs e)
    {
        // Skips when the main session has no AuthKey.
        if (App.Api.AuthKey is null) return;
        try
        {
            await App.Api.KeepAliveAsync(_currentProductKind);
        }
        catch (ApiException ex) when (ex.Code == 100)
        {
            // Code 100 means the session is gone, so the user is sent back to login. Other
            // failures are treated as temporary.
            await ForceLogoutAsync(Messages.FromApi(ex));
        }
        catch { /* 일시적 네트워크 오류는 무시 */ }
    }

    // ══ 트레이 ════════════════════════════════════════════════════
    /// 트레이 아이콘 — 연결 중일 때만 초록색 점을 붙인다
    private void SetupTray()
    {
        try
        {
            // Both tray icons are built from one resource image. If that fails, the tray falls
            // back to the system application icon.
            using var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/tray_base.png")).Stream;
            using var src = new System.Drawing.Bitmap(stream);
            _iconOff = MakeTrayIcon(src, null);
            _iconOn = MakeTrayIcon(src, System.Drawing.Color.FromArgb(0x1e, 0x8f, 0x5a));
        }
        catch { }
        _tray.Icon = _iconOff ?? System.Drawing.SystemIcons.Application;
        _tray.Text = "QuaneTia - 연결 안 됨";
        _tray.Visible = true;
        _tray.DoubleClick += (_, __) => RestoreFromTray();
        _tray.BalloonTipClicked += (_, __) => RestoreFromTray();
        var menu = new WF.ContextMenuStrip();
        menu.Items.Add("열기", null, (_, __) => RestoreFromTray());
        // _trayExit skips only the send-to-tray step, so Window_Closing still disconnects and
        // logs out.
        menu.Items.Add("종료", null, (_, __) => { _trayExit = true; Close(); });
        _tray.ContextMenuStrip = menu;
    }

    /// 원본 아이콘 아래쪽에 상태 점 하나 — 원본을 조각내지 않고 "접속됨"만 덧붙인다
    private static System.Drawing.Icon MakeTrayIcon(System.Drawing.Bitmap src, System.Drawing.Color? dot)
    {
        // Draws the image at 30×30 inside a 32×32 canvas. The dot is a 15 px white ring at (17,17)
        // with an 11 px colored disc at (19,19), both centered at 24.5.
        using var bmp = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.Clear(System.Drawing.Color.Transparent);
            g.DrawImage(src, 1, 1, 30, 30);
            if (dot is { } d)
            {
                using var ring = new System.Drawing.SolidBrush(System.Drawing.Color.White);
                using var b = new System.Drawing.SolidBrush(d);
                g.FillEllipse(ring, 17, 17, 15, 15);
                g.FillEllipse(b, 19, 19, 11, 11);
            }
        }
        // The bitmap is disposed on return, so a clone of the icon wrapping its HICON is returned.
        return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(bmp.GetHicon()).Clone();
    }

    /// 트레이에서 창 복원 — 최소화 상태에서 꺼내도 정상 크기로 나와야 한다
    internal void RestoreFromTray()
    {
        // Does nothing once cleanup has started or the window has closed.
        if (_exit || _closed) return;
        // Sets WindowState to Normal because a minimized window was hidden, and Show alone would
        // bring it back minimized.
        try { Show(); WindowState = WindowState.Normal; Activate(); } catch { }
    }

    /// 아이콘을 지운다 — GDI 핸들이 창 수명 동안 남지 않게
    private void DisposeTray()
    {
        // Can run more than once, for example on logout and again from OnClosed. Errors from a
        // tray icon already disposed are ignored.
        try
        {
            _tray.Visible = false;
            _tray.ContextMenuStrip?.Dispose();
            _tray.Dispose();
        }
        catch { }
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        // 최소화 = 창을 숨기고 트레이에 둔다
        if (!_exit && !_closed && WindowState == WindowState.Minimized) Hide();
    }

    // ══ 로그아웃 ═════════════════════════════════════════════════

    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // Disconnects first, because the account return needs the session that LogoutAsync ends.
        if (_state is State.Connected or State.Connecting) await DisconnectAsync(true);
        _keepAliveTimer.Stop();
        await App.Api.LogoutAsync();
        await LogoutExtrasAsync();
        _exit = true;                              // 닫을 때 트레이로 보내지 않게
        DisposeTray();
        new LoginWindow(false).Show();
        Close();
    }

    /// 점검이나 중복 로그인으로 계정이 끊긴 경우 — 사유를 보여 주고 다시 로그인 창으로
    private async Task ForceLogoutAsync(UserMessage why)
    {
        // The session is already dead, so no account return is tried. Clearing `_account` makes
        // any later SafeReturnAsync do nothing.
        _keepAliveTimer.Stop();
        _statusTimer.Stop(); _clockTimer.Stop(); _autoChangeTimer.Stop();
        try { await RasService.HangUpAsync(); } catch { }
        _account = null;                            // 안전반환 시도가 나가지 않게
        _connectedProduct = null;
        _exit = true;
        DisposeTray();
        // The box is modal. The login window opens only after the user acknowledges the reason.
        MessageBox.Show(why.Title + "\n\n" + why.Detail, "QuaneTia", MessageBoxButton.OK, MessageBoxImage.Warning);
        new LoginWindow(false).Show();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timers that are not tied to a connection, so a tick after close does not touch
        // the window.
        _closed = true;
        _expiryTimer.Stop();
        _updateTimer.Stop();
        DisposeTray();
        base.OnClosed(e);
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Covers logout, forced logout, update, and the second pass after cleanup below.
        if (_exit) return;                                 // 로그아웃 경로의 마지막 Close

        // 닫기 버튼 = 트레이로 보낸다. 완전히 끝내려면 로그아웃·트레이의 종료를 쓴다
        if (!_trayExit && App.Settings.CloseToTray && CloseToTrayCheck.IsChecked == true)
        {
            e.Cancel = true;
            Hide();
            _tray.ShowBalloonTip(1500, "QuaneTia", _state == State.Connected ? "트레이에서 계속 연결 중입니다." : "트레이에서 실행 중입니다.", WF.ToolTipIcon.None);
            return;
        }

        // Cancels this close and shuts the application down after cleanup, because the awaits
        // below would otherwise outlive the window.
        e.Cancel = true;                                   // 정리가 끝난 뒤에 직접 닫는다
        _exit = true;
        _keepAliveTimer.Stop();
        if (_state is State.Connected or State.Connecting)
            await DisconnectAsync(userRequested: true);

        await App.Api.LogoutAsync();
        await LogoutExtrasAsync();
        DisposeTray();
        Application.Current.Shutdown();
    }

    // ══ UI 상태 ═══════════════════════════════════════════════════
    private void SetState(State state, string detail)
    {
        _state = state;
        var connected = state == State.Connected;
        var busy = state is State.Connecting or State.Disconnecting;
        // The change button is shown only when connected and CanChangeIp allows it. The tabs are
        // locked while connected or in transition.
        ChangeIpButton.Visibility = connected && CanChangeIp(_connectedProduct) ? Visibility.Visible : Visibility.Collapsed;
        ProtoPill.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        foreach (var t in _tabs.Values) t.IsEnabled = !connected && !busy;

        switch (state)
        {
            case State.Idle:
                StatusText.Text = "연결 안 됨";
                StatusText.Foreground = (Brush)FindResource("Muted");
                StatusDot.Fill = (Brush)FindResource("Muted");
                ElapsedText.Text = "";
                ConnectButton.Content = "접속";
                ConnectButton.Style = (Style)FindResource("PrimaryButton");
                ConnectButton.IsEnabled = _products.Count > 0;
                // `_state` is already Idle at this point, so RefreshServiceRow is not skipped.
                RefreshServiceRow();
                // Keeps the current icon if the off icon could not be built.
                _tray.Icon = _iconOff ?? _tray.Icon;
                _tray.Text = "QuaneTia - 연결 안 됨";
                break;
            case State.Connecting:
                StatusText.Text = "접속 중";
                StatusText.Foreground = (Brush)FindResource("Accent");
                StatusDot.Fill = (Brush)FindResource("Accent");
                StatusLine.Text = detail;
                ConnectButton.IsEnabled = false;
                ConnectButton.Content = "접속 중...";
                break;
            case State.Connected:
                StatusText.Text = "연결됨";
                StatusText.Foreground = (Brush)FindResource("Ok");
                StatusDot.Fill = (Brush)FindResource("Ok");
                ElapsedText.Text = "00:00:00";
                StatusLine.Text = detail;
                ConnectButton.Content = "접속 끊기";
                ConnectButton.Style = (Style)FindResource("StopButton");
                ConnectButton.IsEnabled = true;
                _tray.Icon = _iconOn ?? _tray.Icon;
                _tray.Text = "QuaneTia - 연결됨";
                break;
            case State.Disconnecting:
                StatusText.Text = "끊는 중";
                StatusText.Foreground = (Brush)FindResource("Muted");
                StatusDot.Fill = (Brush)FindResource("Muted");
                StatusLine.Text = detail;
                ConnectButton.IsEnabled = false;
                ConnectButton.Content = "끊는 중...";
                break;
        }
    }

    private void HandleApiError(ApiException ex)
    {
        // Code 100 means the session is gone, so a forced logout is started without being awaited.
        // Other codes only show a message.
        if (ex.Code == 100) ForceLogoutAsync(Messages.FromApi(ex));   // 점검·중복 로그인 — 세션이 죽었다
        else Show(Messages.FromApi(ex));
    }

    // ══ 메시지 박스 ═══════════════════════════════════════════════
    private void Show(UserMessage m)
    {
        MsgTitle.Text = m.Title;
        MsgDetail.Text = m.Detail;
        // An empty detail hides its text block, and a null action label hides the button.
        MsgDetail.Visibility = m.Detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _msgUrl = m.ActionUrl;
        MsgAction.Content = m.ActionLabel ?? "";
        MsgAction.Visibility = m.ActionLabel != null ? Visibility.Visible : Visibility.Collapsed;
        MsgBox.Visibility = Visibility.Visible;
    }

    private void HideMessage() => MsgBox.Visibility = Visibility.Collapsed;
    private async void MsgAction_Click(object sender, RoutedEventArgs e)
    {
        // "update:" is an internal marker for the in-place update. Any other value is opened as a
        // web address.
        if (_msgUrl == "update:") { await ApplyUpdateAsync(); return; }
        if (_msgUrl is not null) Open(_msgUrl);
    }

    // 공지가 하나이고 주소가 있으면 그 공지를, 아니면 공지 게시판을 연다
    private void Notice_Click(object sender, RoutedEventArgs e)
    {
        // Only one notice whose address starts with "http" is opened directly. Otherwise the
        // notice board is opened.
        if (_notices.Count == 1 && _notices[0].Url.StartsWith("http")) { Open(_notices[0].Url); return; }
        Open("https://www.provider.example/site/bbs/list_2026.php?boardid=1");
    }
    private void Home_Click(object sender, RoutedEventArgs e) => Open("https://www.provider.example/");
    /// <summary>
    /// UseShellExecute passes the address to the shell, which opens it in the default browser.
    /// </summary>
    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
