using System.Collections.Concurrent;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Quaretia.Shared.Comments;

namespace Quaretia.Shared.Data;

/// <summary>
/// Brings a user's SQLite database up to the packaged schema one verified migration step at a time.
/// It caches what it verified so repeat calls in the same process can skip the work while nothing
/// on disk has changed.
/// </summary>
public static class DatabaseMigrator
{
    /// <summary>
    /// Highest user_version this build can validate. Manifests targeting a higher version are
    /// rejected, and so are databases stamped above the manifest target.
    /// </summary>
    public const int SupportedSchemaVersion = 9;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Columns every tbl_chatset must have at any schema version, including 0.
    /// </summary>
    private static readonly string[] BaselineColumns =
    [
        "chatset_id","chatset_title","chatset_iscustom","chatset_url","chatset_type","chatset_uid",
        "chatset_groupid","chatset_inx","chatset_iscomment","chatset_isopen","chatset_isgrouptrans",
        "chatset_accountid","chatset_platform","chatset_selflang","chatset_selfcolor","chatset_targetlang",
        "chatset_targetcolor","chatset_isproxy","chatset_proxytype","chatset_proxyhost","chatset_proxyport",
        "chatset_proxyusername","chatset_proxypassword","chatset_updatetime"
    ];
    /// <summary>
    /// Added by the 0-to-1 step. They are optional at version 0; from version 1 on they must be
    /// INTEGER NOT NULL DEFAULT 0 and hold only 0 or 1.
    /// </summary>
    private static readonly string[] ArchiveColumns = ["chatset_archive_trans", "chatset_archive_notify"];
    private static readonly object PackageSync = new();
    /// <summary>
    /// Guarded by PackageSync because Dictionary is not thread-safe. Keyed by full manifest path.
    /// </summary>
    private static readonly Dictionary<string, ValidatedPackage> Packages = new(PathComparer);
    private static readonly ConcurrentDictionary<string, ValidatedDatabase> Databases = new(PathComparer);

    /// <summary>
    /// Windows paths are case-insensitive, so two spellings of the same file must share one cache
    /// entry.
    /// </summary>
    private static StringComparer PathComparer => OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>
    /// Counts full validation passes, so callers with internal access can tell whether a call took
    /// the cached fast path.
    /// </summary>
    private static long _schemaValidationPasses;
    private static long _packageValidationPasses;
    internal static long SchemaValidationPasses => Interlocked.Read(ref _schemaValidationPasses);
    internal static long PackageValidationPasses => Interlocked.Read(ref _packageValidationPasses);

    /// <summary>
    /// Both paths are made absolute first so the cache keys, the mutex name and the receipt path
    /// match however the caller spelled them. Any failure drops the cached verdict for this
    /// database, which forces full validation next time.
    /// </summary>
    public static string EnsureReady(string databasePath, string packagedDataDirectory)
    {
        databasePath = Path.GetFullPath(databasePath);
        packagedDataDirectory = Path.GetFullPath(packagedDataDirectory);
        try { return EnsureReadyCore(databasePath, packagedDataDirectory); }
        catch { Databases.TryRemove(databasePath, out _); throw; }
    }

