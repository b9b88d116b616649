/*
 * Runs queued actions one at a time, in the order added, on a single thread created by Start.
 * Items added before Start wait in the BlockingCollection. An action that throws is logged and the
 * next one runs; Stop cancels the wait and ends the thread, leaving items still queued unrun.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace PGS325CL
{
  /// <summary>A piece of work handed to a ProcessQueu.</summary>
  public class QData
  {
    public Action work;

    public QData(Action work)
    {
      this.work = work;
    }
  }

  /// <summary>Does what is handed in, in order, on a thread of its own.</summary>
  public class ProcessQueu<T> where T : QData
  {
    readonly BlockingCollection<T> items = new BlockingCollection<T>();
    CancellationTokenSource? stop;

    public void Start(bool background)
    {
      stop = new CancellationTokenSource();
      var token = stop.Token;
      new Thread(() => Run(token)) { IsBackground = background, Name = "ProcessQueu" }.Start();
    }

    public void Add(T item) => items.Add(item);

    public void Stop() => stop?.Cancel();

    void Run(CancellationToken token)
    {
      try
      {
        foreach (var item in items.GetConsumingEnumerable(token))
          try
          {
            item.work();
          }
          catch (Exception ex)
          {
            SimpleLog.Log(ex);
          }
      }
      catch (OperationCanceledException)
      {
      }
    }
  }
}
