/*
 * Starts the built DwLoad executable as a child process and checks its exit code, its console log
 * and the tables it filled, working on the PostgreSQL database directly. The constructor saves the
 * settings file and the load_path row, points load_path at a fresh temp folder and empties the
 * load tables; Dispose undoes each of these. Each test rewrites the install type through Start,
 * then lets Run collect the output. Sql serves the setup and the checks alike, and Differences
 * compares each raw_ table with its source.
 */
using Npgsql;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace CydeRex.Tests
{
  /// <summary>
  /// Runs the built DwLoad with its settings file, as its users do, against the stand-ins that
  /// stubs/start made, and checks what it left. Each test puts the databases back as they were.
  /// </summary>
  public class DwLoadTests : IDisposable
  {
    private const string Db = "Host=127.0.0.1;Port=54330;Username=postgres;Database=sqlserver";
    private readonly string settingsPath = Path.Combine(AppContext.BaseDirectory, "DwLoad.json");
    private readonly string settings;
    private readonly string loadPathRow;
    private readonly string tempPath = Path.Combine(Path.GetTempPath(), "dwload-test-" + Guid.NewGuid().ToString("N"));
    private readonly string loadPath;

    public DwLoadTests()
    {
      settings = File.ReadAllText(settingsPath);
      // ExecuteScalar gives null when no row matches, and Dispose then writes that null back.
      loadPathRow = (string)Sql("SELECT param_value FROM store.dw_param WHERE param_name = 'load_path'");
      loadPath = Path.Combine(tempPath, "load");
      // A fresh folder per test, not yet created, so a test can tell from its existence whether
      // the run reached the load step.
      Sql("UPDATE store.dw_param SET param_value = $1 WHERE param_name = 'load_path'", loadPath);
      EmptyLoadTables();
    }

    public void Dispose()
    {
      File.WriteAllText(settingsPath, settings);
      // An upsert and not an UPDATE, because MissingLoadPathEndsTheRun deletes the row; $1 is one
      // parameter used twice.
      Sql("INSERT INTO store.dw_param VALUES ('load_path', $1) ON CONFLICT (param_name) DO UPDATE SET param_value = $1", loadPathRow);
      EmptyLoadTables();
      if (Directory.Exists(tempPath))
        Directory.Delete(tempPath, true);
    }

    [Fact]
    public void LoadRunFillsRawTablesAndArchiveWhileASecondRunEndsAtOnce()
    {
      Process first = Start("Store");
      // Waits up to 200 × 100 ms = 20 s for the load folder to appear, so that the second run
      // starts while the first is still working.
      for (int i = 0; i < 200 && !Directory.Exists(loadPath); i++)
        Thread.Sleep(100);
      var second = Run(Start("Store"));
      Assert.False(first.HasExited);
      Assert.Equal(0, second.exitCode);
      Assert.Contains("another instance", second.output);
      Assert.DoesNotContain("exporting", second.output);

      // The first run must still finish normally after the second one was turned away.
      Assert.Equal(0, Run(first).exitCode);
      Assert.Equal(0L, Differences("store"));
      string zip = Assert.Single(Directory.GetFiles(Path.Combine(loadPath, "archive"), "dwload-*.zip"));
      using (ZipArchive archive = ZipFile.OpenRead(zip))
      {
        Assert.Equal(27, archive.Entries.Count);
        // The archive must hold exactly the .dat files left in the load folder, compared as sorted
        // name lists.
        Assert.Equal(Directory.GetFiles(loadPath, "*.dat").Select(Path.GetFileName).Order(), archive.Entries.Select(e => e.FullName).Order());
      }
      Assert.Equal(1L, Sql("SELECT count(*) FROM store.statuscode WHERE code = 'dwload.product'"));
    }

    [Fact]
    public void HqRunLoadsTheHqCatalog()
    {
      Assert.Equal(0, Run(Start("Hq")).exitCode);
      Assert.Equal(0L, Differences("hq"));
    }

    [Fact]
    public void ChainStoreRunIsRefusedBeforeAnyWork()
    {
      var run = Run(Start("ChainStore"));
      Assert.Equal(0, run.exitCode);
      // The expected text stops before the closing quote, so it matches whatever follows the
      // install type in the message.
      Assert.Contains("Not allowed for InstallType 'ChainStore", run.output);
      // No load folder and no status rows show that the run stopped before any work.
      Assert.False(Directory.Exists(loadPath));
      Assert.Equal(0L, Sql("SELECT count(*) FROM store.statuscode"));
    }

    [Fact]
    public void MissingLoadPathEndsTheRun()
    {
      Sql("DELETE FROM store.dw_param WHERE param_name = 'load_path'");
      var run = Run(Start("Store"));
      Assert.NotEqual(0, run.exitCode);
      Assert.Contains("no record found in dw_param for param_name=load_path", run.output);
    }

    [Fact]
    public void FailedExportEndsTheRunBeforeAnyImport()
    {
      // raw_brand was emptied in the constructor, so it now holds exactly the brand rows; an
      // unchanged count afterwards shows that no import ran.
      Sql("INSERT INTO store.raw_brand TABLE store.brand");
      // Renaming the source table away makes its export fail; RunWhile renames it back after the
      // run.
      var run = RunWhile("ALTER TABLE store.allowancebatchdetail RENAME TO allowancebatchdetail_gone",
        "ALTER TABLE store.allowancebatchdetail_gone RENAME TO allowancebatchdetail");
      Assert.NotEqual(0, run.exitCode);
      Assert.Contains("BCP failed", run.output);
      Assert.Equal(3L, Sql("SELECT count(*) FROM store.raw_brand"));
    }

    [Fact]
    public void FailedProcedureEndsTheRunWithoutStatusCode()
    {
      // Emptying department, with a copy kept for the restore, makes the program's procedure fail
      // with the message checked below.
      var run = RunWhile("CREATE TABLE store.department_saved AS TABLE store.department; TRUNCATE store.department",
        "INSERT INTO store.department TABLE store.department_saved; DROP TABLE store.department_saved");
      Assert.NotEqual(0, run.exitCode);
      Assert.Contains("SqlException", run.output);
      Assert.Contains("raw_department is empty", run.output);
      Assert.Equal(0L, Sql("SELECT count(*) FROM store.statuscode"));
    }

    /// <summary>
    /// Empties the status codes and the raw_ and dim_ tables, as stubs/start makes them.
    /// </summary>
    private static void EmptyLoadTables()
    {
      Sql("DELETE FROM store.statuscode");
      // array_agg folds all names into one value, so the scalar helper returns them together as a
      // string array.
      foreach (string table in (string[])Sql("SELECT array_agg(table_name::text) FROM information_schema.tables WHERE table_schema = 'store' AND table_name ~ '^(raw|dim)_'"))
        Sql("TRUNCATE store." + table);
    }

    private Process Start(string storeType)
    {
      // Only the exact text "StoreType": "Store" is replaced; written with other spacing, it would
      // leave the file as it was and the run would keep the stored type.
      File.WriteAllText(settingsPath, settings.Replace("\"StoreType\": \"Store\"", "\"StoreType\": \"" + storeType + "\""));
      // Output is redirected so that Run can read the log, which ConsoleApp writes to the console.
      return Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DwLoad")) { RedirectStandardOutput = true });
    }

    /// <summary>
    /// Runs a Store install while the databases are changed by setUp, then undoes it with restore.
    /// </summary>
    private (int exitCode, string output) RunWhile(string setUp, string restore)
    {
      Sql(setUp);
      try
      {
        return Run(Start("Store"));
      }
      finally
      {
        Sql(restore);
      }
    }

    private static (int exitCode, string output) Run(Process p)
    {
      // Reading to the end before WaitForExit keeps a child that fills the pipe buffer from
      // blocking while the test waits for it.
      string output = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      return (p.ExitCode, output);
    }

    /// <summary>
    /// Counts the rows that differ between each raw_ table and its source in the catalog given.
    /// </summary>
    private static long Differences(string catalog)
    {
      long count = 0;
      // The C# "\\" becomes one backslash, so PostgreSQL sees raw\_% and the underscore matches
      // only itself.
      foreach (string raw in (string[])Sql("SELECT array_agg(table_name::text) FROM information_schema.tables WHERE table_schema = 'store' AND table_name LIKE 'raw\\_%'"))
      {
        // The raw table's columns in its own order, so that the source is selected in the same
        // shape.
        string columns = (string)Sql("SELECT string_agg(column_name, ', ' ORDER BY ordinal_position) FROM information_schema.columns WHERE table_schema = 'store' AND table_name = $1", raw);
        // The source is the raw name without its raw_ prefix in the given catalog, for example
        // raw_brand with catalog hq gives hq.brand, and raw_productpricenormal gives the
        // normal-price rows of productprice.
        string source = catalog + "." + raw.Substring(4).Replace("productpricenormal", "productprice WHERE pricetype = 'N'").Replace("productpricecurrent", "productprice");
        // Counts rows of either side missing from the other; EXCEPT ALL keeps duplicates, so a row
        // loaded twice also counts, and 0 means both sides hold the same rows.
        count += (long)Sql($"SELECT count(*) FROM ((SELECT {columns} FROM {source} EXCEPT ALL TABLE store.{raw}) UNION ALL (TABLE store.{raw} EXCEPT ALL SELECT {columns} FROM {source})) d");
      }
      return count;
    }

    /// <summary>
    /// Each call opens its own connection; the unnamed parameters fill $1, $2 and so on in order,
    /// and the result is the first column of the first row, or null when there is none.
    /// </summary>
    private static object Sql(string sql, params object[] values)
    {
      using NpgsqlConnection cn = new NpgsqlConnection(Db);
      cn.Open();
      using NpgsqlCommand cmd = new NpgsqlCommand(sql, cn);
      foreach (object value in values)
        cmd.Parameters.Add(new NpgsqlParameter { Value = value });
      return cmd.ExecuteScalar();
    }
  }
}
