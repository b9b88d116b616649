using System.Linq;
using System.Net.NetworkInformation;

namespace PGS325CL.IpHlpApiDotnet
{
  public class IPHelper
  {
    /// <summary>True when nothing on this machine listens on that TCP port.</summary>
    public bool IsTcpPortAvailable(int port) =>
      !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);
  }
}
