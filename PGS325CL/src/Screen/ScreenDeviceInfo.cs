/*
 * A screen's address and online state, serialised to JSON as its four public fields.
 */
using Newtonsoft.Json;

namespace PGS325CL.Screen
{
  public class ScreenDeviceInfo
  {
    public string deviceId = "", ip = "";
    public int port;
    public bool isOnLine;

    [JsonIgnore]
    public string ToJson => JsonConvert.SerializeObject(this);
  }
}
