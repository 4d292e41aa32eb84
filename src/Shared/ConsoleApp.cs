using Serilog;
using Serilog.Events;
using System;
using System.Diagnostics;
using System.Threading;

namespace CydeRex.Shared.Biz
{
  /// <summary>
  /// Frame of a console job: console logging, the single-instance mutex, step timing and the
  /// fatal exit.
  /// </summary>
  public class ConsoleApp : IDisposable
  {
    private readonly string name = AppDomain.CurrentDomain.FriendlyName;
    private readonly Stopwatch sw = Stopwatch.StartNew();
    private Mutex mutex;

    public ConsoleApp(string[] args, bool debug)
    {
      Log.Logger = new LoggerConfiguration()
        .MinimumLevel.Is(debug ? LogEventLevel.Debug : LogEventLevel.Information)
        .WriteTo.Console()
        .CreateLogger();
      Log.Information("{0} started", name);
    }

    /// <summary>
    /// Takes the system-wide mutex of this program. The Global\ prefix keeps out a run started in
    /// another login session too, such as a scheduled one. False when another instance holds it.
    /// </summary>
    public bool AcquireMutex()
    {
      Mutex m = new Mutex(false, @"Global\" + name);
      try
      {
        if (!m.WaitOne(0))
        {
          Log.Warning("another instance of {0} is running", name);
          m.Dispose();
          return false;
        }
      }
      catch (AbandonedMutexException)
      {
        // The previous holder ended without releasing it, and this instance holds it now.
      }
      mutex = m;
      return true;
    }

    /// <summary>
    /// Logs the time since the previous call, the first time since the start.
    /// </summary>
    public void LogElapsedTime()
    {
      Log.Information("     > elapsed {0:g}", sw.Elapsed);
      sw.Restart();
    }

    /// <summary>
    /// Logs the exception as fatal. The process then ends with exit code 1.
    /// </summary>
    public void ExitFatal(Exception e)
    {
      Log.Fatal(e, "{0} failed", name);
      Environment.ExitCode = 1;
    }

    public void Dispose()
    {
      if (mutex != null)
      {
        mutex.ReleaseMutex();
        mutex.Dispose();
      }
      Log.CloseAndFlush();
    }
  }
}
