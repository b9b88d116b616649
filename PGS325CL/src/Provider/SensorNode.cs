namespace PGS325CL.Provider
{
  /// <summary>An ultrasonic bay sensor: line 1 to 5 of its controller, code 0 to 31 on the line.</summary>
  public class SensorNode
  {
    public string node_mac;
    public int line_no, code, online, state;
    /// <summary>1 for a reserved bay.</summary>
    public int is_private;

    public SensorNode(string mac, int line, int code, int online, int state)
    {
      node_mac = mac;
      line_no = line;
      this.code = code;
      this.online = online;
      this.state = state;
    }
  }
}
