/*
 * Keeps Rakuya member accounts in SQLite, one row per alias with a unique email, plus an optional
 * per-alias flag for using the installed Chrome. Alias and Email normalize input before every
 * lookup or write. Bind checks for clashes and then upserts inside a single transaction.
 */
using System.Net.Mail;
using Microsoft.Data.Sqlite;

namespace RealtorAuto.Core;

/// <summary>一個代稱對應一個樂屋會員 Email 與連接時間。</summary>
public sealed record PortalRakuyaAccount(string Alias, string Email, DateTimeOffset ConnectedAt);

public sealed class PortalRakuyaAccounts
{
    private readonly LocalStore store;

    public PortalRakuyaAccounts(LocalStore store)
    {
        this.store = store;
        using var connection = store.Open();
        // Both tables are created on construction, so any later method can query them without
        // further setup.
        LocalStore.Execute(connection, null,
            "CREATE TABLE IF NOT EXISTS PortalRakuyaAccounts(alias TEXT PRIMARY KEY,email TEXT NOT NULL UNIQUE,data_json TEXT NOT NULL)");
        // Profile rows are declared to cascade-delete with their account.
        LocalStore.Execute(connection, null,
            "CREATE TABLE IF NOT EXISTS PortalRakuyaBrowserProfiles (\n" +
            "    alias TEXT PRIMARY KEY REFERENCES PortalRakuyaAccounts(alias) ON DELETE CASCADE,\n" +
            "    installed_chrome INTEGER NOT NULL CHECK (installed_chrome IN (0, 1)))");
    }

    public static string Alias(string value)
    {
        // Control characters are checked before trimming, so a trailing newline is rejected rather
        // than silently trimmed.
        if (value.Any(char.IsControl))
            throw new ArgumentException("樂屋帳號代稱不可包含控制字元。");
        value = value.Trim().ToLowerInvariant();
        PublicProperty.Require(value, "樂屋帳號代稱", 100);
        if (value.Any(char.IsWhiteSpace)) throw new ArgumentException("樂屋帳號代稱不可包含空白。");
        return value;
    }

    /// <summary>只驗證 Email 格式並轉成小寫。</summary>
    public static string Email(string value)
    {
        if (value.Any(char.IsControl))
            throw new ArgumentException("樂屋帳號 Email 不可包含控制字元。");
        value = value.Trim().ToLowerInvariant();
        if (value.Length > 254 || value.Any(char.IsWhiteSpace) || !MailAddress.TryCreate(value, out var mail)
            || mail.Address != value || !mail.Host.Contains('.'))
            throw new ArgumentException("請使用樂屋會員首頁顯示的完整 Email。");
        return value;
    }

    public PortalRakuyaAccount? Find(string alias)
    {
        alias = Alias(alias);
        using var connection = store.Open();
        using var command = LocalStore.Command(connection, null,
            "SELECT data_json FROM PortalRakuyaAccounts WHERE alias=$a", ("$a", alias));
        // Returns null when no row exists for the normalized alias.
        return command.ExecuteScalar() is string json ? DataJson.Deserialize<PortalRakuyaAccount>(json) : null;
    }

    public PortalRakuyaAccount[] All()
    {
        using var connection = store.Open();
        using var command = LocalStore.Command(connection, null, "SELECT data_json FROM PortalRakuyaAccounts ORDER BY alias");
        using var reader = command.ExecuteReader();
        var accounts = new List<PortalRakuyaAccount>();
        while (reader.Read()) accounts.Add(DataJson.Deserialize<PortalRakuyaAccount>(reader.GetString(0)));
        return accounts.ToArray();
    }

    /// <summary>回傳此 Chrome 使用者資料目錄是否曾被標記為本機 Chrome。</summary>
    public bool UsesInstalledChrome(string alias)
    {
        using var connection = store.Open();
        using var command = LocalStore.Command(connection, null,
            "SELECT installed_chrome FROM PortalRakuyaBrowserProfiles WHERE alias=$a", ("$a", Alias(alias)));
        // SQLite returns integers as long; a missing profile row reads as false.
        return command.ExecuteScalar() is long installed && installed == 1;
    }

    public PortalRakuyaAccount Bind(string alias, string email, DateTimeOffset now,
        bool? usesInstalledChrome = null)
    {
        alias = Alias(alias);
        email = Email(email);
        using var connection = store.Open();
        // A non-deferred transaction takes the write lock before the clash check, so no other
        // writer can slip in between the check and the insert.
        using var transaction = connection.BeginTransaction(deferred: false);
        using var read = LocalStore.Command(connection, transaction,
            "SELECT data_json FROM PortalRakuyaAccounts WHERE alias=$a OR email=$e",
            ("$a", alias), ("$e", email));
        using (var reader = read.ExecuteReader())
        {
            while (reader.Read())
            {
                var existing = DataJson.Deserialize<PortalRakuyaAccount>(reader.GetString(0));
                // Any row pairing this alias with another email, or this email with another alias,
                // aborts the bind, and disposing the uncommitted transaction rolls it back.
                if (existing.Alias != alias || existing.Email != email)
                    throw new InvalidOperationException(
                        "這個樂屋代稱或 Email 已連接另一筆帳號，請使用原代稱；原連接已保留。");
            }
        }
        var account = new PortalRakuyaAccount(alias, email, now);
        // On an alias conflict only data_json changes, which refreshes ConnectedAt; the email is
        // unchanged because the check above has already passed.
        LocalStore.Execute(connection, transaction,
            "INSERT INTO PortalRakuyaAccounts VALUES($a,$e,$j) ON CONFLICT(alias) DO UPDATE SET data_json=$j",
            ("$a", alias), ("$e", email), ("$j", DataJson.Serialize(account)));
        // A null flag leaves any existing profile row untouched.
        if (usesInstalledChrome is { } installed)
            LocalStore.Execute(connection, transaction,
                "INSERT INTO PortalRakuyaBrowserProfiles(alias,installed_chrome) VALUES($a,$c)\n" +
                "ON CONFLICT(alias) DO UPDATE SET installed_chrome=excluded.installed_chrome",
                ("$a", alias), ("$c", installed ? 1 : 0));
        transaction.Commit();
        return account;
    }
}
