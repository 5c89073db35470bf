using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace App.Services.Tests;

public class ModelRuleTests
{
    [Fact]
    public void Completed_login_becomes_the_session()
    {
        var auth = new LoginResult(false, null, null, "jwt", "user@example.com", "device-token").ToAuthResponse();

        Assert.Equal(new AuthResponse("jwt", "user@example.com", "device-token"), auth);
    }

    [Fact]
    public void Login_waiting_for_second_factor_has_no_session()
    {
        var pending = new LoginResult(true, "pending", "Email");

        Assert.Throws<InvalidOperationException>(() => pending.ToAuthResponse());
    }

    [Fact]
    public void Tunnel_carries_socks5_and_http_in_any_case()
    {
        ProxyProtocolSupport.EnsureConnectable("Socks5");
        ProxyProtocolSupport.EnsureConnectable("HTTP");
    }

    [Fact]
    public void Other_proxy_protocols_are_refused() =>
        Assert.Throws<NotSupportedException>(() => ProxyProtocolSupport.EnsureConnectable("Shadowsocks"));
}
