/*
 * Runs LegacyApi against the test member server. Members from TestServer.NewMember log in with "pw
 * 1" and have no products until SetProduct or AddFixedIp gives them some. The tests check the
 * products, refusal codes, session endings, fixed-IP lists, account lending and the access log.
 */
namespace QuaneTia;

public class LegacyApiTests
{
    private static Stubs.ProviderServer Server => TestServer.Server;

    [Fact]
    public async Task Login_gives_a_paid_members_products_and_none_to_an_unpaid_one()
    {
        var paid = TestServer.NewMember();
        // Index 0 sets productActive[0] and remainDays[0]. Index 5 sets productActive[5] but
        // remainDays[3], which is why the expected arrays are [T,F,F,F,F,T] and [30,0,0,7].
        Server.SetProduct(paid, 0, 30);
        Server.SetProduct(paid, 5, 7);
        var api = new LegacyApi();
        var res = await api.LoginAsync(paid, "pw 1");
        Assert.Equal(paid, api.MemberId);
        Assert.NotNull(api.AuthKey);
        Assert.Equal([true, false, false, false, false, true], res.ProductActive);
        Assert.Equal([30, 0, 0, 7], res.RemainDays);

        var unpaid = await new LegacyApi().LoginAsync(TestServer.NewMember(), "pw 1");
        Assert.DoesNotContain(true, unpaid.ProductActive);
    }

    [Fact]
    public async Task Login_refused_or_unreachable_gives_its_message()
    {
        var ex = await Assert.ThrowsAsync<ApiException>(() => new LegacyApi().LoginAsync(TestServer.NewMember(), "wrong"));
        // A refusal other than 100 shows the server's own message as the title.
        Assert.Contains("비밀번호", Messages.FromApi(ex).Title);

        var down = await Assert.ThrowsAsync<HttpRequestException>(() => TestServer.WhileDown(() => new LegacyApi()).LoginAsync("a", "b"));
        Assert.Equal("서버에 연결할 수 없습니다", Messages.Network(down).Title);
        // Awaited unguarded by MainWindow: an unreachable server gives empty results
        Assert.Equal("", await TestServer.WhileDown(() => new LegacyApi()).GetPublicIpAsync());
        Assert.Empty(await TestServer.WhileDown(() => new LegacyApi()).GetNoticesAsync());
    }

    [Fact]
    public async Task A_second_login_ends_the_first_session_with_code_100()
    {
        var id = TestServer.NewMember();
        var first = new LegacyApi();
        await first.LoginAsync(id, "pw 1");
        var second = new LegacyApi();
        await second.LoginAsync(id, "pw 1");

        // The second login moved the first key to the ended sessions, so the server answers 100
        // with its reason.
        var ex = await Assert.ThrowsAsync<ApiException>(() => first.KeepAliveAsync("1"));
        Assert.Equal(100, ex.Code);
        Assert.Equal("접속이 종료되었습니다", Messages.FromApi(ex).Title);
        await second.KeepAliveAsync("1");

        await second.LogoutAsync();
        Assert.Null(second.AuthKey);
        // Logout cleared AuthKey, so no key is sent and the server asks for a login with code 100.
        Assert.Equal(100, (await Assert.ThrowsAsync<ApiException>(() => second.GetFixedIpListAsync())).Code);
    }

    [Fact]
    public async Task Fixed_ip_lists_of_the_main_and_an_extra_account()
    {
        var main = TestServer.NewMember();
        var extra = TestServer.NewMember();
        Server.AddFixedIp(main, "127.0.0.21", "fixed", new DateTime(2027, 1, 2, 15, 30, 0));
        Server.AddFixedIp(extra, "127.0.0.22", "fixed_refurbish", new DateTime(2027, 3, 4, 0, 0, 0));
        var mainApi = new LegacyApi();
        await mainApi.LoginAsync(main, "pw 1");
        var extraApi = new LegacyApi();
        await extraApi.LoginAsync(extra, "pw 1");

        var mine = Assert.Single(await mainApi.GetFixedIpListAsync());
        // "2027-01-02 15:30", as the server writes it, parses back to the same DateTime.
        Assert.Equal(("127.0.0.21", "", "fixed", new DateTime(2027, 1, 2, 15, 30, 0)), (mine.Ip, mine.OwnerId, mine.ApplyType, mine.EndAt));
        Assert.Equal("본계정", mine.OwnerLabel);

        var theirs = Assert.Single(await extraApi.GetFixedIpListAsync(extra));
        Assert.Equal((extra, "fixed_refurbish"), (theirs.OwnerId, theirs.ApplyType));
        theirs.Live = true;
        Assert.Equal($"계정 {extra} · 접속 중", theirs.OwnerLabel);
    }

    [Fact]
    public async Task An_account_stays_busy_until_returned_and_an_unpaid_member_gets_none()
    {
        var unpaid = new LegacyApi();
        await unpaid.LoginAsync(TestServer.NewMember(), "pw 1");
        // premium004 maps to product 0, which this member doesn't have: code 2.
        Assert.Equal(2, (await Assert.ThrowsAsync<ApiException>(() => unpaid.GetAccountAsync("1", "premium004", ""))).Code);

        var id = TestServer.NewMember();
        Server.SetProduct(id, 0, 30);
        var api = new LegacyApi();
        await api.LoginAsync(id, "pw 1");
        var a = await api.GetAccountAsync("1", "premium004", "");
        var b = await api.GetAccountAsync("1", "premium004", "");
        // Each ordinary server has two accounts, premium004-1 and premium004-2, so a third request
        // gets code 3.
        Assert.Equal(3, (await Assert.ThrowsAsync<ApiException>(() => api.GetAccountAsync("1", "premium004", ""))).Code);
        await api.ReturnAccountErrorAsync(b.VpnId);
        // Returning b frees premium004-2, and the next request skips the still-busy -1 and gets it
        // again.
        Assert.Equal(b.VpnId, (await api.GetAccountAsync("1", "premium004", "")).VpnId);
        Assert.Equal("", a.FixedIp);
    }

    [Fact]
    public async Task A_fixed_ip_goes_only_to_the_member_who_holds_it()
    {
        var holder = TestServer.NewMember();
        var other = TestServer.NewMember();
        foreach (var m in new[] { holder, other }) Server.SetProduct(m, 5, 30);
        Server.AddFixedIp(holder, "127.0.0.23", "fixed", DateTime.Now.AddDays(30));
        var api = new LegacyApi();
        await api.LoginAsync(other, "pw 1");
        // Having the fixed-IP product isn't enough; the IP must be on this member's list: code 4.
        Assert.Equal(4, (await Assert.ThrowsAsync<ApiException>(() => api.GetAccountAsync("6", "fixed", "127.0.0.23"))).Code);

        // Logging in again on the same instance replaces its session with the holder's.
        await api.LoginAsync(holder, "pw 1");
        var acc = await api.GetAccountAsync("6", "fixed", "127.0.0.23");
        Assert.Equal("127.0.0.23", acc.FixedIp);
        await api.AccessLogAsync(true, acc.FixedIp, "고정IP", "127.0.0.1");
        // The log line is tab-separated: time, member, type, ip, product, origin.
        Assert.Contains($"{holder}\tconnect\t127.0.0.23", File.ReadAllText(Server.AccessLogPath));
    }
}
