/*
 * Parses configured times of day into hour and minute pairs that Job_Schedule uses to set daily
 * run times.
 */
using PGS325CL;
using System;
using System.Collections.Generic;

namespace PGS325Agent.SVC_CODE
{
  public class AtTime
  {
    public int h, m;
    public string Text { get => h.ToString() + ":" + m.ToString(); }
    public AtTime(string at)
    {
      // These defaults stay when parsing fails; "7" sets h to 7 and then throws on the missing
      // minute, giving 7:30. Ranges are not checked.
      h = 5; m = 30;
      try
      {
        string[] parts = at.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
        h = int.Parse(parts[0]);
        m = int.Parse(parts[1]);
      }
      catch (Exception ex)
      {
        SimpleLog.Log(ex);
      }
    }
    public static List<AtTime> Factory(string atArr)
    {
      var @out = new List<AtTime>();
      // Times may be separated by commas, semicolons, spaces, bars or tabs, so "6:00, 18:30" gives
      // two entries.
      string[] times = atArr.Split(new[] { ',', ';', ' ', '|', '\t' }, StringSplitOptions.RemoveEmptyEntries);
      foreach (var at in times)
      {
        var a = new AtTime(at);
        @out.Add(a);
      }
      return @out;
    }
  }
}