    private static string EnsureReadyCore(string databasePath, string packagedDataDirectory)
    {
        ValidatedPackage package = GetPackage(Path.GetFileName(databasePath), packagedDataDirectory);
        SchemaManifest manifest = package.Manifest;
        Dictionary<int, string> scripts = package.Scripts;
        // Uppercased on Windows so differently cased spellings of one file hash to the same mutex
        // name.
        string identity = OperatingSystem.IsWindows() ? databasePath.ToUpperInvariant() : databasePath;
        // Hashing the path keeps the mutex name free of path separators and fixed in length. On
        // Windows the "Local\" prefix scopes it to the current session. Every process upgrading
        // the same file therefore serialises on one named mutex.
        string mutexName = (OperatingSystem.IsWindows() ? @"Local\" : string.Empty)
            + "Quaretia.DatabaseSchema."
            + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
        using var mutex = new Mutex(false, mutexName);
        bool lockTaken = false;
        try
        {
            // An abandoned mutex still passes ownership to this thread, so the work continues. If
            // the 60-second wait expires, the call ends in TimeoutException and nothing is
            // touched.
            try { lockTaken = mutex.WaitOne(TimeSpan.FromSeconds(60)); }
            catch (AbandonedMutexException) { lockTaken = true; }
            if (!lockTaken)
                throw new TimeoutException("Another process is upgrading this database. Please retry.");

            // Creating the directory before the existence test lets a first run on a new profile
            // start from the seed.
            Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
            // A freshly copied seed gets no backup later, because the packaged seed already is its
            // pre-migration state.
            bool freshInstall = !File.Exists(databasePath);
            if (freshInstall)
                CreateFromSeed(databasePath, packagedDataDirectory, manifest);
            if (TryUseValidatedDatabase(databasePath, package)) return databasePath;

            int schemaVersion;
            int version;
            using (SqliteConnection connection = Open(databasePath, SqliteOpenMode.ReadWrite))
            {
                version = Version(connection);
                RejectFutureVersion(version, manifest.TargetSchemaVersion);
                // The current shape is validated before the integrity check and the backup, so a
                // foreign or damaged file is refused before anything is written beside it.
                ValidateSchema(connection, version);

                if (version < manifest.TargetSchemaVersion)
                {
                    CheckIntegrity(connection);
                    // The backup is taken before the write transaction begins, so it holds the
                    // pre-migration contents.
                    if (!freshInstall) CreateBackup(connection, databasePath, version);
                    using SqliteTransaction transaction = connection.BeginTransaction(false);
                    // BeginTransaction(false) is not deferred, so the write lock is held from the
                    // start. The version is read again under that lock and revalidated, since
                    // another connection could have written after the first read.
                    version = Version(connection, transaction);
                    RejectFutureVersion(version, manifest.TargetSchemaVersion);
                    ValidateSchema(connection, version, transaction);
                    // Each pass applies exactly one step from version to version+1. Example: at
                    // version 6 with target 9, steps 6→7, 7→8 and 8→9 run in order inside this one
                    // transaction.
                    while (version < manifest.TargetSchemaVersion)
                    {
                        // ValidateManifest guarantees exactly one step per FromVersion from 0 to
                        // target-1, so Single finds it.
                        MigrationStep step = manifest.Migrations.Single(item => item.FromVersion == version);
                        using SqliteCommand command = connection.CreateCommand();
                        command.Transaction = transaction;
                        ExecuteMigration(connection, transaction, step, scripts[step.FromVersion]);
                        // The loop owns user_version. A script that changed it would make the loop
                        // skip or repeat steps.
                        if (Version(connection, transaction) != version)
                            throw new InvalidDataException("Migration SQL must not modify PRAGMA user_version.");
                        // The new shape is validated before the version is stamped, so
                        // user_version never claims a schema the tables do not have.
                        ValidateSchema(connection, step.ToVersion, transaction);
                        command.CommandText = $"PRAGMA user_version = {step.ToVersion}";
                        command.ExecuteNonQuery();
                        version = step.ToVersion;
                    }
                    CheckIntegrity(connection, transaction);
                    // Nothing is committed until every step and the final integrity check succeed.
                    // If anything throws, disposing the uncommitted transaction rolls back all
                    // steps and version stamps together.
                    transaction.Commit();
                }

                // Re-checked outside the transaction against the committed state, which is what
                // the cache will vouch for.
                ValidateSchema(connection, version);
                // schema_version is SQLite's own counter and changes on every schema change. The
                // fast path compares it to notice DDL done elsewhere.
                schemaVersion = SchemaVersion(connection);
            }
            // The receipt is written only after commit and after the connection is closed.
            RepairReceipt(databasePath, version);
            // The fingerprint is read after the connection is disposed, with pooling off, so later
            // checks compare against the settled files.
            DatabaseFingerprint fingerprint = DatabaseFingerprint.Read(databasePath);
            Databases[databasePath] = new ValidatedDatabase(package, version, schemaVersion, fingerprint,
                FileStamp.Optional(Path.ChangeExtension(databasePath, ".schema.json")));
            return databasePath;
        }
        finally { if (lockTaken) mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Loads the manifest, scripts and seed for a database file and verifies every checksum. The
    /// result is cached per manifest path. It is reused only while every file it read keeps the
    /// same size, write time and creation time.
    /// </summary>
    private static ValidatedPackage GetPackage(string databaseFile, string directory)
    {
        // Example: "chat.db" uses "chat.schema.manifest.json" in the package directory.
        string manifestPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(databaseFile) + ".schema.manifest.json");
        lock (PackageSync)
        {
            // Any failure removes the cached entry, so a later call revalidates from scratch
            // instead of reusing it.
            try
            {
                // A file deleted since it was cached stamps as null and forces revalidation.
                if (Packages.TryGetValue(manifestPath, out ValidatedPackage? cached) &&
                    cached.Files.All(pair => FileStamp.Optional(pair.Key) == pair.Value)) return cached;

                Interlocked.Increment(ref _packageValidationPasses);
                // Stamps are taken before the bytes are read and compared again after hashing. A
                // file replaced mid-read is then reported instead of being cached with a checksum
                // for other contents.
                Dictionary<string, FileStamp> files = new(PathComparer) { [manifestPath] = FileStamp.Required(manifestPath) };
                SchemaManifest manifest = JsonSerializer.Deserialize<SchemaManifest>(File.ReadAllText(manifestPath), JsonOptions)
                    ?? throw new InvalidDataException("The database schema manifest is empty.");
                Dictionary<int, string> scripts = ValidateManifest(manifest, databaseFile, directory, files);
                // The seed name comes from the database file name, which ValidateManifest already
                // required to equal manifest.DatabaseFile.
                string seedPath = Path.Combine(directory, databaseFile);
                files[seedPath] = FileStamp.Required(seedPath);
                // An empty checksum in the manifest is rejected rather than treated as matching.
                if (string.IsNullOrWhiteSpace(manifest.SeedSha256) ||
                    !Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(seedPath)))
                        .Equals(manifest.SeedSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The database seed checksum does not match the manifest.");
                if (files.Any(pair => FileStamp.Optional(pair.Key) != pair.Value))
                    throw new IOException("The database package changed while its checksums were being verified. Please retry.");
                ValidatedPackage package = new(manifest, scripts, files);
                Packages[manifestPath] = package;
                return package;
            }
            catch { Packages.Remove(manifestPath); throw; }
        }
    }

    /// <summary>
    /// Returns true only when the cached result belongs to this exact package object and nothing
    /// has moved since. That covers the database files, user_version and schema_version. Otherwise
    /// the caller runs full validation.
    /// </summary>
    private static bool TryUseValidatedDatabase(string path, ValidatedPackage package)
    {
        // Reference equality: any package revalidation creates a new object, which invalidates
        // every database verified against the old one.
        if (!Databases.TryGetValue(path, out ValidatedDatabase? cached) || !ReferenceEquals(cached.Package, package))
            return false;

        // The -wal and -journal files are part of the fingerprint, because committed changes may
        // sit in the WAL file without touching the main file.
        DatabaseFingerprint before = DatabaseFingerprint.Read(path);
        if (before != cached.Fingerprint) return false;
        using (SqliteConnection connection = Open(path, SqliteOpenMode.ReadOnly))
        {
            if (Version(connection) != cached.Version || SchemaVersion(connection) != cached.SchemaVersion)
                return false;
        }
        if (DatabaseFingerprint.Read(path) != before) return false;

        string receiptPath = Path.ChangeExtension(path, ".schema.json");
        FileStamp? receipt = FileStamp.Optional(receiptPath);
        // A missing or edited receipt is rewritten from the cached version and its new stamp
        // remembered, without leaving the fast path.
        if (receipt is null || receipt != cached.ReceiptStamp)
        {
            RepairReceipt(path, cached.Version);
            Databases[path] = cached with { ReceiptStamp = FileStamp.Optional(receiptPath) };
        }
        return true;
    }

    /// <summary>
    /// Checks the manifest against this application and the file it belongs to, then loads and
    /// checksums each migration script. Returns the SQL keyed by FromVersion. Each file read is
    /// added to files so the package cache notices later edits.
    /// </summary>
    private static Dictionary<int, string> ValidateManifest(
        SchemaManifest manifest, string file, string directory, Dictionary<string, FileStamp> files)
    {
        // Migrations.Count must equal TargetSchemaVersion because the chain always starts at 0. A
        // seed at version 3 with target 5 still ships steps 0→1 through 4→5 for older user
        // databases.
        if (manifest.FormatVersion != 1 || manifest.DatabaseFile != file ||
            manifest.TargetSchemaVersion < 0 || manifest.TargetSchemaVersion > SupportedSchemaVersion ||
            manifest.SeedSchemaVersion < 0 || manifest.SeedSchemaVersion > manifest.TargetSchemaVersion ||
            manifest.Migrations.Count != manifest.TargetSchemaVersion)
            throw new InvalidDataException("The schema manifest does not match this database or application.");

        Dictionary<int, string> scripts = [];
        foreach (MigrationStep step in manifest.Migrations.OrderBy(item => item.FromVersion))
        {
            // After sorting, FromVersion must equal the number of steps accepted so far, so the
            // chain runs 0, 1, 2, … with no gap or duplicate. SqlFile must be a bare name. Both
            // separators are refused because Path.GetFileName treats '\' as one only on Windows.
            if (step.FromVersion != scripts.Count || step.ToVersion != step.FromVersion + 1 ||
                string.IsNullOrWhiteSpace(step.SqlFile) ||
                Path.GetFileName(step.SqlFile) != step.SqlFile ||
                step.SqlFile.Contains('\\') || step.SqlFile.Contains('/') ||
                string.IsNullOrWhiteSpace(step.Sha256))
                throw new InvalidDataException("The schema migration chain is incomplete or invalid.");
            string path = Path.Combine(directory, step.SqlFile);
            files[path] = FileStamp.Required(path);
            byte[] bytes = File.ReadAllBytes(path);
            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(step.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Database migration checksum mismatch: " + step.SqlFile);
            // The checksum covers the raw bytes, BOM included. Only the decoded text drops a
            // leading BOM, so SQLite never receives it.
            string sql = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
            if (string.IsNullOrWhiteSpace(sql))
                throw new InvalidDataException("Database migration SQL is empty.");
            scripts.Add(step.FromVersion, sql);
        }
        return scripts;
    }

    /// <summary>
    /// Copies the packaged seed to path. The bytes actually written are rehashed, since the seed
    /// may have changed after the package was validated. The copy is verified under a temporary
    /// name and moved into place only if version, schema and integrity pass.
    /// </summary>
    private static void CreateFromSeed(string path, string directory, SchemaManifest manifest)
    {
        string seedPath = Path.Combine(directory, manifest.DatabaseFile);
        byte[] bytes = File.ReadAllBytes(seedPath);
        if (string.IsNullOrWhiteSpace(manifest.SeedSha256) ||
            !Convert.ToHexString(SHA256.HashData(bytes)).Equals(manifest.SeedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The database seed checksum does not match the manifest.");
        // Same directory as the target, so the final File.Move stays on one volume. The GUID keeps
        // concurrent attempts apart, and FileMode.CreateNew refuses an existing file.
        string temp = path + ".creating-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(bytes); stream.Flush(true); }
            using (SqliteConnection connection = Open(temp, SqliteOpenMode.ReadOnly))
            {
                int version = Version(connection);
                if (version != manifest.SeedSchemaVersion) throw new InvalidDataException("The database seed schema version is incorrect.");
                // Legacy archive columns are tolerated in user databases at version 0 but not in
                // the packaged seed.
                ValidateSchema(connection, version, allowLegacyArchiveColumns: false);
                CheckIntegrity(connection);
            }
            // File.Move without overwrite fails if path already exists, rather than replacing a
            // user database.
            File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Pooling is off so that disposing a connection closes the file. Pooled handles would block
    /// the moves, deletes and fingerprint reads that follow.
    /// </summary>
    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        SqliteConnection connection = new(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false,
            DefaultTimeout = 30
        }.ToString());
        try { connection.Open(); return connection; }
        catch { connection.Dispose(); throw; }
    }

    private static int Version(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA user_version;";
        // user_version is this code's schema number; it is 0 for a database never stamped.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static int SchemaVersion(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA schema_version;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// user_version is a signed 32-bit value, so negative numbers are rejected along with future
    /// ones.
    /// </summary>
    private static void RejectFutureVersion(int version, int target)
    {
        if (version < 0 || version > target)
            throw new InvalidDataException($"Database schema {version} is not supported by this application (maximum {target}).");
    }

    /// <summary>
    /// Checks the schema expected at version, cumulatively: each gate adds the tables and rules
    /// that version introduced. Stored values are checked as well as declarations.
    /// allowLegacyArchiveColumns is false only for the packaged seed.
    /// </summary>
    private static void ValidateSchema(SqliteConnection connection, int version, SqliteTransaction? transaction = null, bool allowLegacyArchiveColumns = true)
    {
        Interlocked.Increment(ref _schemaValidationPasses);
        RejectFutureVersion(version, SupportedSchemaVersion);
        Dictionary<string, (string Type, bool NotNull, string? Default)> columns = new(StringComparer.OrdinalIgnoreCase);
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "PRAGMA table_info(tbl_chatset);";
            using SqliteDataReader reader = command.ExecuteReader();
            // table_info columns: 1 name, 2 declared type, 3 notnull, 4 default text, 5
            // primary-key position.
            while (reader.Read())
                columns.Add(reader.GetString(1), (reader.GetString(2), reader.GetInt64(3) == 1, reader.IsDBNull(4) ? null : reader.GetString(4)));
        }
        if (BaselineColumns.Any(name => !columns.ContainsKey(name)))
            throw new InvalidDataException("The database is missing required tbl_chatset columns.");
        foreach (string name in ArchiveColumns)
        {
            bool exists = columns.TryGetValue(name, out var column);
            if (version == 0 && exists && !allowLegacyArchiveColumns)
                throw new InvalidDataException("The packaged baseline seed contains unversioned archive columns.");
            // At version 0 the archive columns may be absent; from version 1 on they must exist.
            if (!exists && version == 0) continue;
            // The default is compared after stripping whitespace and parentheses, so "0", "(0)"
            // and " ( 0 ) " all pass.
            if (!exists || !column.Type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase) ||
                !column.NotNull || column.Default?.Trim().Trim('(', ')').Trim() != "0")
                throw new InvalidDataException("Invalid archive settings column: " + name);
        }
        string[] present = ArchiveColumns.Where(columns.ContainsKey).ToArray();
        if (present.Length != 0)
        {
            using SqliteCommand validationCommand = connection.CreateCommand();
            validationCommand.Transaction = transaction;
            // Example with both columns present: "... WHERE chatset_archive_trans IS NULL OR
            // chatset_archive_trans NOT IN (0, 1) OR chatset_archive_notify IS NULL OR ...".
            validationCommand.CommandText = $"SELECT COUNT(*) FROM tbl_chatset WHERE {string.Join(" OR ", present.Select(name => $"{name} IS NULL OR {name} NOT IN (0, 1)"))};";
            if (Convert.ToInt64(validationCommand.ExecuteScalar()) != 0)
                throw new InvalidDataException("Archive settings contain values other than 0 or 1.");
        }
        if (version >= 4)
        {
            bool manualPauseColumnValid = false;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "PRAGMA table_info(tbl_mass_send_task);";
                using SqliteDataReader reader = command.ExecuteReader();
                // The column name is matched case-sensitively here, unlike the tbl_chatset
                // columns. If the column is missing, the flag stays false and validation fails.
                while (reader.Read())
                    if (reader.GetString(1) == "task_is_manually_paused")
                        manualPauseColumnValid = reader.GetString(2).Equals("INTEGER", StringComparison.OrdinalIgnoreCase)
                            && reader.GetInt64(3) == 1 && !reader.IsDBNull(4)
                            && reader.GetString(4).Trim().Trim('(', ')').Trim() == "0";
            }
            if (!manualPauseColumnValid)
                throw new InvalidDataException("Invalid broadcast task manual-pause column.");
            using SqliteCommand validationCommand = connection.CreateCommand();
            validationCommand.Transaction = transaction;
            validationCommand.CommandText = "SELECT COUNT(*) FROM tbl_mass_send_task WHERE task_is_manually_paused IS NULL OR task_is_manually_paused NOT IN (0, 1);";
            if (Convert.ToInt64(validationCommand.ExecuteScalar()) != 0)
                throw new InvalidDataException("Broadcast task manual-pause values must be 0 or 1.");
        }
        if (version >= 5) ValidateFollowUpReminderSchema(connection, transaction);
        if (version >= 6) ValidateWhatsAppCommentIdentitySchema(connection, transaction);
        if (version >= 7) ValidatePrivateLeadAndReplySchema(connection, transaction, version >= 8, version >= 9);
    }

    /// <summary>
    /// Each listed table must have exactly these columns, with TEXT or INTEGER types and NOT NULL.
    /// The listed unique keys and value ranges are also required. schema8 and schema9 add the
    /// columns and tables of those versions.
    /// </summary>
    private static void ValidatePrivateLeadAndReplySchema(SqliteConnection connection, SqliteTransaction? transaction,
        bool schema8, bool schema9)
    {
        Dictionary<string, string[]> required = new()
        {
            ["tbl_lead_cache"] = ["leadcache_main_uid", "leadcache_uid", "leadcache_producer", "leadcache_sequence", "leadcache_configuration", "leadcache_protected_key"],
            ["tbl_lead_local"] = ["leadlocal_main_uid", "leadlocal_uid", "leadlocal_id", "leadlocal_producer", "leadlocal_sequence", "leadlocal_version", "leadlocal_hash", "leadlocal_json", "leadlocal_protected_phone", "leadlocal_state", "leadlocal_reason", "leadlocal_confirmed_at"],
            ["tbl_lead_receipt"] = ["leadreceipt_main_uid", "leadreceipt_uid", "leadreceipt_key"],
            ["tbl_local_reply"] = ["reply_id", "reply_uid", "reply_key", "reply_title", "reply_group", "reply_code", "reply_language", "reply_text", "reply_keywords", "reply_activity_code", "reply_priority", "reply_enabled", "reply_updated_at"],
            ["tbl_local_reply_rule"] = ["rule_id", "rule_uid", "rule_key", "rule_reply_key", "rule_platform", "rule_match_mode", "rule_terms", "rule_priority", "rule_cooldown_seconds", "rule_enabled"],
            ["tbl_reply_dispatch"] = ["dispatch_id", "dispatch_uid", "dispatch_platform", "dispatch_self_key", "dispatch_peer_key", "dispatch_message_id", "dispatch_rule_key", "dispatch_state", "dispatch_created_at", "dispatch_updated_at"],
            ["tbl_local_reply_migration"] = ["migration_uid", "migration_source"]
        };
        if (schema8)
        {
            required["tbl_local_reply"] = [.. required["tbl_local_reply"], "reply_shortcut", "reply_share_code", "reply_scope"];
            required["tbl_local_reply_rule"] = [.. required["tbl_local_reply_rule"], "rule_trigger_language"];
        }
        string[] schema9LeadColumns = ["leadlocal_receipt_json", "leadlocal_decision_version", "leadlocal_captured_at", "leadlocal_last_occurred_at", "leadlocal_observation_count"];
        if (schema9)
        {
            required["tbl_lead_local"] = [.. required["tbl_lead_local"], .. schema9LeadColumns];
            required["tbl_lead_capture"] = ["capture_main_uid", "capture_uid", "capture_receipt", "capture_protected_observation", "capture_metadata", "capture_state", "capture_reason", "capture_created_at", "capture_updated_at"];
            required["tbl_lead_capture_cursor"] = ["cursor_main_uid", "cursor_uid", "cursor_platform", "cursor_account", "cursor_chat", "cursor_json", "cursor_updated_at"];
        }
        // Columns that must be declared INTEGER; every other listed column must be TEXT.
        HashSet<string> integers = new(StringComparer.Ordinal)
            { "leadcache_sequence", "leadlocal_sequence", "leadlocal_version", "reply_id", "reply_priority", "reply_enabled", "rule_id", "rule_priority", "rule_cooldown_seconds", "rule_enabled", "dispatch_id", "leadlocal_decision_version", "leadlocal_observation_count" };
        foreach (var table in required)
        {
            HashSet<string> found = new(StringComparer.Ordinal);
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = $"PRAGMA table_info({table.Key});";
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string name = reader.GetString(1);
                    // Columns from a later version are skipped rather than rejected, so a table
                    // that already has them still validates. The ADD COLUMN handlers for 7→8 and
                    // 8→9 likewise skip existing columns.
                    if (!schema8 && (table.Key == "tbl_local_reply" && (name is "reply_shortcut" or "reply_share_code" or "reply_scope") ||
                        table.Key == "tbl_local_reply_rule" && name == "rule_trigger_language")) continue;
                    if (!schema9 && table.Key == "tbl_lead_local" && schema9LeadColumns.Contains(name)) continue;
                    // Unlisted columns fail here; only reply_id, rule_id and dispatch_id may be
                    // nullable.
                    if (!table.Value.Contains(name) || !reader.GetString(2).Equals(
                            integers.Contains(name) ? "INTEGER" : "TEXT",
                            StringComparison.OrdinalIgnoreCase) ||
                        reader.GetInt64(3) != 1 && name != "reply_id" && name != "rule_id" && name != "dispatch_id")
                        throw new InvalidDataException("Invalid private lead/reply column: " + name);
                    found.Add(name);
                }
                // SetEquals catches required columns that are absent from the table.
                if (!found.SetEquals(table.Value))
                    throw new InvalidDataException("Missing private lead/reply table columns: " + table.Key);
            }
        }
        // Passes when some unique index on table covers exactly expected, in that order. Indexes
        // behind UNIQUE constraints and non-rowid primary keys also appear in index_list, so
        // either form counts.
        void RequireUnique(string table, string[] expected)
        {
            List<string> names = [];
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = $"PRAGMA index_list({table});";
                using var reader = command.ExecuteReader();
                while (reader.Read()) if (reader.GetInt64(2) == 1) names.Add(reader.GetString(1));
            }

            foreach (string name in names)
            {
                using SqliteCommand command = connection.CreateCommand();
                command.Transaction = transaction;
                // Index names are quoted with doubled quotes so any name is read as an identifier.
                command.CommandText = $"PRAGMA index_info(\"{name.Replace("\"", "\"\"")}\");";
                List<string> columns = [];
                using var reader = command.ExecuteReader();
                while (reader.Read()) columns.Add(reader.GetString(2));
                if (columns.SequenceEqual(expected)) return;
            }
            throw new InvalidDataException("Missing private lead/reply unique key: " + table);
        }
        RequireUnique("tbl_lead_cache", ["leadcache_main_uid", "leadcache_uid"]);
        RequireUnique("tbl_lead_local", ["leadlocal_main_uid", "leadlocal_uid", "leadlocal_id"]);
        RequireUnique("tbl_lead_local", ["leadlocal_main_uid", "leadlocal_uid", "leadlocal_producer", "leadlocal_sequence"]);
        RequireUnique("tbl_lead_receipt", ["leadreceipt_main_uid", "leadreceipt_uid", "leadreceipt_key"]);
        if (schema9)
        {
            RequireUnique("tbl_lead_capture", ["capture_main_uid", "capture_uid", "capture_receipt"]);
            RequireUnique("tbl_lead_capture_cursor", ["cursor_main_uid", "cursor_uid", "cursor_platform", "cursor_account", "cursor_chat"]);
            using SqliteCommand ledgerCommand = connection.CreateCommand();
            ledgerCommand.Transaction = transaction;
            ledgerCommand.CommandText = "SELECT (SELECT COUNT(*) FROM tbl_lead_local WHERE leadlocal_observation_count<=0 OR leadlocal_decision_version<0) + (SELECT COUNT(*) FROM tbl_lead_capture WHERE length(trim(capture_main_uid))=0 OR length(trim(capture_uid))=0 OR length(trim(capture_receipt))=0 OR length(trim(capture_protected_observation))=0 OR capture_state NOT IN('pending','complete','ignored','rejected','skipped','excluded'));";
            if (Convert.ToInt64(ledgerCommand.ExecuteScalar()) != 0)
                throw new InvalidDataException("Invalid personal lead ledger values.");
        }
        RequireUnique("tbl_local_reply", ["reply_uid", "reply_key"]);
        RequireUnique("tbl_local_reply_rule", ["rule_uid", "rule_key"]);
        RequireUnique("tbl_reply_dispatch", ["dispatch_uid", "dispatch_platform", "dispatch_self_key", "dispatch_peer_key", "dispatch_message_id"]);
        RequireUnique("tbl_local_reply_migration", ["migration_uid", "migration_source"]);
        using SqliteCommand value = connection.CreateCommand();
        value.Transaction = transaction;
        // One query sums the counts of rows breaking each table's rules, and any nonzero total
        // rejects the database. The reply_scope checks are added only from schema 8, when that
        // column exists.
        value.CommandText =
            "SELECT (SELECT COUNT(*) FROM tbl_lead_cache WHERE length(trim(leadcache_main_uid))=0 OR length(trim(leadcache_uid))=0 OR leadcache_sequence<0) + " +
            "(SELECT COUNT(*) FROM tbl_lead_local WHERE length(trim(leadlocal_main_uid))=0 OR length(trim(leadlocal_uid))=0 OR leadlocal_sequence<=0 OR leadlocal_version<=0 OR leadlocal_state NOT IN('pending','queued','confirmed','rejected','conflict')) + " +
            "(SELECT COUNT(*) FROM tbl_local_reply WHERE reply_enabled NOT IN(0,1)" + (schema8 ? " OR reply_scope NOT IN('personal','company') OR (reply_scope='company' AND length(trim(reply_share_code))=0)" : "") + ") + " +
            "(SELECT COUNT(*) FROM tbl_local_reply_rule WHERE rule_enabled NOT IN(0,1) OR rule_cooldown_seconds<0);";
        if (Convert.ToInt64(value.ExecuteScalar()) != 0)
            throw new InvalidDataException("Invalid private lead/reply persisted values.");
        if (schema8)
        {
            // Company share codes must be unique per reply_uid. Three things are required: a
            // unique index on those columns, no duplicate company rows, and the index named
            // ux_local_reply_company_share.
            RequireUnique("tbl_local_reply", ["reply_uid", "reply_share_code"]);
            using SqliteCommand duplicate = connection.CreateCommand();
            duplicate.Transaction = transaction;
            duplicate.CommandText = "SELECT COUNT(*) FROM (SELECT reply_uid,reply_share_code FROM tbl_local_reply WHERE reply_scope='company' AND length(trim(reply_share_code))>0 GROUP BY reply_uid,reply_share_code HAVING COUNT(*)>1);";
            if (Convert.ToInt64(duplicate.ExecuteScalar()) != 0)
                throw new InvalidDataException("Duplicate company quick-reply share codes.");
            using SqliteCommand index = connection.CreateCommand();
            index.Transaction = transaction;
            index.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND tbl_name='tbl_local_reply' AND name='ux_local_reply_company_share';";
            if (Convert.ToInt64(index.ExecuteScalar()) != 1)
                throw new InvalidDataException("Missing company quick-reply share-code uniqueness.");
        }
    }

    /// <summary>
    /// tbl_comment_platform_identity must have exactly five NOT NULL columns. Its primary key must
    /// be owner_uid, window_id, platform_account and contact_key, in that order. It also needs a
    /// cascading foreign key from comment_id to tbl_comment.
    /// </summary>
    private static void ValidateWhatsAppCommentIdentitySchema(SqliteConnection connection, SqliteTransaction? transaction)
    {
        // Key is the primary-key position reported by table_info; 0 means the column is not part
        // of the key.
        Dictionary<string, (string Type, int Key)> columns = new(StringComparer.Ordinal)
        {
            ["owner_uid"] = ("TEXT", 1),
            ["window_id"] = ("INTEGER", 2),
            ["platform_account"] = ("TEXT", 3),
            ["contact_key"] = ("TEXT", 4),
            ["comment_id"] = ("INTEGER", 0)
        };
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "PRAGMA table_info(tbl_comment_platform_identity);";
            using SqliteDataReader reader = command.ExecuteReader();
            int found = 0;
            while (reader.Read())
            {
                if (!columns.TryGetValue(reader.GetString(1), out var expected) ||
                    !reader.GetString(2).Equals(expected.Type, StringComparison.OrdinalIgnoreCase) ||
                    reader.GetInt64(3) != 1 || reader.GetInt64(5) != expected.Key)
                    throw new InvalidDataException("Invalid WhatsApp annotation identity column.");
                found++;
            }
            // Column names are unique within a table, so counting matches proves every expected
            // column is present.
            if (found != columns.Count) throw new InvalidDataException("Missing WhatsApp annotation identity columns.");
        }

        bool hasForeignKey = false;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "PRAGMA foreign_key_list(tbl_comment_platform_identity);";
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                hasForeignKey |= reader.GetString(2) == "tbl_comment" && reader.GetString(3) == "comment_id" &&
                    reader.GetString(4) == "comment_id" &&
                    reader.GetString(6).Equals("CASCADE", StringComparison.OrdinalIgnoreCase);
        }
        if (!hasForeignKey) throw new InvalidDataException("WhatsApp annotation identities require cascading annotation deletion.");

        using SqliteCommand validation = connection.CreateCommand();
        validation.Transaction = transaction;
        // LEFT JOIN so an identity whose comment is gone still appears, with null comment columns,
        // and is rejected.
        validation.CommandText = """
            SELECT identity.owner_uid, identity.window_id, identity.platform_account, identity.contact_key,
                identity.comment_id, comment.comment_uid, comment.comment_chatset,
                typeof(identity.window_id), typeof(identity.comment_id)
            FROM tbl_comment_platform_identity identity
            LEFT JOIN tbl_comment comment ON comment.comment_id=identity.comment_id;
            """;
        using SqliteDataReader rows = validation.ExecuteReader();
        HashSet<long> ids = [];
        // Each row needs a non-blank owner and positive window and comment ids stored as integer.
        // Both keys must pass WhatsAppCommentIdentity.IsStableKey. Owner and window must equal the
        // comment's comment_uid and comment_chatset, and no other identity may use the same
        // comment_id.
        while (rows.Read())
            if (rows.IsDBNull(0) || string.IsNullOrWhiteSpace(rows.GetString(0)) ||
                rows.IsDBNull(1) || rows.GetInt64(1) <= 0 || rows.IsDBNull(2) ||
                !WhatsAppCommentIdentity.IsStableKey(rows.GetString(2)) ||
                rows.IsDBNull(3) || !WhatsAppCommentIdentity.IsStableKey(rows.GetString(3)) ||
                rows.IsDBNull(4) || rows.GetInt64(4) <= 0 || rows.IsDBNull(5) ||
                rows.GetString(0) != rows.GetString(5) || rows.IsDBNull(6) ||
                rows.GetInt64(1) != rows.GetInt64(6) ||
                rows.GetString(7) != "integer" || rows.GetString(8) != "integer" ||
                !ids.Add(rows.GetInt64(4)))
                throw new InvalidDataException("Invalid or conflicting WhatsApp annotation identity values.");
    }

    /// <summary>
    /// Checks the version 5 additions: tbl_comment.comment_displayname and the reminder settings
    /// table, including declared defaults and stored values.
    /// </summary>
    private static void ValidateFollowUpReminderSchema(SqliteConnection connection, SqliteTransaction? transaction)
    {
        var comments = ReadColumns("tbl_comment");
        // table_info reports a text default with its quotes, so an empty-string default reads as
        // ''.
        Require(comments, "comment_displayname", "TEXT", "''", false);

        var settings = ReadColumns("tbl_customer_follow_up_reminder_setting");
        // primaryKey is compared against pk == 1, meaning the first primary-key column.
        static void Require(Dictionary<string, (string Type, bool NotNull, string Default, bool PrimaryKey)> columns,
            string name, string type, string defaultValue, bool primaryKey = false)
        {
            if (!columns.TryGetValue(name, out var column) || !column.Type.Equals(type, StringComparison.OrdinalIgnoreCase) ||
                !column.NotNull || column.Default.Trim().Trim('(', ')').Trim() != defaultValue || column.PrimaryKey != primaryKey)
                throw new InvalidDataException("Invalid customer follow-up column: " + name);
        }
        // owner_uid has no default; ReadColumns maps a null default to an empty string.
        Require(settings, "owner_uid", "TEXT", string.Empty, true);
        Require(settings, "enabled", "INTEGER", "0");
        Require(settings, "timeout_seconds", "INTEGER", "30");
        Require(settings, "status_mask", "INTEGER", "12");

        using SqliteCommand validation = connection.CreateCommand();
        validation.Transaction = transaction;
        // timeout_seconds must fit a positive Int32, and status_mask must fit in 7 bits (0 to
        // 127).
        validation.CommandText = """
            SELECT (SELECT COUNT(*) FROM tbl_comment WHERE comment_displayname IS NULL OR typeof(comment_displayname)<>'text') +
             (SELECT COUNT(*) FROM tbl_customer_follow_up_reminder_setting
             WHERE owner_uid IS NULL OR typeof(owner_uid)<>'text' OR length(trim(owner_uid))=0 OR
             typeof(enabled)<>'integer' OR enabled NOT IN (0,1) OR
             typeof(timeout_seconds)<>'integer' OR timeout_seconds<=0 OR timeout_seconds>2147483647 OR
             typeof(status_mask)<>'integer' OR status_mask<0 OR status_mask>127);
            """;
        if (Convert.ToInt64(validation.ExecuteScalar()) != 0) throw new InvalidDataException("Invalid customer follow-up reminder values.");

        Dictionary<string, (string Type, bool NotNull, string Default, bool PrimaryKey)> ReadColumns(string table)
        {
            Dictionary<string, (string, bool, string, bool)> columns = new(StringComparer.OrdinalIgnoreCase);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $"PRAGMA table_info({table});";
            using var reader = command.ExecuteReader();
            while (reader.Read()) columns.Add(reader.GetString(1), (reader.GetString(2), reader.GetInt64(3) == 1,
                reader.IsDBNull(4) ? string.Empty : reader.GetString(4), reader.GetInt64(5) == 1));
            return columns;
        }
    }

    /// <summary>
    /// Steps 0→1, 7→8 and 8→9 are handled so that ADD COLUMN for a column already present is
    /// skipped instead of failing the whole transaction.
    /// </summary>
    private static void ExecuteMigration(SqliteConnection connection, SqliteTransaction transaction, MigrationStep step, string sql)
    {
        if (step.FromVersion == 7 && step.ToVersion == 8)
        {
            ExecuteQuickReplyMigration(connection, transaction, sql);
            return;
        }
        if (step.FromVersion == 8 && step.ToVersion == 9)
        {
            ExecuteLeadLedgerMigration(connection, transaction, sql);
            return;
        }
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Every other step runs its script as one command.
        if (step.FromVersion != 0 || step.ToVersion != 1) { command.CommandText = sql; command.ExecuteNonQuery(); return; }
        HashSet<string> expected = new(StringComparer.OrdinalIgnoreCase);
        // Line comments are removed before splitting on ';'. Every remaining statement must be one
        // of the two archive ALTERs, each used once.
        string[] statements = System.Text.RegularExpressions.Regex.Replace(sql, "--[^\\r\\n]*", string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string statement in statements)
        {
            var match = System.Text.RegularExpressions.Regex.Match(statement,
                @"\AALTER\s+TABLE\s+tbl_chatset\s+ADD\s+COLUMN\s+(chatset_archive_trans|chatset_archive_notify)\s+INTEGER\s+NOT\s+NULL\s+DEFAULT\s+0\s*\z",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!match.Success || !expected.Add(match.Groups[1].Value))
                throw new InvalidDataException("The baseline archive migration contains an unsupported SQL statement.");

            string column = match.Groups[1].Value;
            bool exists = false;
            using (SqliteCommand check = connection.CreateCommand())
            {
                check.Transaction = transaction;
                check.CommandText = "PRAGMA table_info(tbl_chatset);";
                using SqliteDataReader reader = check.ExecuteReader();
                while (reader.Read()) if (reader.GetString(1).Equals(column, StringComparison.OrdinalIgnoreCase)) exists = true;
            }
            if (!exists) { command.CommandText = statement; command.ExecuteNonQuery(); }
        }
        // The script must cover both archive columns, even when both already existed.
        if (!expected.SetEquals(ArchiveColumns))
            throw new InvalidDataException("The baseline archive migration is missing a required column step.");
    }

    /// <summary>
    /// Each matching ADD COLUMN runs only if its column is absent and is then cut out of the
    /// script. Everything left runs as one batch afterwards, in the same transaction.
    /// </summary>
    private static void ExecuteQuickReplyMigration(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        string remainder = sql;
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(sql,
            @"ALTER\s+TABLE\s+(tbl_local_reply|tbl_local_reply_rule)\s+ADD\s+COLUMN\s+(reply_shortcut|reply_share_code|reply_scope|rule_trigger_language)\s+TEXT\s+NOT\s+NULL\s+DEFAULT\s+[^;]*;",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            bool exists = false;
            using (SqliteCommand check = connection.CreateCommand())
            {
                check.Transaction = transaction;
                check.CommandText = $"PRAGMA table_info({match.Groups[1].Value});";
                using SqliteDataReader rows = check.ExecuteReader();
                while (rows.Read()) if (rows.GetString(1).Equals(match.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) exists = true;
            }
            if (!exists) { command.CommandText = match.Value; command.ExecuteNonQuery(); }
            // Replace removes every identical copy, so a repeated ALTER is applied at most once.
            remainder = remainder.Replace(match.Value, string.Empty, StringComparison.Ordinal);
        }
        command.CommandText = remainder;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same scheme as ExecuteQuickReplyMigration, for the five tbl_lead_local columns added by 8→9.
    /// </summary>
    private static void ExecuteLeadLedgerMigration(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        string remainder = sql;
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(sql,
            @"ALTER\s+TABLE\s+tbl_lead_local\s+ADD\s+COLUMN\s+(leadlocal_receipt_json|leadlocal_decision_version|leadlocal_captured_at|leadlocal_last_occurred_at|leadlocal_observation_count)\s+(?:TEXT|INTEGER)\s+NOT\s+NULL\s+DEFAULT\s+[^;]*;",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            bool exists = false;
            using (SqliteCommand check = connection.CreateCommand())
            {
                check.Transaction = transaction;
                check.CommandText = "PRAGMA table_info(tbl_lead_local);";
                using SqliteDataReader rows = check.ExecuteReader();
                while (rows.Read()) if (rows.GetString(1).Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) exists = true;
            }
            if (!exists) { command.CommandText = match.Value; command.ExecuteNonQuery(); }
            remainder = remainder.Replace(match.Value, string.Empty, StringComparison.Ordinal);
        }
        command.CommandText = remainder;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// quick_check returns a single "ok" row for a sound database and one row per problem
    /// otherwise, so exactly one "ok" row is required.
    /// </summary>
    private static void CheckIntegrity(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA quick_check;";
        using var reader = command.ExecuteReader();
        if (!reader.Read() || reader.GetString(0) != "ok" || reader.Read())
            throw new InvalidDataException("The database failed its SQLite integrity check.");
    }

    /// <summary>
    /// Copies the open database through SQLite's online backup into schema-backups beside it. The
    /// name carries the pre-migration version, a UTC timestamp and a GUID, so backups never
    /// overwrite each other. The copy is checked and flushed under a .tmp name, so only a checked
    /// backup gets the final name.
    /// </summary>
    private static void CreateBackup(SqliteConnection source, string path, int version)
    {
        string directory = Path.Combine(Path.GetDirectoryName(path)!, "schema-backups");
        Directory.CreateDirectory(directory);
        string target = Path.Combine(directory, Path.GetFileNameWithoutExtension(path) +
            $".v{version}.{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}.{Guid.NewGuid():N}.sqlite");
        string temp = target + ".tmp";
        try
        {
            using (SqliteConnection destination = Open(temp, SqliteOpenMode.ReadWriteCreate))
                source.BackupDatabase(destination);
            using (SqliteConnection destination = Open(temp, SqliteOpenMode.ReadOnly)) CheckIntegrity(destination);
            // Flush(true) forces the copy to disk before the rename.
            using (var flush = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) flush.Flush(true);
            File.Move(temp, target);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Writes &lt;database&gt;.schema.json naming the file and its version. A matching existing
    /// receipt is kept, timestamp included. An unparseable receipt is overwritten; other I/O errors
    /// propagate.
    /// </summary>
    private static void RepairReceipt(string databasePath, int version)
    {
        string receiptPath = Path.ChangeExtension(databasePath, ".schema.json");
        string file = Path.GetFileName(databasePath);
        if (File.Exists(receiptPath))
            try
            {
                SchemaReceipt? existing = JsonSerializer.Deserialize<SchemaReceipt>(File.ReadAllText(receiptPath), JsonOptions);
                if (existing?.DatabaseFile == file && existing.SchemaVersion == version) return;
            }
            catch (JsonException) { }
        string temp = receiptPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] content = JsonSerializer.SerializeToUtf8Bytes(new SchemaReceipt { DatabaseFile = file, SchemaVersion = version, CompletedAtUtc = DateTimeOffset.UtcNow }, JsonOptions);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(content); stream.Flush(true); }
            // File.Replace swaps the finished file in, so the receipt path shows either the old
            // receipt or the new one, never a partial write.
            if (File.Exists(receiptPath)) File.Replace(temp, receiptPath, null);
            else File.Move(temp, receiptPath);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Manifest JSON, read with camelCase names, case-insensitively.
    /// </summary>
    private sealed class SchemaManifest
    {
        public int FormatVersion { get; set; }
        public string DatabaseFile { get; set; } = string.Empty;
        public string SeedSha256 { get; set; } = string.Empty;
        public int SeedSchemaVersion { get; set; }
        public int TargetSchemaVersion { get; set; }
        public List<MigrationStep> Migrations { get; set; } = new();
    }

    private sealed class MigrationStep
    {
        public int FromVersion { get; set; }
        public int ToVersion { get; set; }
        public string SqlFile { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
    }

    private sealed class SchemaReceipt
    {
        public string DatabaseFile { get; set; } = string.Empty;
        public int SchemaVersion { get; set; }
        public DateTimeOffset CompletedAtUtc { get; set; }
    }

    /// <summary>
    /// Cheap change detector: two stamps are equal when size, last write time and creation time all
    /// match. Contents are not compared.
    /// </summary>
    private readonly record struct FileStamp(long Length, DateTime LastWriteUtc, DateTime CreationUtc)
    {
        public static FileStamp? Optional(string path)
        {
            FileInfo file = new(path);
            return !file.Exists ? null : new(file.Length, file.LastWriteTimeUtc, file.CreationTimeUtc);
        }

        public static FileStamp Required(string path) =>
            Optional(path) ?? throw new FileNotFoundException("A required database package or user file is missing.", path);
    }

    private sealed record ValidatedPackage(
        SchemaManifest Manifest,
        Dictionary<int, string> Scripts,
        Dictionary<string, FileStamp> Files);

    /// <summary>
    /// The main file plus optional -wal and -journal files; a sidecar appearing or vanishing also
    /// changes the fingerprint.
    /// </summary>
    private readonly record struct DatabaseFingerprint(FileStamp Database, FileStamp? Wal, FileStamp? Journal)
    {
        public static DatabaseFingerprint Read(string path) => new(
            FileStamp.Required(path), FileStamp.Optional(path + "-wal"), FileStamp.Optional(path + "-journal"));
    }

    /// <summary>
    /// What a full validation proved for one database path, plus the stamps needed to trust it
    /// later.
    /// </summary>
    private sealed record ValidatedDatabase(
        ValidatedPackage Package,
        int Version,
        int SchemaVersion,
        DatabaseFingerprint Fingerprint,
        FileStamp? ReceiptStamp);
}
