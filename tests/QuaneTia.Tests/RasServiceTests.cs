/*
 * Dials, checks and hangs up through RasService, and checks the phonebook entry that DialAsync
 * writes.
 */
namespace QuaneTia;

/// Through stubs/rasdial, which README's command puts first on PATH.
public class RasServiceTests
{
    [Fact]
    public async Task Dial_connected_hang_up_not_connected()
    {
        Assert.Equal(0, await RasService.DialAsync("premium001.vpn.localhost", "premium001-1", "secret", VpnProtocol.Sstp, koreaOnly: false));
        Assert.True(await RasService.IsConnectedAsync());
        await RasService.HangUpAsync();
        Assert.False(await RasService.IsConnectedAsync());
    }

    [Fact]
    public async Task Domestic_only_leaves_the_default_route_and_all_traffic_takes_it()
    {
        await RasService.DialAsync("fixed.vpn.localhost", "u", "p", VpnProtocol.Ikev2, koreaOnly: true);
        var book = File.ReadAllText(RasService.Phonebook);
        Assert.Contains("IpPrioritizeRemote=0", book);
        // Ikev2 falls through to strategy 7, and koreaOnly writes IpPrioritizeRemote=0.
        Assert.Contains("VpnStrategy=7", book);
        await RasService.DialAsync("fixed.vpn.localhost", "u", "p", VpnProtocol.Sstp, koreaOnly: false);
        Assert.Contains("IpPrioritizeRemote=1", File.ReadAllText(RasService.Phonebook));
        await RasService.HangUpAsync();
    }

    [Fact]
    public async Task An_entry_the_dialer_cant_use_gives_its_error_number()
    {
        // Expects 800, the first three- or four-digit number DialAsync finds in the dialer's
        // output after a failed dial.
        Assert.Equal(800, await RasService.DialAsync("", "u", "p", VpnProtocol.Sstp, koreaOnly: false));
        Assert.False(await RasService.IsConnectedAsync());
    }
}
