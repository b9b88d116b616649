/*
 * Maps a sensor to its parking space through the map file, lines of "controller mac,line,code,space"
 * ('#' starts a comment), and posts that space's state to the endpoint as JSON.
 */
using Newtonsoft.Json;
using PGS325CL.Provider;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace PGS325CL
{
  public class PostoMotor
  {
    /// <summary>The queue that the posts are done on.</summary>
    public static ProcessQueu<QData>? Queue;
    readonly Dictionary<string, string> spaces = new Dictionary<string, string>();
    string endpoint = "";

    public static void UseQueue(ProcessQueu<QData> queue) => Queue = queue;

    internal static string Key(SensorNode s) => $"{s.node_mac},{s.line_no},{s.code}";

    public void Init(string mapFilePath, string endpoint)
    {
      this.endpoint = endpoint;
      spaces.Clear();
      if (!File.Exists(mapFilePath))
      {
        SimpleLog.Warn($"PostoMotor: no map file ({mapFilePath}).");
        return;
      }
      foreach (var line in File.ReadAllLines(mapFilePath))
      {
        var f = line.Split('#')[0].Split(',');
        if (f.Length == 4)
          spaces[$"{f[0].Trim()},{f[1].Trim()},{f[2].Trim()}"] = f[3].Trim();
      }
    }

    /// <summary>Posts the state of the sensor's space; a sensor without a space is logged and left.</summary>
    public void Send(SensorNode sensor)
    {
      if (!spaces.TryGetValue(Key(sensor), out var space))
      {
        SimpleLog.Log($"PostoMotor: no space for sensor {Key(sensor)}.");
        return;
      }
      var body = JsonConvert.SerializeObject(new { space, online = sensor.online, state = sensor.state });
      try
      {
        using (var client = new WebClient())
        {
          client.Headers[HttpRequestHeader.ContentType] = "application/json";
          client.UploadString(endpoint, "POST", body);
        }
        SimpleLog.Log($"PostoMotor: {body} sent.");
      }
      catch (WebException ex)
      {
        SimpleLog.Log($"PostoMotor: {body} not sent: {ex.Message}", SimpleLog.Severity.ERR);
      }
    }
  }
}
