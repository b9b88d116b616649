using System;
using System.Threading.Tasks;

namespace PGS325CL
{
  public static class Timeout
  {
    /// <summary>Runs fn(param) once, ms milliseconds from now, on a pool thread.</summary>
    public static void Set(int ms, Func<object?, int> fn, object? param = null)
    {
      Task.Delay(ms).ContinueWith(_ =>
      {
        try
        {
          fn(param);
        }
        catch (Exception ex)
        {
          SimpleLog.Log(ex);
        }
      });
    }
  }
}
