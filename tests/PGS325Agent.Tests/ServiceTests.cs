/*
 * Runs the built agent under mono-service --no-daemon in a temporary folder. It waits for its
 * startup log lines, checks that its websocket answers a login, then sends SIGTERM and checks that
 * it logs its stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class ServiceTests
{
  /// <summary>The service started the README's way, used, then stopped with SIGTERM.</summary>
  [Fact]
  public void StartsAsAServiceAndStopsOnSigterm()
  {
    var top = AppDomain.CurrentDomain.BaseDirectory;
    // Walks up from the output folder to the one holding PGS325Agent.slnx, where the stubs folder
    // lives.
    while (!File.Exists(Path.Combine(top, "PGS325Agent.slnx")))
      top = Path.GetDirectoryName(top.TrimEnd('/'))!;
    var dir = Path.Combine(Path.GetTempPath(), "pgs325-service-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(dir);
    // Copies every file in the output folder except test assemblies.
    foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => !Path.GetFileName(f).Contains("Tests")))
      File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
    var config = Path.Combine(dir, "PGS325Agent.exe.config");
    // Ports 8624 and 8625 become 18624 and 18625 so they do not clash with the in-process agent's
    // ports. The screen entry is removed.
    File.WriteAllText(config, File.ReadAllText(config).Replace("\"8624\"", "\"18624\"").Replace("\"8625\"", "\"18625\"").Replace("SCREEN1=127.0.0.3:9100", ""));
    var start = new ProcessStartInfo("mono-service", $"--no-daemon -l:{dir}/lock -d:{dir} PGS325Agent.exe") { UseShellExecute = false, RedirectStandardOutput = true };
    // Commands in the stubs folder come first on PATH for the service process.
    start.EnvironmentVariables["PATH"] = Path.Combine(top, "stubs") + ":" + start.EnvironmentVariables["PATH"];
    using (var service = Process.Start(start))
    {
      string log = "";
      Func<string> read = () => log = string.Join("", Directory.GetFiles(Path.Combine(dir, "logs")).Select(File.ReadAllText));
      // The schedule line is taken as a sign that startup has finished; it may take up to 30 s to
      // appear.
      Helpers.WaitFor(() => Directory.Exists(Path.Combine(dir, "logs")) && read().Contains("SCHEDULE: [DailyJob_AT>5:30]"), 30000);
      Assert.Contains("PGS325Server.MigrateDB.", log);
      Assert.Contains("License is not active. Request Statment: {", log);
      Assert.Contains("PGS WS handler started on (18624).", log);
      Assert.Contains("License is not active, will verify again after a minute.", log);
      using (var client = new Client("/pgs", 18624))
        Assert.Equal("Who?!", client.Ask("login admin wrong").authtoken);
      Process.Start("kill", "-TERM " + service.Id).WaitForExit();
      // The service must exit within 15 s of the SIGTERM.
      Assert.True(service.WaitForExit(15000));
      Assert.Contains("PGS325Agent OnStop.", read());
      Assert.Contains("PGS Web-socket stopped at port(18624).", log);
    }
  }
}
