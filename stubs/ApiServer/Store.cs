// Stand-in for the NorvaDex backend's database: the in-memory state of stubs/ApiServer (accounts,
// sessions, devices, tickets, orders, codes, flags), seeded from data/seed.json. Nothing persists.
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace NorvaDex.Stubs.ApiServer;

public sealed class Account
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Email { get; init; }
    public required byte[] PasswordSalt { get; set; }
    public required byte[] PasswordHash { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Tier { get; set; } = "Free";
    public string Role { get; set; } = "User";
    public bool IsSuspended { get; set; }
    public string? SuspendedReason { get; set; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public int BalanceCents { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
    public string? LastLoginIp { get; set; }
    public int AcceptedTermsVersion { get; set; }
    public string TwoFactorMethod { get; set; } = "None";
    public string? TotpSecret { get; set; }
    public string? PendingTotpSecret { get; set; }
    public string? PendingEmailCode { get; set; }
    public required string ReferralCode { get; init; }
    public Guid? ReferredBy { get; init; }
    public int ReferralClicks { get; set; }
    public DateTimeOffset? FreeTrialEndsAt { get; set; }
    public bool FreeTrialEndAcknowledged { get; set; }
    public string? SubscriptionInterval { get; set; }
    public DateTimeOffset? SubscriptionRenewsAt { get; set; }
    public bool SubscriptionCancelAtPeriodEnd { get; set; }
    public string? FamilyJoinCode { get; set; }
    public Guid? FamilyOwnerId { get; set; }
    public DateTimeOffset? FamilyJoinedAt { get; set; }
    public bool FamilyPaused { get; set; }
    public string? ConsoleProxyPassword { get; set; }
    public List<(string Ip, DateTimeOffset ExpiresAt)> ProxyWhitelist { get; } = new();
    public DateTimeOffset? BreachCheckedAt { get; set; }
    public List<Breach> Breaches { get; set; } = new();
    public HashSet<Guid> RedeemedPromoCodes { get; } = new();
}

public sealed class Server
{
    public Guid Id { get; init; }
    public string Name { get; set; } = "";
    public string Region { get; set; } = "";
    public string Tier { get; init; } = "Standard";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public bool IsP2PFriendly { get; init; }
    public int Capacity { get; init; } = 50;
    public string PublicKey { get; set; } = "";
    // Set for a dedicated server: the account whose fulfilled order it is.
    public Guid? DedicatedOwnerId { get; init; }
}

public sealed record Breach(string Name, string Domain, string BreachDate, long PwnCount, List<string> DataClasses, List<string> EmailDomains);

public sealed record BlockedDomain(string Domain, string Category);

public sealed record ThirdPartyProxy(Guid Id, string Provider, string Label, string Protocol);

public sealed record ProxyToken(Guid UserId, Guid ProxyId, DateTimeOffset ExpiresAt);

public sealed record PendingLogin(Guid UserId, DateTimeOffset ExpiresAt)
{
    public string? EmailCode { get; set; }
}

public sealed class Device
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid UserId { get; init; }
    public required string PublicKey { get; init; }
    public required string AssignedIp { get; init; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastConnectedAt { get; set; }
    public Guid? LastServerId { get; set; }
    public string Token { get; set; } = "";
}

public sealed class Session
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid UserId { get; init; }
    public Guid DeviceId { get; init; }
    public Guid ServerId { get; init; }
    public bool AdBlock { get; init; }
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EndedAt { get; set; }
    public long BytesDownloaded { get; set; }
    public long BytesUploaded { get; set; }
    public List<(BlockedDomain Domain, DateTimeOffset At)> Blocks { get; } = new();
}

public sealed class Ticket
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid UserId { get; init; }
    public required string Subject { get; init; }
    public required string Message { get; init; }
    public string Status { get; set; } = "Open";
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? UserLastReadAt { get; set; }
    public DateTimeOffset? SupportLastReadAt { get; set; }
    public List<(Guid Id, Guid AuthorId, bool FromSupport, string Message, DateTimeOffset At)> Replies { get; } = new();
    public List<Attachment> Attachments { get; } = new();
}

public sealed record Attachment(Guid Id, string FileName, string ContentType, byte[] Bytes, Guid UploadedBy, DateTimeOffset CreatedAt);

public sealed class DedicatedOrder
{
    public Guid UserId { get; init; }
    public string PreferredLocation { get; set; } = "";
    public DateTimeOffset RequestedAt { get; set; } = DateTimeOffset.UtcNow;
    public Server? Server { get; set; }
    public string? PeerAgentBaseUrl { get; set; }
    public string? PeerAgentApiKey { get; set; }
    public string? CounterOfferLocation { get; set; }
    public string? CounterOfferNote { get; set; }
    public DateTimeOffset? CounterOfferAt { get; set; }
}

public sealed record BannedIp(Guid Id, string IpAddress, string? Reason, string? BannedByEmail, DateTimeOffset BannedAt);

