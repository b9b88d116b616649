namespace PGS325CL.Provider
{
  /// <summary>A PGS325 controller board, known by its 12-byte id in hex (mac).</summary>
  public class ControllerNode
  {
    public string ip, mac;
    public int device_id;
    /// <summary>1 while the controller's reports may discover new sensors; a newly seen controller scans.</summary>
    public int scan_ultrasonic = 1;

    public ControllerNode(string ip, string mac, short deviceID)
    {
      this.ip = ip;
      this.mac = mac;
      device_id = deviceID;
    }
  }
}
