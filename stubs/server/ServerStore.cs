// Stand-in for the vendor's ZenraTix backend server (not available), written from the client's calls.
// The server's whole state, kept in one JSON file and guarded by one lock.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenraTix.Server;

public sealed class ServerData
{
    public long NextId { get; set; } = 10001;
    public List<UserRecord> Users { get; set; } = [];
    public List<TokenRecord> Tokens { get; set; } = [];
    public List<CodeRecord> Codes { get; set; } = [];
    public List<ForgetPass> ForgetPasses { get; set; } = [];
    /// <summary>Last clientchatset/count report per user id.</summary>
    public Dictionary<string, ChatsetCountRecord> ChatsetCounts { get; set; } = [];
    public ScriptServerData Scripts { get; set; } = new();
    /// <summary>Lead sub-API (进粉计数) data per team, by main account id (LeadEndpoints.cs).</summary>
    public Dictionary<string, LeadTeam> LeadTeams { get; set; } = [];
}

public sealed class UserRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"" for a main account, else the main account's id.</summary>
    public string ParentId { get; set; } = "";
    public string Email { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string RealName { get; set; } = "";
    /// <summary>-1 secret, 0 female, 1 male (the client's codes).</summary>
    public int Sex { get; set; } = -1;
    public int ValidType { get; set; } = 201;
    public string Referee { get; set; } = "";
    /// <summary>1 enabled, 2 disabled.</summary>
    public int Status { get; set; } = 1;
    public string Remark { get; set; } = "";
    public bool IsLimit { get; set; }
    /// <summary>Daily limit in units of 10,000 characters (the client's "万字符/天").</summary>
    public decimal LimitChars { get; set; }
    public bool ReceiveBalanceReminder { get; set; }
    public long BalanceReminderVersion { get; set; }
    public DateTimeOffset RegTime { get; set; }
    public DateTimeOffset? LastTime { get; set; }
    /// <summary>Main accounts only: the one translation (platform) account and its balance.</summary>
    public PlatformAccount? Account { get; set; }
    /// <summary>Main accounts only: the balance warning state; LevelNo null = no warning.</summary>
    public BalanceState? Balance { get; set; }
    [JsonIgnore] public bool IsChild => ParentId != "";
}

public sealed class PlatformAccount
{
    public string AccountId { get; set; } = "";
    public string PlatCode { get; set; } = "GOO";
    public string Platform { get; set; } = "通用翻译";
    public decimal Chars { get; set; }
}

public sealed class BalanceState
{
    public int? LevelNo { get; set; }
    public string CycleId { get; set; } = "";
    public string EventId { get; set; } = "";
    public decimal ThresholdChars { get; set; }
}

