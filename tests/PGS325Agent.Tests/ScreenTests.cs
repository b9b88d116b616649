using System.Net;
using System.Net.Sockets;
using Xunit;

[Collection("agent")]
public class ScreenTests
{
  /// <summary>A configured screen coming up then down is pushed as `screens` and listed by the command.</summary>
  [Fact]
  public void ScreenUpAndDownArePushed()
  {
    using (var client = new Client().Login())
    {
      Assert.Contains("\"isOnLine\":false", client.Ask("screens").response);
      var screen = new TcpListener(IPAddress.Parse("127.0.0.3"), 9100);
      screen.Start();
      // Blocks until the agent connects to the configured screen address.
      var link = screen.AcceptTcpClient();
      Assert.NotNull(client.Next(t => t.Contains("{\\\"deviceId\\\":\\\"SCREEN1\\\",\\\"ip\\\":\\\"127.0.0.3\\\",\\\"port\\\":9100,\\\"isOnLine\\\":true}")));
      Assert.Contains("\"isOnLine\":true", client.Ask("screens").response);
      link.Close();
      screen.Stop();
      Assert.NotNull(client.Next(t => t.Contains("\"screens\"") && t.Contains("\\\"port\\\":9100,\\\"isOnLine\\\":false")));
    }
  }
}
