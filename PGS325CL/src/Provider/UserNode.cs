using System;

namespace PGS325CL.Provider
{
  public class UserNode
  {
    public string UserName { get; set; } = "";
    /// <summary>The login token that SQLiteUserProvider.Login issues.</summary>
    public string Credential { get; set; } = "";
    public string Permissions { get; set; } = "";
    public DateTime Expires { get; set; } = DateTime.MaxValue;
    public bool IsTimedout => DateTime.Now > Expires;
    public bool isActiveClient { get; set; }
    /// <summary>The websocket session of a logged-in client.</summary>
    public object? WSSessionHandler { get; set; }

    /// <summary>A user of the program itself, timing out after timeout milliseconds.</summary>
    public UserNode(string name, string password, long timeout)
    {
      UserName = name;
      Expires = timeout >= (DateTime.MaxValue - DateTime.Now).TotalMilliseconds ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(timeout);
    }

    /// <summary>From what a client sends back: the credential, or the login reply's "authtoken:credential ...".</summary>
    public UserNode(string authtoken)
    {
      const string prefix = "authtoken:";
      var text = authtoken.StartsWith(prefix) ? authtoken.Substring(prefix.Length) : authtoken;
      Credential = text.Split(' ')[0];
    }
  }
}
