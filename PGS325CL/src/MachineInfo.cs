/*
 * This machine's identifiers for the licence request, read through Windows' wmic command.
 */
using System.Diagnostics;
using System.Linq;

namespace PGS325CL
{
  public static class MachineInfo
  {
    public static string GetDriveCVolumeNumber() => Wmic("logicaldisk where \"DeviceID='C:'\" get VolumeSerialNumber");

    public static string GetProcessorID() => Wmic("cpu get ProcessorId");

    public static string GetBiosSerialNumber() => Wmic("bios get SerialNumber");

    /// <summary>wmic prints the property's name, then its value: the value.</summary>
    static string Wmic(string query)
    {
      var info = new ProcessStartInfo("wmic", query) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
      using (var process = Process.Start(info))
      {
        var lines = process.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray();
        process.WaitForExit();
        return lines.Length > 1 ? lines[1] : "";
      }
    }
  }
}
