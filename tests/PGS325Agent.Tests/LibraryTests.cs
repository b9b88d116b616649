/*
 * Checks PGS325CL helpers that need no running agent. The helpers covered are the bit order shared
 * by reports and reserved lots, the Throttling burst coalescing, the one-shot Timeout and the
 * ordered ProcessQueu.
 */
using PGS325CL;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

public class LibraryTests
{
  /// <summary>Bit `code` of a line's int is sensor `code`, as reports are read and reserved lots written.</summary>
  [Fact]
  public void BitOrderOfReportsAndReservedLotsAgree()
  {
    // Bit 31, the sign bit, must come out as well as bits 0 and 9.
    var bits = Utils.getValueByBit(Utils.int2ByteArray((1 << 0) | (1 << 9) | (1 << 31)));
    Assert.Equal(new[] { 0, 9, 31 }, Enumerable.Range(0, 32).Where(i => bits[i] == 1));
  }

  [Fact]
  public void ThrottledBurstEndsInOneCall()
  {
    var calls = new List<List<object>>();
    System.Action<string, List<object>> handler = (name, data) => { if (name == "burst") lock (calls) calls.Add(data); };
    Throttling.Fired += handler;
    try
    {
      // Each Fire comes QuietMs/5 after the one before, so it lands before the quiet time runs
      // out. After 3 × QuietMs of quiet, one call must carry all five data in order.
      for (int i = 0; i < 5; i++)
      {
        Throttling.Fire("burst", i);
        Thread.Sleep(Throttling.QuietMs / 5);
      }
      Thread.Sleep(Throttling.QuietMs * 3);
      Assert.Equal(new object[] { 0, 1, 2, 3, 4 }, Assert.Single(calls));
    }
    finally
    {
      Throttling.Fired -= handler;
    }
  }

  [Fact]
  public void TimeoutRunsOnceAfterItsTime()
  {
    int runs = 0;
    // The callback adds its argument, 1, to runs. At 100 ms runs must still be 0, and at 600 ms it
    // must be exactly 1, so the callback ran once.
    PGS325CL.Timeout.Set(200, p => Interlocked.Add(ref runs, (int)p!), 1);
    Thread.Sleep(100);
    Assert.Equal(0, runs);
    Thread.Sleep(500);
    Assert.Equal(1, runs);
  }

  [Fact]
  public void QueueDoesItemsInOrderOnItsThread()
  {
    var queue = new ProcessQueu<QData>();
    queue.Start(true);
    var done = new List<int>();
    foreach (var i in Enumerable.Range(0, 20))
      queue.Add(new QData(() => { Thread.Sleep(i % 3); lock (done) done.Add(i); }));
    Helpers.WaitFor(() => { lock (done) return done.Count == 20; });
    queue.Stop();
    Assert.Equal(Enumerable.Range(0, 20), done);
  }
}
