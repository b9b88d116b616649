/*
 * Keeps a TCP connection to each display screen that the config lists ("id=ip:port", separated by
 * ';'), trying again every RetryMs. It reports a screen online with its address when it connects,
 * and offline with port 0 (the address unchanged) when it can't or the connection drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PGS325CL.Screen
{
  public class ScreenCommunicator
  {
    public const int RetryMs = 2000;
    /// <summary>(deviceId, ip, port, isOnLine)</summary>
    public event Action<string, string, int, bool>? OnReported;
    CancellationTokenSource? stop;

    public void Start()
    {
      stop = new CancellationTokenSource();
      var token = stop.Token;
      var screens = Config.agentConfig.Screens.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(s => s.Split('=', ':')).Select(f => (id: f[0].Trim(), ip: f[1].Trim(), port: int.Parse(f[2]))).ToList();
      Task.Run(() => Watch(screens, token));
    }

    public void Stop() => stop?.Cancel();

    void Watch(List<(string id, string ip, int port)> screens, CancellationToken token)
    {
      var links = new Dictionary<string, TcpClient?>();
      while (!token.IsCancellationRequested)
      {
        foreach (var (id, ip, port) in screens)
        {
          links.TryGetValue(id, out var link);
          bool known = links.ContainsKey(id), wasOnLine = link != null;
          if (link != null && link.Client.Poll(0, SelectMode.SelectRead) && link.Client.Available == 0)
          {
            link.Close();
            link = null;
          }
          if (link == null)
            link = Connect(ip, port);
          links[id] = link;
          if (!known || wasOnLine != (link != null))
            OnReported?.Invoke(id, ip, link != null ? port : 0, link != null);
        }
        token.WaitHandle.WaitOne(RetryMs);
      }
      foreach (var link in links.Values)
        link?.Close();
    }

    static TcpClient? Connect(string ip, int port)
    {
      var client = new TcpClient();
      try
      {
        if (client.ConnectAsync(ip, port).Wait(RetryMs))
          return client;
      }
      catch (AggregateException)
      {
      }
      client.Close();
      return null;
    }
  }
}
