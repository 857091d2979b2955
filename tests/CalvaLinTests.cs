/*
 * Builds two SQLite catalogs in a temporary folder, adds rows for files it writes, rebuilds the
 * index from them and checks what FileOrFolderExists reports, sometimes opening the built
 * DBRShell2.db directly. Other tests cover the default index location, the change check on
 * settings and the watchers that rebuild after a catalog is rewritten.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Threading;
using CalvaLin;
using Xunit;

/// <summary>
/// The index is a singleton: these tests share it, so they stay in this one class (run one at a
/// time), and each gives it its own catalogs and index folder.
/// </summary>
public class CalvaLinTests
{
    private readonly DataShellManagement index = DataShellManagement.GetInstance;
    /// <summary>
    /// Catalogs go in cat and test files in data; the index folder is created by Rebuild.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calva" + Guid.NewGuid().ToString("N"))).FullName;

    public CalvaLinTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "cat"));
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        // Only the columns these tests fill; AddLocal writes the same id into
        // LastBackupedVersion_Id and BackupedVersionSet.Id, and the CDP catalog has the same shape
        // under other names.
        Execute("local.db", "create table FileSystemObjectSet(FullPath text, Name text, Extension text, LastBackupedVersion_Id integer);" +
            "create table BackupedVersionSet(Id integer, ModificationDateTime datetime, Size integer);");
        Execute("cdp.db", "create table FileSystemObjects(path text, name text, extension text, lastVersion_id integer);" +
            "create table versions(id integer, versionDate datetime, size integer);");
    }

    /// <summary>
    /// Both catalogs sit in cat and there is no CloudURI key.
    /// </summary>
    private Dictionary<string, string> Settings() => new Dictionary<string, string>
    {
        { "LocalDBPath", Path.Combine(dir, "cat") }, { "LocalDBName", "local.db" },
        { "LocalCDPDBPath", Path.Combine(dir, "cat") }, { "LocalCDPName", "cdp.db" },
        { "ShellDBPath", Path.Combine(dir, "index") },
    };

    /// <summary>
    /// SQLite creates the catalog file on first open; values bind in order to the ? placeholders,
    /// and one command text may hold several statements, as the constructor's create statements do.
    /// </summary>
    private void Execute(string catalog, string sql, params object[] values)
    {
        using (var connection = new SQLiteConnection("data source=" + Path.Combine(dir, "cat", catalog)))
        using (SQLiteCommand command = connection.CreateCommand())
        {
            connection.Open();
            command.CommandText = sql;
            foreach (object value in values)
            {
                command.Parameters.Add(new SQLiteParameter { Value = value });
            }
            command.ExecuteNonQuery();
        }
    }

    private void AddLocal(string fullPath, string name, int versionId, string date, long size)
    {
        // The extension is stored without its dot, for example txt for a.txt.
        Execute("local.db", "insert into FileSystemObjectSet values(?,?,?,?)", fullPath, name, Path.GetExtension(name).TrimStart('.'), versionId);
        Execute("local.db", "insert into BackupedVersionSet values(?,?,?)", versionId, date, size);
    }

    private FileInfo NewFile(string name)
    {
        string path = Path.Combine(dir, "data", name);
        File.WriteAllText(path, name);
        return new FileInfo(path);
    }

    /// <summary>
    /// Whole seconds in UTC with the invariant culture, the same text form as the literal dates the
    /// tests insert.
    /// </summary>
    private static string UtcSeconds(FileInfo file) => file.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static long UnixSeconds(FileInfo file) => new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeSeconds();

    /// <summary>
    /// A null argument falls back to the default settings.
    /// </summary>
    private void Rebuild(Dictionary<string, string> settings = null)
    {
        Directory.CreateDirectory(Path.Combine(dir, "index"));
        index.InitConfiguration(settings ?? Settings());
        index.UpdateDatabase(true);
    }

    [Fact]
    public void BackedUpFileIsFoundUpToDateUntilItChanges()
    {
        FileInfo file = NewFile("a.txt");
        // The row records the file's current size and write time; the append below changes both,
        // and c.txt has no row at all.
        AddLocal(file.FullName, file.Name, 1, UtcSeconds(file), file.Length);
        Rebuild();

        Assert.True(index.FileOrFolderExists(file, out bool? upToDate));
        Assert.True(upToDate);
        Assert.True(index.FileOrFolderExists(file));

        File.AppendAllText(file.FullName, " changed");
        // Refresh is needed because FileInfo caches Length and the write times.
        file.Refresh();
        Assert.True(index.FileOrFolderExists(file, out upToDate));
        Assert.False(upToDate);

        FileInfo unknown = NewFile("c.txt");
        Assert.False(index.FileOrFolderExists(unknown, out upToDate));
        Assert.Null(upToDate);
        Assert.False(index.FileOrFolderExists(unknown));
    }

    [Fact]
    public void ItemInNoCatalogIsAskedOfTheOnlineBackupSet()
    {
        // The é puts a non-ASCII character in a path.
        FileInfo same = NewFile("online-é.txt"), resized = NewFile("resized.txt"), unlisted = NewFile("unlisted.txt");
        string backupSet = Path.Combine(dir, "backupset.txt");
        // Lines are path|size|Unix seconds; the resized entry claims one byte more than the file
        // holds.
        File.WriteAllLines(backupSet, new[]
        {
            same.FullName + "|" + same.Length + "|" + UnixSeconds(same),
            resized.FullName + "|" + (resized.Length + 1) + "|" + UnixSeconds(resized),
        });
        Dictionary<string, string> settings = Settings();
        settings["CloudURI"] = backupSet;
        Rebuild(settings);

        Assert.True(index.FileOrFolderExists(same, out bool? upToDate));
        Assert.True(upToDate);
        Assert.True(index.FileOrFolderExists(resized, out upToDate));
        Assert.False(upToDate);
        Assert.False(index.FileOrFolderExists(unlisted, out upToDate));
        Assert.Null(upToDate);
    }

    [Fact]
    public void DefaultIndexIsInTheCommonDataFolderAndCleanDbRemovesIt()
    {
        // The folder is the installer's; CI runs as root, and under Mono this is /usr/share.
        string folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "garrolia")).FullName;
        Dictionary<string, string> settings = Settings();
        // Without ShellDBPath the index is expected in the garrolia folder under the common
        // application data folder.
        settings.Remove("ShellDBPath");
        index.InitConfiguration(settings);
        index.UpdateDatabase(true);

        string file = Path.Combine(folder, "DBRShell2.db");
        Assert.True(File.Exists(file));
        DataShellManagement.CleanDb();
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void ItemWithoutVersionIsNotUpToDateAndFolderRowIsUpToDate()
    {
        FileInfo file = NewFile("v0.txt");
        var folder = new FileInfo(Directory.CreateDirectory(Path.Combine(dir, "data", "sub")).FullName);
        // Version 0 has a null date and size 0; the folder's row has version 7 and an old date.
        AddLocal(file.FullName, file.Name, 0, null, 0);
        AddLocal(folder.FullName, folder.Name, 7, "2001-01-01 00:00:00", 0);
        Rebuild();

        Assert.True(index.FileOrFolderExists(file, out bool? upToDate));
        Assert.False(upToDate);
        Assert.True(index.FileOrFolderExists(folder, out upToDate));
        Assert.True(upToDate);
    }

    [Fact]
    public void CdpRowReplacesLocalRowOfTheSameItem()
    {
        AddLocal(@"C:\Docs\Report.pdf", "Report.pdf", 1, "2020-01-01 10:00:00", 100);
        // The CDP path uses forward slashes where the local one uses backslashes; exactly one
        // index row with the CDP size, 200, is expected.
        Execute("cdp.db", "insert into FileSystemObjects values('C:/Docs/Report.pdf','Report.pdf','pdf',3)");
        Execute("cdp.db", "insert into versions values(3,'2021-02-02 10:00:00',200)");
        Rebuild();

        using (var connection = new SQLiteConnection("data source=" + Path.Combine(dir, "index", "DBRShell2.db")))
        using (SQLiteCommand command = connection.CreateCommand())
        {
            connection.Open();
            // The name is matched in lower case.
            command.CommandText = "select count(*), max(Size) from filesystemobject where Name='report.pdf'";
            using (SQLiteDataReader row = command.ExecuteReader())
            {
                Assert.True(row.Read());
                Assert.Equal(1L, row.GetInt64(0));
                Assert.Equal(200L, row.GetInt64(1));
            }
        }
    }

    [Fact]
    public void ConfigurationNeedsUpdateOnlyForAnExistingChangedCatalog()
    {
        // The settings have no CloudURI: the default server used is stored, so it is no change.
        Rebuild();
        Dictionary<string, string> changed = Settings();
        changed["LocalDBName"] = "other.db";
        // other.db does not exist yet, so no update is reported until it is copied in.
        Assert.False(index.ConfigurationNeedToBeUpdate(changed));

        File.Copy(Path.Combine(dir, "cat", "local.db"), Path.Combine(dir, "cat", "other.db"));
        Assert.True(index.ConfigurationNeedToBeUpdate(changed));
        index.InitConfiguration(changed);
        Dictionary<string, string> same = Settings();
        same["LocalDBName"] = "other.db";
        Assert.False(index.ConfigurationNeedToBeUpdate(same));
    }

    [Fact]
    public void RewritingAWatchedCatalogRebuildsTheIndex()
    {
        FileInfo file = NewFile("w.txt");
        Rebuild();
        // The finally block clears the watchers so they stop before the next test uses the shared
        // index.
        Assert.True(index.SetNotificationUpdate());
        try
        {
            Assert.False(index.FileOrFolderExists(file));
            AddLocal(file.FullName, file.Name, 1, UtcSeconds(file), file.Length);

            // The rebuild starts 10 seconds after the last change of the catalog.
            DateTime until = DateTime.Now.AddSeconds(40);
            // Polls every half second for up to 40 seconds.
            while (!index.FileOrFolderExists(file) && DateTime.Now < until)
            {
                Thread.Sleep(500);
            }
            Assert.True(index.FileOrFolderExists(file, out bool? upToDate));
            Assert.True(upToDate);

            // A rebuild that fails (its index folder is gone) does not stop later ones, and a
            // change of the CDP catalog, in the local catalog's folder, starts one too.
            string folder = Path.Combine(dir, "index");
            Directory.Move(folder, folder + ".away");
            AddLocal(@"C:\Docs\Old.pdf", "Old.pdf", 2, "2020-01-01 10:00:00", 100);
            // Twenty seconds passes the 10-second delay, so the rebuild runs while the folder is
            // away.
            Thread.Sleep(20000);
            Directory.Move(folder + ".away", folder);
            Execute("cdp.db", "insert into FileSystemObjects values('C:/Docs/Report.pdf','Report.pdf','pdf',3)");
            Execute("cdp.db", "insert into versions values(3,'2021-02-02 10:00:00',200)");
            long Rows()
            {
                using (var connection = new SQLiteConnection("data source=" + Path.Combine(folder, "DBRShell2.db")))
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = "select count(*) from filesystemobject where Name='report.pdf'";
                    return (long)command.ExecuteScalar();
                }
            }
            // Thread.Sleep is the loop's step; the body is empty.
            for (until = DateTime.Now.AddSeconds(40); Rows() == 0 && DateTime.Now < until; Thread.Sleep(500))
            {
            }
            Assert.Equal(1L, Rows());
        }
        finally
        {
            index.ClearWatcherList();
        }
    }
}
