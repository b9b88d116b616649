using System;
using System.Collections.Generic;
using System.Threading;

namespace PGS325CL
{
  /// <summary>
  /// Gathers what is fired under one name; once nothing more has come for QuietMs, the handlers get
  /// the name and all its data in one call, so a burst ends in one call.
  /// </summary>
  public static class Throttling
  {
    public const int QuietMs = 300;
    public static event Action<string, List<object>>? Fired;

    class Burst
    {
      public List<object> data = new List<object>();
      public Timer? timer;
    }
    static readonly Dictionary<string, Burst> bursts = new Dictionary<string, Burst>();

    public static void Fire(string name, object data)
    {
      lock (bursts)
      {
        if (!bursts.TryGetValue(name, out var burst))
        {
          bursts[name] = burst = new Burst();
          burst.timer = new Timer(_ => Flush(name));
        }
        burst.data.Add(data);
        burst.timer!.Change(QuietMs, System.Threading.Timeout.Infinite);
      }
    }

    static void Flush(string name)
    {
      Burst burst;
      lock (bursts)
      {
        burst = bursts[name];
        bursts.Remove(name);
        burst.timer!.Dispose();
      }
      try
      {
        Fired?.Invoke(name, burst.data);
      }
      catch (Exception ex)
      {
        SimpleLog.Log(ex);
      }
    }
  }
}