public sealed class PromoCode
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Code { get; init; }
    public int AmountCents { get; init; }
    public int? MaxRedemptions { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public bool IsActive { get; set; } = true;
    public int RedemptionCount { get; set; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
}

public sealed class Flag
{
    public required string Key { get; init; }
    public bool Enabled { get; set; }
    public string? UpdatedByEmail { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

// A checkout the billing stand-in opened: it stays unpaid, nothing ever completes it.
public sealed record Checkout(Guid Id, Guid UserId, string Kind, string Detail, int? AmountCents, DateTimeOffset CreatedAt);

public sealed class Seed
{
    public List<SeedServer> Servers { get; set; } = new();
    public List<ThirdPartyProxy> ThirdPartyProxies { get; set; } = new();
    public List<string> Flags { get; set; } = new();
    public List<BlockedDomain> Blocklist { get; set; } = new();
    public List<Breach> Breaches { get; set; } = new();
    public Dictionary<string, string> Ads { get; set; } = new();
    public Dictionary<string, int> Rates { get; set; } = new();
}

public sealed record SeedServer(Guid Id, string Name, string Region, string Tier, string Host, bool IsP2PFriendly, int Capacity);

public sealed class Store
{
    // Every API request runs under this gate (see StubServer), and so do the gateway and relay
    // listeners when they touch sessions, so the plain collections below need no locks of their own.
    public SemaphoreSlim Gate { get; } = new(1, 1);

    public Seed Seed { get; }
    public int TermsVersion { get; }
    public List<Account> Accounts { get; } = new();
    public Dictionary<string, Guid> Tokens { get; } = new();
    public Dictionary<string, PendingLogin> PendingLogins { get; } = new();
    public Dictionary<string, Guid> TrustedDevices { get; } = new();
    public List<Server> Servers { get; } = new();
    public List<Device> Devices { get; } = new();
    public List<Session> Sessions { get; } = new();
    public List<Ticket> Tickets { get; } = new();
    public List<DedicatedOrder> Orders { get; } = new();
    public List<BannedIp> BannedIps { get; } = new();
    public List<PromoCode> PromoCodes { get; } = new();
    public List<Flag> Flags { get; } = new();
    public List<Checkout> Checkouts { get; } = new();
    public Dictionary<string, ProxyToken> ProxyTokens { get; } = new();
    private int _nextDeviceHost = 2;

    public Store(string seedPath, int termsVersion)
    {
        Seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip })!;
        TermsVersion = termsVersion;
        foreach (var s in Seed.Servers)
        {
            Servers.Add(new Server
            {
                Id = s.Id, Name = s.Name, Region = s.Region, Tier = s.Tier, Host = s.Host, Port = Rate("wireGuardPort"),
                IsP2PFriendly = s.IsP2PFriendly, Capacity = s.Capacity, PublicKey = NewWireGuardPublicKey(),
            });
        }
        Flags.AddRange(Seed.Flags.Select(k => new Flag { Key = k }));
    }

    public int Rate(string name) => Seed.Rates[name];

    public bool FlagOn(string key) => Flags.Any(f => f.Key == key && f.Enabled);

    public Account? FindAccount(string email) => Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    public Account AddAccount(string email, string password, string firstName, string lastName, Guid? referredBy = null)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        var account = new Account
        {
            Email = email, PasswordSalt = salt, PasswordHash = HashPassword(password, salt),
            FirstName = firstName, LastName = lastName, ReferralCode = NewCode(8), ReferredBy = referredBy,
        };
        Accounts.Add(account);
        return account;
    }

    public static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    public static bool CheckPassword(Account a, string password) =>
        CryptographicOperations.FixedTimeEquals(HashPassword(password, a.PasswordSalt), a.PasswordHash);

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static string NewCode(int length) =>
        RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", length);

    public static string NewDigits() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    // A real Curve25519 key pair as WireGuard uses; the private half is not needed, since no
    // WireGuard server runs here.
    public static string NewWireGuardPublicKey() =>
        Convert.ToBase64String(new X25519PrivateKeyParameters(new SecureRandom()).GeneratePublicKey().GetEncoded());

    public string NextDeviceIp()
    {
        int n = _nextDeviceHost++;
        return $"10.8.{n / 256}.{n % 256}";
    }

    // Paid tier, a running free trial, or an unpaused place in a paid owner's family.
    public bool HasPaidAccess(Account a)
    {
        if (a.Tier != "Free" || a.FreeTrialEndsAt > DateTimeOffset.UtcNow) return true;
        var owner = a.FamilyOwnerId is { } id ? Accounts.FirstOrDefault(o => o.Id == id) : null;
        return owner is not null && !a.FamilyPaused && owner.Tier != "Free";
    }

    // Every client of this stand-in is 127.0.0.1, so gateway traffic is credited to the newest open
    // session rather than matched by address.
    public Session? NewestOpenSession() => Sessions.LastOrDefault(s => s.EndedAt is null);
}
