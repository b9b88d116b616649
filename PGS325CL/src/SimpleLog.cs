/*
 * The agent's log: each line carries its time and severity, goes to a file a day in the log folder
 * and, through BROADCAST_LOG, to whoever listens (the live-log websocket).
 */
using System;
using System.IO;

namespace PGS325CL
{
  public static class SimpleLog
  {
    public enum Severity { DBG, INF, WRN, ERR, EXC }

    /// <summary>Raised with each line logged.</summary>
    public static event Action<string>? BROADCAST_LOG;

    static string? logDir;
    static string prefix = "", suffix = "", extension = "log";
    static string dateFormat = "yyyy_MM_dd", timeFormat = "yyyy-MM-dd HH:mm:ss.fff", separator = " | ";
    static bool writeText, writeConsole;
    static readonly object fileLock = new object();
    // A listener that logs while it handles a line would otherwise be called again without end.
    [ThreadStatic] static bool broadcasting;

    /// <summary>
    /// Null arguments keep the defaults; writeText writes the lines to the file, writeConsole echoes
    /// them to the console.
    /// </summary>
    public static void SetLogFile(string? logDir, string? prefix, string? suffix, string? extension,
      string? dateFormat, string? timeFormat, string? separator, bool writeText, bool writeConsole)
    {
      SimpleLog.logDir = logDir;
      SimpleLog.prefix = prefix ?? SimpleLog.prefix;
      SimpleLog.suffix = suffix ?? SimpleLog.suffix;
      SimpleLog.extension = extension ?? SimpleLog.extension;
      SimpleLog.dateFormat = dateFormat ?? SimpleLog.dateFormat;
      SimpleLog.timeFormat = timeFormat ?? SimpleLog.timeFormat;
      SimpleLog.separator = separator ?? SimpleLog.separator;
      SimpleLog.writeText = writeText;
      SimpleLog.writeConsole = writeConsole;
    }

    public static string FileName =>
      Path.Combine(logDir ?? "", $"{prefix}{DateTime.Now.ToString(dateFormat)}{suffix}.{extension}");

    public static void Log(string message, Severity severity = Severity.INF, bool toConsole = false)
    {
      string line = DateTime.Now.ToString(timeFormat) + separator + severity + separator + message;
      if (writeConsole || toConsole)
        Console.WriteLine(line);
      if (writeText && !string.IsNullOrEmpty(logDir))
        lock (fileLock)
        {
          Directory.CreateDirectory(logDir);
          File.AppendAllText(FileName, line + Environment.NewLine);
        }
      if (broadcasting)
        return;
      try
      {
        broadcasting = true;
        BROADCAST_LOG?.Invoke(line);
      }
      finally
      {
        broadcasting = false;
      }
    }

    public static void Log(Exception ex) => Log(ex.ToString(), Severity.EXC);

    public static void Warn(string message, bool toConsole = false) => Log(message, Severity.WRN, toConsole);

    public static void Info(string message, bool toConsole = false) => Log(message, Severity.INF, toConsole);
  }
}
