/*
 * Entry point: sets up the agent configuration and log file, registers a process-wide
 * unhandled-exception handler, and hands the single PGS325Agent instance to ServiceBase.Run, which
 * blocks until the service ends. Agent gives other classes that instance, so it is usable only
 * after Main has filled ServicesToRun. The exception handler logs a category for the exception and
 * then restarts the service.
 */
using PGS325CL;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace PGS325Agent
{
  internal static class Program
  {
    static ServiceBase[]? ServicesToRun;
    /// <summary>
    /// Casts the first and only entry; accessing it before Main assigns ServicesToRun throws.
    /// </summary>
    public static PGS325Agent? Agent => (PGS325Agent)ServicesToRun![0];

    static void Main()
    {
      Console.WriteLine("HI SYMENEX.");

      Config.Init("agent");
      var logDir = Config.agentConfig.SimpleLogDir;

      Console.WriteLine(logDir);
      SimpleLog.SetLogFile(logDir, Config.agentConfig.SimpleLog_Prefix, null, null, null, null, null, true, true);
      SimpleLog.Log("Main start.");
      // Registered before the service is constructed, so exceptions on any thread from then on are
      // logged.
      AppDomain.CurrentDomain.UnhandledException += Agent_UnhandledException;
      ServicesToRun = new ServiceBase[] { new PGS325Agent() };
      ServiceBase.Run(ServicesToRun);
      SimpleLog.Log("Main end.");
    }

    private static void Agent_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      if (e != null && e.ExceptionObject != null)
        SimpleLog.Log((Exception)e.ExceptionObject);
      Exception ex = e?.ExceptionObject as Exception;
      if (ex != null)
      {
        // Check if the exception is caused by system sleep
        if (ex is System.Net.Sockets.SocketException)
        {
          SimpleLog.Log("System.Net.Sockets.SocketException.");
        }
        else if (ex is System.Threading.ThreadAbortException)
        {
          SimpleLog.Log("System is shutting down or entering sleep mode. Thread aborted.");
        }
        else if (ex is COMException && ((COMException)ex).ErrorCode == unchecked((int)0x80070079))
        {
          SimpleLog.Log("System sleep detected - COM failure.");
        }
        else
        {
          SimpleLog.Log($"Unhandled exception: {ex.GetType().Name} - {ex.Message}");
        }

        // Environment.TickCount counts milliseconds since system start, so a value under 60000
        // means the machine started less than a minute ago; this only changes the log message.
        if (IsSystemResuming())
        {
          SimpleLog.Log("System waking up, restarting Agent...");
        }

        // Every unhandled exception ends in a service restart, whatever its type.
        Agent!.Restart();
      }
    }

    private static bool IsSystemResuming()
    {
      return (uint)Environment.TickCount < 60000;
    }

    /// <summary>
    /// Both helpers read attributes of the assembly that contains PGSLicense; a missing attribute
    /// throws because of the null-forgiving access.
    /// </summary>
    public static string GetAssemblyGuid()
    {
      Type type = typeof(PGSLicense);
      return type.Assembly.GetCustomAttribute<GuidAttribute>()!.Value;
    }

    public static string GetAssemblyName()
    {
      Type type = typeof(PGSLicense);
      return type.Assembly.GetCustomAttribute<AssemblyProductAttribute>()!.Product;
    }
  }
}
