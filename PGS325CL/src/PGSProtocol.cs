/*
 * A message of the command websocket, as JSON: {"session":..., "command":..., "authtoken":..., "response":...}.
 */
using Newtonsoft.Json;
using System;

namespace PGS325CL
{
  public class PGSProtocol
  {
    /// <summary>The session of the messages that the agent itself pushes to its clients.</summary>
    public const string PERMANENT_SESSION_OF_AGENT = "agent";

    public string session = "", command = "", authtoken = "", response = "";

    public PGSProtocol()
    {
    }

    public PGSProtocol(string session)
    {
      this.session = session;
    }

    /// <summary>Reads a client's message; throws on a text that is not one.</summary>
    public static PGSProtocol Analyze(string text) =>
      JsonConvert.DeserializeObject<PGSProtocol>(text) ?? throw new FormatException("Not a PGS message: " + text);

    [JsonIgnore]
    public string Message => JsonConvert.SerializeObject(this);
  }
}
