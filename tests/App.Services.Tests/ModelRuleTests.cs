/*
 * Checks two model guards: a login still waiting for a second factor can't become a session, and
 * unsupported proxy protocols are refused.
 */
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace App.Services.Tests;

public class ModelRuleTests
{
    [Fact]
    public void Login_waiting_for_second_factor_has_no_session()
    {
        var pending = new LoginResult(true, "pending", "Email");

        Assert.Throws<InvalidOperationException>(() => pending.ToAuthResponse());
    }

    [Fact]
    public void Other_proxy_protocols_are_refused() =>
        Assert.Throws<NotSupportedException>(() => ProxyProtocolSupport.EnsureConnectable("Shadowsocks"));
}
