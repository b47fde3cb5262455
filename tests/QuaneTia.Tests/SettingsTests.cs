/*
 * Checks that Settings writes each kind of value and reads it back. It also checks that a missing
 * or broken file gives the defaults.
 */
namespace QuaneTia;

public class SettingsTests
{
    [Fact]
    public void A_save_and_a_fresh_load_give_back_each_kind_of_value()
    {
        // The folder doesn't exist yet, so this also checks that Save creates it.
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.json");
        var s = Settings.Load(path);
        s.MemberId = "member";
        s.IpChange = IpChangeMode.Random;
        s.FixedAutoChangeMinutes = 30;
        s.CloseToTray = true;
        // A dictionary with an enum value, written by name.
        s.GoodProtocolByServer["premium003.vpn.localhost"] = VpnProtocol.Ikev2;
        s.ExtraAccounts.Add(new ExtraAccount { Id = "extra" });
        s.ExpiryAlerted.Add("member|127.0.0.21|2027-01-02 15:30");
        s.Save();

        var t = Settings.Load(path);
        Assert.Equal(("member", IpChangeMode.Random, 30, true), (t.MemberId, t.IpChange, t.FixedAutoChangeMinutes, t.CloseToTray));
        Assert.Equal(VpnProtocol.Ikev2, t.GoodProtocolByServer["premium003.vpn.localhost"]);
        Assert.Equal("extra", Assert.Single(t.ExtraAccounts).Id);
        Assert.Equal(s.ExpiryAlerted, t.ExpiryAlerted);
    }

    [Fact]
    public void A_missing_or_broken_file_loads_the_defaults()
    {
        // No file exists at this path, so the first load takes the defaults.
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Assert.Equal(ProtocolMode.Auto, Settings.Load(path).Protocol);
        File.WriteAllText(path, "{ not json");
        var s = Settings.Load(path);
        Assert.Equal(("", IpChangeMode.Manual), (s.MemberId, s.IpChange));
        Assert.Empty(s.ExtraAccounts);
        // No password was stored, so GetPassword gives null.
        Assert.Null(s.GetPassword());
    }
}
