/*
 * The agent's settings, read from the running exe's appSettings. Init names the program and loads
 * them; Load reads them again after the config file or its appSettings section changed. Paths may
 * be relative: they are taken from the exe's folder.
 */
using System;
using System.Configuration;
using System.IO;

namespace PGS325CL
{
  public class AgentConfig
  {
    public string SimpleLogDir = "", SimpleLog_Prefix = "";
    public int PGS_Port, PGS_LOG_Port, TenetServerPort;
    public string PGS_SVC_PATH = "", PGS_LOG_SVC_PATH = "";
    public string DailyJob_AT = "", TenetServerIP = "";
    public string MapFilePath = "", PosotEndPoint = "", License = "";
    /// <summary>The SQLite database file.</summary>
    public string DBFile = "";
    /// <summary>The display screens, "id=ip:port" each, separated by ';'.</summary>
    public string Screens = "";
    /// <summary>The user that MigrateDB adds while there is none.</summary>
    public string AdminUser = "", AdminPassword = "";
  }

  public static class Config
  {
    public static string name = "";
    public static AgentConfig agentConfig = new AgentConfig();
    public static string exeDirectory => AppDomain.CurrentDomain.BaseDirectory;

    public static void Init(string name)
    {
      Config.name = name;
      Load();
    }

    public static void Load()
    {
      ConfigurationManager.RefreshSection("appSettings");
      var c = new AgentConfig();
      c.SimpleLogDir = PathOf("SimpleLogDir");
      c.SimpleLog_Prefix = Text("SimpleLog_Prefix");
      c.PGS_Port = Number("PGS_Port");
      c.PGS_SVC_PATH = Text("PGS_SVC_PATH");
      c.PGS_LOG_Port = Number("PGS_LOG_Port");
      c.PGS_LOG_SVC_PATH = Text("PGS_LOG_SVC_PATH");
      c.DailyJob_AT = Text("DailyJob_AT");
      c.TenetServerIP = Text("TenetServerIP");
      c.TenetServerPort = Number("TenetServerPort");
      c.MapFilePath = PathOf("MapFilePath");
      c.PosotEndPoint = Text("PosotEndPoint");
      c.License = Text("License");
      c.DBFile = PathOf("DBFile");
      c.Screens = Text("Screens");
      c.AdminUser = Text("AdminUser");
      c.AdminPassword = Text("AdminPassword");
      agentConfig = c;
    }

    static string Text(string key) => ConfigurationManager.AppSettings[key] ?? "";

    static int Number(string key) => int.TryParse(Text(key), out int n) ? n : 0;

    static string PathOf(string key) => Text(key) == "" ? "" : Path.Combine(exeDirectory, Text(key));
  }
}
