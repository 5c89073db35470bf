/*
 * Lists three SOCKS5 failure causes: unreachable proxy, rejected authentication, or unreachable
 * target.
 */
namespace NorvaDex.App.Services;

public enum Socks5FailureReason
{
    ProxyUnreachable,
    AuthenticationFailed,
    TargetUnreachable,
}
