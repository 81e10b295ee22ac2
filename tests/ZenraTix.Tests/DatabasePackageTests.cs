using Microsoft.Data.Sqlite;
using Quaretia.Shared.Data;

namespace ZenraTix.Tests;

public class DatabasePackageTests
{
    private static string PackageDir => Path.Combine(AppContext.BaseDirectory, "TrFiles", "Datas");

    [Fact]
    public void FreshInstallBuildsEveryTableAtTheSupportedVersion()
    {
        var dir = Directory.CreateTempSubdirectory("zenratix-db-").FullName;
        var db = Path.Combine(dir, "zenratix.db");

        Assert.Equal(db, DatabaseMigrator.EnsureReady(db, PackageDir));

        using var connection = new SqliteConnection($"Data Source={db};Pooling=False");
        connection.Open();
        using var version = connection.CreateCommand();
        version.CommandText = "PRAGMA user_version;";
        Assert.Equal((long)DatabaseMigrator.SupportedSchemaVersion, (long)version.ExecuteScalar()!);
        using var tables = connection.CreateCommand();
        tables.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name LIKE 'tbl_%';";
        Assert.Equal(30L, (long)tables.ExecuteScalar()!);
    }

    [Fact]
    public void TamperedSeedIsRefused()
    {
        var package = Directory.CreateTempSubdirectory("zenratix-pkg-").FullName;
        foreach (var file in Directory.GetFiles(PackageDir))
            File.Copy(file, Path.Combine(package, Path.GetFileName(file)));
        File.AppendAllText(Path.Combine(package, "zenratix.db"), "x");
        var db = Path.Combine(Directory.CreateTempSubdirectory("zenratix-db-").FullName, "zenratix.db");

        Assert.ThrowsAny<Exception>(() => DatabaseMigrator.EnsureReady(db, package));
        Assert.False(File.Exists(db));
    }
}
