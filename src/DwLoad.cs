/*
 * Copies a fixed list of source tables into raw_ staging tables with bcp.exe, then runs a chain of
 * stored procedures over them. DoWork runs the steps in order: it resolves the data directory from
 * dw_param, exports each source query to a delimited .dat file, truncates and bulk-imports each
 * file, zips the files into an archive subfolder, and calls the procedures. Each step returns
 * bool, and DoWork stops at the first false. A failing bcp run or query throws instead, and Main
 * passes the exception to ExitFatal. All three file steps walk the same list in the same order and
 * share the DestTable.dat file names.
 */
using CTS.Data;
using Dapper;
using Ionic.Zip;
using Serilog;
using CydeRex.Biz.Dw.Poco;
using CydeRex.Shared.Biz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace CydeRex
{
  /// <summary>
  /// Pairs a raw_ destination table with the query that fills it. The query holds a %db%
  /// placeholder that ExportRawData swaps for the source catalog name.
  /// </summary>
  public class LoadDataSource
  {
    public string DestTable { get; set; }
    public string Sql { get; set; }
    public LoadDataSource(string destTable, string sql)
    {
      Sql = sql;
      DestTable = destTable;
    }
  }
  class DwLoad
  {
    private const string BCP_PROGRAM = "bcp.exe";

    /// <summary>
    /// Main returns without doing any work if the mutex can't be acquired or the licensed store
    /// type is ChainStore. Every other path runs DoWork inside the ConsoleApp scope, so ca is
    /// disposed even after ExitFatal.
    /// </summary>
    static void Main(string[] args)
    {
      using (var ca = new ConsoleApp(args, false))
      {
        try
        {
          if (!ca.AcquireMutex())
            return;

          if (Settings.Licensing.StoreType == StoreType.ChainStore)
          {
            Log.Information("Not allowed for InstallType 'ChainStore");
            return;
          }

          DoWork(ca);
        }
        catch (Exception e)
        {
          ca.ExitFatal(e);
        }
      }
    }

    /// <summary>
    /// The store connection supplies the load path. Both connections stay open until every step has
    /// finished.
    /// </summary>
    static void DoWork(ConsoleApp ca)
    {
      // set up datasources to export
      List<LoadDataSource> sources = GetDataSources();

      using (SqlConnection mainCn = Utils.NewConnection(ConnectionType.Main))
      using (SqlConnection storeCn = Utils.NewConnection(ConnectionType.Store))
      {
        string dwPath = GetDwPath(storeCn);
        if (!Directory.Exists(dwPath))
        {
          Log.Information("creating {0}", dwPath);
          Directory.CreateDirectory(dwPath);
        }

        // The archive subfolder has to exist before ZipRawData writes its zip there.
        string archivePath = Path.Combine(dwPath, "archive");
        if (!Directory.Exists(archivePath))
        {
          Log.Information("creating {0}", archivePath);
          Directory.CreateDirectory(archivePath);
        }

        if (!VerifyStoreCounts(mainCn, storeCn))
          return;

        if (!ExportRawData(dwPath, sources))
          return;

        //report how long the export step took
        ca.LogElapsedTime();

        if (!ImportRawData(dwPath, sources))
          return;

        ca.LogElapsedTime();

        if (!ZipRawData(dwPath, sources))
          return;

        //report how long zipping the raw data files step took
        ca.LogElapsedTime();

        if (!ProcessLoadData())
          return;
      }
    }

    /// <summary>
    /// An Hq install exports from the "Hq" connection profile and any other install exports from
    /// "Store". The builder splits that profile's connect string into the server, catalog and login
    /// that bcp takes as separate switches.
    /// </summary>
    static bool ExportRawData(string dwPath, List<LoadDataSource> sources)
    {
      string connName = null;
      if (Settings.Licensing.StoreType == StoreType.Hq)
        connName = "Hq";
      else
        connName = "Store";

      var connectString = DataController.ConnectionProfile.Connections[connName].ConnectString;
      SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder()
      {
        PersistSecurityInfo = true,
        ConnectionString = connectString
      };

      Stopwatch sw = new Stopwatch();
      // Both the export and the import use this same character as the field terminator, so the
      // files written here parse back the same way.
      char delimiter = (char)172;

      foreach (var datasource in sources)
      {
        Log.Information(string.Format("exporting '{0}'",datasource.DestTable));
        // Fully qualifies the query, so "SELECT * FROM %db%..Brand" becomes "SELECT * FROM
        // X..Brand" when the profile's catalog is X.
        string query = datasource.Sql.Replace("%db%",csb.InitialCatalog);
        using Process p = new Process();
        // The query is wrapped in double quotes so bcp reads it as one argument. -c writes
        // character data, and the output lands at dwPath\DestTable.dat, overwriting the previous
        // run's file.
        string cmdLine = string.Format("\"{0}\" QUERYOUT {1}.dat -t {2} -c -S {3} -U {4} -P {5} "
          , query, 
          Path.Combine(dwPath, datasource.DestTable),
          delimiter, 
          csb.DataSource, csb.UserID, csb.Password);

        sw.Reset();
        sw.Start();

        p.StartInfo = new ProcessStartInfo()
        {
          FileName = BCP_PROGRAM,
          Arguments = cmdLine,
          RedirectStandardError = false,
          RedirectStandardOutput = true, //otherwise we can't wait for it to exit
          UseShellExecute = false,
          WindowStyle = ProcessWindowStyle.Hidden,
          CreateNoWindow = false
        };

        p.Start();

        // Read stdout. This has to happen before WaitForExit() in case the buffer fills up.
        string stdout = p.StandardOutput.ReadToEnd();
        p.StandardOutput.Dispose();

        p.WaitForExit();

        sw.Stop();

        Log.Information(string.Format("     > finished in {0:g}", sw.Elapsed));

        Int32 exitCode = p.ExitCode;
        // A non-zero exit aborts the whole run with bcp's output in the message, so no later
        // source is exported.
        if (exitCode != 0)
        {
          Log.Warning(string.Format("ExitCode:{0}", exitCode));
          Log.Warning(string.Format("StdOut: {0}", stdout));
          throw new Exception(string.Format("BCP failed: {0}", stdout));
        }

        // Pauses one second after each export before starting the next source.
        Thread.Sleep(1000);
      }

      return true;
    }

    /// <summary>
    /// Utility function to get the data directory as defined in dw_param.
    /// </summary>
    static string GetDwPath(SqlConnection dwCn)
    {
      // SingleOrDefault yields null when there is no row, which is reported as a DataException. It
      // throws when more than one row has this name, so exactly one load_path row must exist.
      string pn = "load_path";
      DwParam p = dwCn.Query<DwParam>("SELECT * FROM dw_param WHERE param_name=@p1"
        , new { p1 = pn }).SingleOrDefault();

      if (p == null)
        throw new DataException(string.Format("no record found in dw_param for param_name={0}", pn));

      return p.param_value.Trim();
    }

    /// <summary>
    /// bcp loads into the catalog named by the "Dw" profile, while the truncation goes through a
    /// ConnectionType.Store connection. Tables are loaded one by one in list order.
    /// </summary>
    static bool ImportRawData(string dwPath, List<LoadDataSource> sources)
    {
      var connectString = DataController.ConnectionProfile.Connections["Dw"].ConnectString;
      SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder()
      {
        PersistSecurityInfo = true,
        ConnectionString = connectString
      };

      Stopwatch sw = new Stopwatch();
      char delimiter = (char)172;

      using (SqlConnection dwCn = Utils.NewConnection(ConnectionType.Store))
      {
        foreach (var datasource in sources)
        {
          Log.Information(string.Format("import '{0}'.dat", datasource.DestTable));
          // Emptying the table first leaves it holding only this run's file, so re-running the job
          // doesn't duplicate rows.
          dwCn.Execute(string.Format("TRUNCATE TABLE {0}", datasource.DestTable));

          using Process p = new Process();
          // The target is written as catalog..table and IN reads the .dat file ExportRawData wrote
          // for the same DestTable.
          string cmdLine = string.Format("{0}..{1} IN {2}.dat -t {3} -c -S {4} -U {5} -P {6} "
            , csb.InitialCatalog
            , datasource.DestTable
            , Path.Combine(dwPath, datasource.DestTable)
            , delimiter
            , csb.DataSource, csb.UserID, csb.Password);

          sw.Reset();
          sw.Start();
          // The password is masked only when it is non-empty, because String.Replace throws on an
          // empty search string.
          Log.Debug("{0} {1}", BCP_PROGRAM
            , string.IsNullOrEmpty(csb.Password) ? cmdLine : cmdLine.Replace(csb.Password, "*****"));
          p.StartInfo = new ProcessStartInfo()
          {
            FileName = BCP_PROGRAM,
            Arguments = cmdLine,
            RedirectStandardError = false,
            RedirectStandardOutput = true, //otherwise we can't wait for it to exit
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = false
          };

          p.Start();

          // Read stdout. This has to happen before WaitForExit() in case the buffer fills up.
          string stdout = p.StandardOutput.ReadToEnd();
          p.StandardOutput.Dispose();

          p.WaitForExit();

          sw.Stop();

          Log.Information(string.Format("     > finished in {0:g}", sw.Elapsed));

          Int32 exitCode = p.ExitCode;
          if (exitCode != 0)
          {
            Log.Warning(string.Format("ExitCode:{0}", exitCode));
            Log.Warning(string.Format("StdOut: {0}", stdout));
            throw new Exception(string.Format("BCP failed: {0}", stdout));
          }
        } // foreach
      } // using
      return true;
    }

    /// <summary>
    /// The list order sets the order of export, import and zip entries. DestTable must be unique,
    /// since it names the .dat file and a repeat would reuse the same file. ProductPrice feeds two
    /// tables: raw_ProductPriceNormal keeps only PriceType 'N' rows, and raw_ProductPriceCurrent
    /// takes every row. ProductBatchHeader and Supplier list their columns explicitly, so each
    /// staging table must match exactly that column order.
    /// </summary>
    static List<LoadDataSource> GetDataSources()
    {
      List<LoadDataSource> sources = new List<LoadDataSource>();
      sources.Add(new LoadDataSource("raw_AllowanceBatchDetail", "SELECT * FROM %db%..AllowanceBatchDetail"));
      sources.Add(new LoadDataSource("raw_AllowanceBatchHeader", "SELECT * FROM %db%..AllowanceBatchHeader"));
      sources.Add(new LoadDataSource("raw_BatchDescriptionMaster", "SELECT * FROM %db%..BatchDescriptionMaster"));
      sources.Add(new LoadDataSource("raw_Brand", "SELECT * FROM %db%..Brand"));
      sources.Add(new LoadDataSource("raw_CategoryClass", "SELECT * FROM %db%..CategoryClass"));
      sources.Add(new LoadDataSource("raw_CostAdjustmentTypeMaster", "SELECT * FROM %db%..CostAdjustmentTypeMaster"));
      sources.Add(new LoadDataSource("raw_DefaultMarkup", "SELECT * FROM %db%..DefaultMarkup"));
      sources.Add(new LoadDataSource("raw_Department", "SELECT * FROM %db%..Department"));
      sources.Add(new LoadDataSource("raw_MultistoreSupplier", "SELECT * FROM %db%..MultistoreSupplier"));
      sources.Add(new LoadDataSource("raw_Product", "SELECT * FROM %db%..Product"));
      sources.Add(new LoadDataSource("raw_ProductBatchDetail", "SELECT * FROM %db%..ProductBatchDetail"));
      sources.Add(new LoadDataSource("raw_ProductBatchHeader", "SELECT BatchId, StoreId, ProductBatchTypeId, StartDate, EndDate, Description, Sent, DateSent, ShowInProcessItemUpdates, IsReadOnly, DateSentToRCP, ReleasedTime, CreateTime, LastChangeTime, AutoApplyOnTime, AutoApplyOnSentTime, AutoApplyOffTime, AutoApplyOffSentTime FROM %db%..ProductBatchHeader"));
      sources.Add(new LoadDataSource("raw_ProductBatchStore", "SELECT * FROM %db%..ProductBatchStore"));
      sources.Add(new LoadDataSource("raw_ProductBatchType", "SELECT * FROM %db%..ProductBatchType"));
      sources.Add(new LoadDataSource("raw_ProductCostAdjustment", "SELECT * FROM %db%..ProductCostAdjustment"));
      sources.Add(new LoadDataSource("raw_ProductMarkup", "SELECT * FROM %db%..ProductMarkup"));
      sources.Add(new LoadDataSource("raw_ProductPriceNormal", "SELECT * FROM %db%..ProductPrice WHERE PriceType='N'"));
      sources.Add(new LoadDataSource("raw_ProductSign", "SELECT * FROM %db%..ProductSign"));
      sources.Add(new LoadDataSource("raw_ProductStatus", "SELECT * FROM %db%..ProductStatus"));
      sources.Add(new LoadDataSource("raw_ProductXref", "SELECT * FROM %db%..ProductXref"));
      sources.Add(new LoadDataSource("raw_Supplier", @"SELECT SupplierId,SupplierName,SupplierAddress1,SupplierAddress2,SupplierCity,SupplierState,SupplierZip,SupplierPhone,SupplierFax,SupplierModem,SupplierContact,OrderSendProgram,SupplierPhone2,SupplierPhone3,IsActive,IsHighRisk,IsTotalsOnly,IsAutoReconcile,IsApExport,IsDsd,Notes,TotalsOnlyMarkupAmount,IsAuthorizedForReceiving,IsAuthorizedForOrdering,InvoiceToleranceValue,InvoiceTolerancePercent,InvoiceToleranceType,DunsId,SupplierShortName,AllowAdjustCostDuringReceiving,AllowAdjustCostDuringReconciliation FROM %db%..Supplier"));
      sources.Add(new LoadDataSource("raw_SupplierProduct", "SELECT * FROM %db%..SupplierProduct"));
      sources.Add(new LoadDataSource("raw_ProductPriceCurrent", "SELECT * FROM %db%..ProductPrice"));
      sources.Add(new LoadDataSource("raw_ProductStore", "SELECT * FROM %db%..ProductStore"));
      sources.Add(new LoadDataSource("raw_Register4680", "SELECT * FROM %db%..Register4680"));
      sources.Add(new LoadDataSource("raw_MajorDepartment", "SELECT * FROM %db%..MajorDepartment"));
      sources.Add(new LoadDataSource("raw_ProductType", "SELECT * FROM %db%..ProductType"));
      

      return sources;
    }

    /// <summary>
    /// The procedures run in their numbered order on one connection. They start with validation of
    /// the raw tables, followed by the dimension steps. The status row is written only after all
    /// seven succeed, because any failure throws out of this method first.
    /// </summary>
    static bool ProcessLoadData()
    {
      int voucherDate = int.Parse(string.Format("{0:yyyyMMdd}",DateTime.Today));
      using (var cn = Utils.NewConnection(ConnectionType.Store))
      {
        RunProc("DwLoad_Product_004_ValidateRawTables", cn);
        RunProc("DwLoad_Product_005_HandleDepartmentDimensions", cn);
        RunProc("DwLoad_Product_006_HandlePricingBucketDimension", cn);
        RunProc("DwLoad_Product_007_HandleSupplierDimension", cn);
        RunProc("DwLoad_Product_008_HandleProductDimension", cn);
        RunProc("DwLoad_Product_009_HandleSupplierProductDimension", cn);
        RunProc("DwLoad_Product_010_HandleProductStoreDimension", cn);
 

        // Records "dwload.product" with the current time through StatusCode_InsertUpdate.
        cn.Execute("EXEC StatusCode_InsertUpdate @p1, @p2"
          , new { p1 = "dwload.product", p2 = System.DateTime.Now });
      }

      return true;
    }


    static bool VerifyStoreCounts(SqlConnection mainCn, SqlConnection dwCn)
    {
      return true;
    }

    /// <summary>
    /// The call runs as a stored procedure with no parameters and a 3600-second command timeout,
    /// and its elapsed time is logged.
    /// </summary>
    static void RunProc(string proc, SqlConnection cn)
    {
      Stopwatch sw = new Stopwatch();
      sw.Start();

      Log.Information(proc);
      cn.Execute(proc, null, null, 3600, System.Data.CommandType.StoredProcedure);

      sw.Stop();
      Log.Information(string.Format("\t> finished in {0:g}", sw.Elapsed));
    }

    /// <summary>
    /// create a zipfile in the dataload directory
    /// </summary>
    static bool ZipRawData(string dwPath, List<LoadDataSource> sources)
    {
      string archivePath = Path.Combine(dwPath, "archive");
      string zipPath = Path.Combine(archivePath
        , string.Format("dwload-{0:yyyy-MM-dd_HHmmss}.zip", DateTime.Now)
        );


      Log.Information("writing {0}", zipPath);
      // The file name carries the current time to the second, so each run adds a new archive.
      // Files from runs in the same second would share one name.
      using (ZipFile zip = new ZipFile(zipPath))
      {
        zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;
        // A threshold of -1 turns off DotNetZip's parallel deflate, so each entry is compressed on
        // a single thread.
        zip.ParallelDeflateThreshold = -1;
        foreach (var datasource in sources)
        {
          string filePath = Path.Combine(dwPath, string.Format("{0}.dat", datasource.DestTable));
          Log.Debug("adding {0}", filePath);
          // An empty directory name places each .dat file at the root of the archive. A missing
          // file stops the run with an exception.
          zip.AddFile(filePath, "");
        }

        zip.Save();
      }

      return true;
    }
  }
}