public sealed class TokenRecord
{
    public string Token { get; set; } = "";
    public string UserId { get; set; } = "";
    public string PlatType { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
}

public sealed class CodeRecord
{
    /// <summary>"register" or "forget".</summary>
    public string Purpose { get; set; } = "";
    public string Email { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public string Code { get; set; } = "";
    public int FailedTries { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}

public sealed class ForgetPass
{
    public string UserId { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
}

public sealed class ChatsetCountRecord
{
    public string ProductCode { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
    public Dictionary<string, int> Counts { get; set; } = [];
}

public sealed class ServerStore
{
    public const decimal InitialChars = 100000m;
    internal static readonly JsonSerializerOptions FileJson = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private readonly object _gate = new();
    private readonly ServerData _data;

    public ServerStore(string dataFile)
    {
        DataFile = Path.GetFullPath(dataFile);
        _data = File.Exists(DataFile)
            ? JsonSerializer.Deserialize<ServerData>(File.ReadAllText(DataFile), FileJson) ?? new ServerData()
            : new ServerData();
    }

    public string DataFile { get; }

    /// <summary>Runs <paramref name="read"/> under the store lock without saving.</summary>
    public T Read<T>(Func<ServerData, T> read)
    {
        lock (_gate) return read(_data);
    }

    /// <summary>Runs <paramref name="change"/> under the store lock, then saves the file.</summary>
    public T Write<T>(Func<ServerData, T> change)
    {
        lock (_gate)
        {
            var result = change(_data);
            var now = DateTimeOffset.Now;
            _data.Tokens.RemoveAll(t => t.ExpiresAt <= now);
            _data.Codes.RemoveAll(c => c.ExpiresAt <= now);
            _data.ForgetPasses.RemoveAll(p => p.ExpiresAt <= now);
            var dir = Path.GetDirectoryName(DataFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var temporary = DataFile + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(_data, FileJson));
            File.Move(temporary, DataFile, true);
            return result;
        }
    }

    public void Write(Action<ServerData> change) => Write(d => { change(d); return 0; });

    // ---- helpers for tests and for the endpoints ----

    /// <summary>Finds an account by user name or e-mail (case-insensitive).</summary>
    public UserRecord? FindUser(string nameOrEmail) => Read(d => Find(d, nameOrEmail));

    internal static UserRecord? Find(ServerData d, string nameOrEmail)
    {
        var key = (nameOrEmail ?? "").Trim();
        if (key.Length == 0) return null;
        return d.Users.FirstOrDefault(u => string.Equals(u.Name, key, StringComparison.OrdinalIgnoreCase))
            ?? d.Users.FirstOrDefault(u => u.Email != "" && string.Equals(u.Email, key, StringComparison.OrdinalIgnoreCase));
    }

    internal static UserRecord? Root(ServerData d, UserRecord user) =>
        user.IsChild ? d.Users.FirstOrDefault(u => u.Id == user.ParentId) : user;

    /// <summary>The latest unexpired verification code sent to an e-mail address, or null.</summary>
    public string? LatestCode(string email) => Read(d => d.Codes
        .LastOrDefault(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase))?.Code);

    /// <summary>Sets the balance warning state of the main account that <paramref name="userId"/> belongs to.
    /// levelNo null clears the warning.</summary>
    public void SetBalanceReminder(string userId, int? levelNo, string cycleId, string eventId, decimal thresholdChars)
    {
        Write(d =>
        {
            var root = MainOf(d, userId);
            root.Balance = new BalanceState { LevelNo = levelNo, CycleId = cycleId ?? "", EventId = eventId ?? "", ThresholdChars = thresholdChars };
        });
    }

    private static UserRecord MainOf(ServerData d, string userId)
    {
        var user = d.Users.FirstOrDefault(u => u.Id == userId) ?? throw new ArgumentException("No such user: " + userId);
        return Root(d, user) ?? throw new InvalidOperationException("Main account missing for " + userId);
    }

    /// <summary>Adds a main account directly (as regnewmember does after checking the e-mail code);
    /// for tests that need an account without the e-mail round trip. Throws if the name or e-mail is taken.</summary>
    public UserRecord CreateMainAccount(string name, string email, string password) => Write(d =>
    {
        if (Find(d, name) != null || Find(d, email) != null) throw new InvalidOperationException("Name or e-mail already registered.");
        return AddMain(d, name, email, password);
    });

    internal static UserRecord AddMain(ServerData d, string name, string email, string password)
    {
        var user = new UserRecord
        {
            Id = NewId(d), Name = name, Email = email, PasswordHash = HashPassword(password), RegTime = DateTimeOffset.Now,
            ReceiveBalanceReminder = true, Balance = new BalanceState(),
        };
        user.Account = new PlatformAccount { AccountId = NewId(d), Chars = InitialChars };
        d.Users.Add(user);
        return user;
    }

    internal static string NewId(ServerData d) => (d.NextId++).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 50000, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2-sha256$50000${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool VerifyPassword(string password, string stored)
    {
        var parts = (stored ?? "").Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2-sha256" || !int.TryParse(parts[1], out var iterations)) return false;
        var expected = Convert.FromBase64String(parts[3]);
        var actual = Rfc2898DeriveBytes.Pbkdf2(password ?? "", Convert.FromBase64String(parts[2]), iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
