/*
 * Interprets text commands arriving on the command websocket and pushes agent events back to
 * clients. Process parses each message with PGSProtocol and answers login without a token. For any
 * other command it validates the token, records the session in verifiedClientsDic, and passes the
 * command to Exec, which replies through the same handler. Distribute and OnLicenseVerify share
 * that dictionary: they prune closed or timed-out entries and send to every remaining client.
 * OnScreenReported keeps screensList current and fires a throttled event, which ends in
 * OnScreensChanged broadcasting the screen list.
 */
using PGS325CL;
using PGS325CL.Provider;
using PGS325CL.Screen;
using System;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PGS325Agent.SVC_CODE
{
  internal class WSSessionCmds
  {
    /// <summary>
    /// Keyed by the websocket session ID as text, so each connection is stored once with its first
    /// validated user; later commands on that connection do not replace the entry.
    /// </summary>
    public static ConcurrentDictionary<string, UserNode> verifiedClientsDic = new ConcurrentDictionary<string, UserNode>();
    /// <summary>
    /// Entries are updated in place by deviceId under a lock in OnScreenReported.
    /// </summary>
    static List<ScreenDeviceInfo> screensList = new List<ScreenDeviceInfo>();
    public static void Process(WSSession handler, string message)
    {
      var p = PGSProtocol.Analyze(message);
      var rslt = "";
      var parts = Array.Empty<string>();
      // "log loud" commands carry free text that must not be split at spaces, so they are parsed
      // separately into three parts.
      const string logLoudPrefix = "log loud ";
      bool isLogloud = p.command.ToLower().StartsWith(logLoudPrefix) && p.command.IndexOf(' ', logLoudPrefix.Length) > 0;
      if (isLogloud)
      {
        // For "log loud 7 disk full" the code is "7" and the content is "disk full"; a code with no
        // space and text after it is not a log loud command.
        var code = p.command.Substring(logLoudPrefix.Length, p.command.IndexOf(' ', logLoudPrefix.Length) - logLoudPrefix.Length);
        var content = p.command.Substring(logLoudPrefix.Length + code.Length + 1);
        parts = new[] { "logloud", code, content };
      }
      // Other commands are split on spaces with empty entries dropped, so "state" gives one part,
      // and an empty command gives no parts and the command "".
      parts = isLogloud ? parts : p.command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      string command = parts.Length > 0 ? parts[0] : "";

      string userName = "";

      // Login needs exactly three parts, "login user password"; with any other count nothing is
      // sent back. A successful reply token carries the credential, the license state and the
      // permissions.
      if (command.ToLower().Equals("login")) // if the rtm.command is the login : we will check the valid credentials and return new authtoken in successful case.
      {
        SimpleLog.Log($"WS{userName}.Command(login)");
        if (parts.Length == 3)
        {
          var sqldata = new SQLiteUserProvider();
          UserNode? user = null;
          // On failure rslt becomes "Who?!" and user can be null, which is why the response reads
          // user with a null check.
          rslt = (sqldata.Login(parts[1], parts[2], out user)) ? $"authtoken:{user!.Credential} {PGSLicense.IsActivated} {user.Permissions}" : "Who?!";           // User's credential comes here.
          // Fill out the rest of the incooming rtm structure for logging purposesand client routing.
          p.command = "login";
          p.authtoken = rslt;
          p.response = $"{user?.Permissions}";
          handler.Confirm(p.Message);
        }
        return;  // Don't continue in case of "login" command.
      }
      // continue in case of "normal" command : check if login token is valid for each incoming command except login.
      if (!string.IsNullOrEmpty(p.authtoken))
      {
        UserNode user = new UserNode(p.authtoken);
        var sqldata = new SQLiteUserProvider();
        bool validated = sqldata.VerifyLogin(user);
        if (validated)
        {
          userName = $".User({user.UserName})";
          SimpleLog.Log($"WS{userName}.Command({p.command})");
          if (!verifiedClientsDic.ContainsKey(handler.ID.ToString()))
          {
            user.WSSessionHandler = handler;
            verifiedClientsDic.TryAdd(handler.ID.ToString(), user);
          }
          // The refreshed token goes out with every validated reply, so clients always receive the
          // current license state.
          p.authtoken = $"authtoken:{user.Credential} {PGSLicense.IsActivated} {user.Permissions}";
          p.command = command;
          // rslt is passed by reference so that the result Exec sets is what the final log line
          // prints.
          Exec(ref rslt, ref command, ref parts, handler, user, p);
        }
        else
        {
          SimpleLog.Log($"WS{userName}.Command({p.command})");
          // A token that fails validation tells the client to log in again, and the empty
          // authtoken is sent back.
          rslt = "relogin:"; // Tell the client to go and find the why.
          p.command = "relogin";
          p.authtoken = "";
          p.response = rslt;
          handler.Confirm(p.Message);
        }

      }
      else
      {
        SimpleLog.Warn($"WS{userName}.Command({p.command})", true);
        rslt = "missing authtoken"; // Tell the client to go and find the why.
        p.command = "missing";
        p.response = rslt;
        handler.Confirm(p.Message);
      }
      // The result is logged at most 128 characters long; a 300-character help text logs only its
      // first 128.
      SimpleLog.Log($"WS{userName}.Result({rslt.Substring(0, Math.Min(128, rslt.Length))})");
    }

    /// <summary>
    /// Dispatches on the lower-cased first part. Most branches set protocol.response and reply to
    /// the calling session only. log, logloud and verify send no direct reply, although verify
    /// still reaches every client through the OnVerify broadcast.
    /// </summary>
    public static void Exec(ref string rslt, ref string command, ref string[] args, WSSession handler, UserNode authUser,  PGSProtocol protocol)
    {
      switch (command.ToLower())
      {
        case "help":
          rslt = PGS325CL.Properties.Resources.cli_help;
          protocol.response = rslt;
          handler.Confirm(protocol.Message);
          break;
        case "log":
          if (args.Length > 2 && args[1] == "server")
            WSSession.enableAgentBroadcastLog = (args[2] == "enable" || (args[2] != "disable" && WSSession.enableAgentBroadcastLog));
          break;

        case "logloud":
          // args[2] is the text after the code, sent to every client of the log endpoint.
          WSSessionLog.Broadcast(args[2]);
          break;

        case "state":
          authUser.isActiveClient = true;
          rslt = $"state:{Program.Agent!.Server.State()}";
          protocol.response = rslt;
          handler.Confirm(protocol.Message);
          break;

        case "verify":
          PGSLicense.Verify();
          break;

        case "license":
          rslt = $"license:{PGSLicense.License.LicenseIn}:{PGSLicense.License.LicenseRequest}";
          protocol.response = rslt;
          handler.Confirm(protocol.Message);
          break;

        case "screens":
          authUser.isActiveClient = true;
          rslt = CollectDevices();
          protocol.response = rslt;
          handler.Confirm(protocol.Message);
          break;

        case "start":
          rslt = "not supported";
          protocol.response = rslt;
          handler.Confirm(protocol.Message);
          break;
        case "stop":
          rslt = "not supported";
          protocol.response = rslt;
          handler.Confirm(protocol.Message);
          break;
        case "restart":
          rslt = "not supported";
          protocol.response = rslt;
          handler.Confirm(protocol.Message);
          break;
        
        case "reconfig":
          // Reloads appSettings from disk so later ConfigurationManager reads see edits, then
          // restarts the service through the service control manager.
          System.Configuration.ConfigurationManager.RefreshSection("appSettings");
          Program.Agent!.Restart();
          protocol.response = rslt;
          handler.Confirm(protocol.Message);
          break;
        case "refresh":
          System.Configuration.ConfigurationManager.RefreshSection("appSettings");
          // Refresh returns "Done", so the reply text is "Done".
          rslt += Program.Agent!.Refresh();
          protocol.response = rslt;
          handler.Confirm(protocol.Message);
          break;
        default:
          rslt = $"{command} is a wrong command.";
          protocol.response = rslt;
          handler.Confirm(protocol.Message);
          break;
      }
    }

    /// <summary>
    /// Removes entries whose session is no longer Open or whose user has timed out; they are
    /// collected into an array first, then removed.
    /// </summary>
    private static void CleanTimedoutClients()
    {
      var timedoutUsers = verifiedClientsDic.Where(
        item =>
        {
          bool disconnected = ((WSSession)item.Value.WSSessionHandler).State != WebSocketSharp.WebSocketState.Open;
          if (item.Value.IsTimedout || disconnected)
            return true;
          return false;
        }).ToArray();
      foreach (var item in timedoutUsers)
        verifiedClientsDic.TryRemove(item.Key, out _);
    }

    /// <summary>
    /// Runs on a thread-pool task so the caller does not wait; one PGSProtocol tagged with the
    /// agent's permanent session is reused, and each client gets the same command and message.
    /// </summary>
    static void Distribute(string cmd, string msg)
    {
      Task.Run(() =>
      {
        CleanTimedoutClients();
        var p = new PGSProtocol(PGSProtocol.PERMANENT_SESSION_OF_AGENT);
        foreach(var cli in verifiedClientsDic)
        {
          var session = (WSSession)cli.Value.WSSessionHandler;
          p.command = cmd;
          p.response = msg;
          session.Confirm(p.Message);
        }
      }    
      );
    }

    /// <summary>
    /// Ignores its argument and sends PGSLicense.IsActivated, which Verify sets before raising the
    /// event.
    /// </summary>
    public static void OnLicenseVerify(bool isActive)
    {
      Task.Run(() =>
      {
        CleanTimedoutClients();
        var p = new PGSProtocol(PGSProtocol.PERMANENT_SESSION_OF_AGENT);
        p.command = "verify";
        p.response = $"{PGSLicense.IsActivated}";
        foreach (var cli in verifiedClientsDic)
        {
          var session = (WSSession)cli.Value.WSSessionHandler;
          session.Confirm(p.Message);
        }
      }
      );
    }

    public static void OnStateChanged(string state)
    {
      Distribute("state", state);
    }

    /// <summary>
    /// A report with port 0 updates only the online flag and keeps the last known address; an
    /// unknown deviceId is appended as a new entry.
    /// </summary>
    public static void OnScreenReported(string deviceId, string ip, int port, bool isOnLine)
    {
      SimpleLog.Log($"DeviceReported: {deviceId} | {ip} | {port} | {isOnLine}");
      lock (screensList)
      {
        var dlist = screensList.Where(d => d.deviceId == deviceId).ToList();
        var dev = dlist.Count > 0 ? dlist[0] : new ScreenDeviceInfo();
        dev.deviceId = deviceId;
        if (port!= 0)
        {
          dev.ip = ip;
          dev.port = port;
        }
        dev.isOnLine = isOnLine;
        if (dlist.Count <= 0) screensList.Add(dev);
        // The event name must match the name OnScreensChanged checks for the list to be broadcast.
        PGS325CL.Throttling.Fire("dist_screens", "");
      }
    }

    /// <summary>
    /// Joins each screen's JSON with " | ", so screens A and B give "A | B", and an empty list
    /// gives an empty string.
    /// </summary>
    private static string CollectDevices()
    {
      var builder = new StringBuilder();
      string sep = "";
      lock (screensList)
        foreach (var s in screensList)
        {
          builder.Append(sep);
          builder.Append(s.ToJson);
          sep = " | ";
        }
      return builder.ToString();
    }

    /// <summary>
    /// Only the "dist_screens" event is acted on; other names are ignored.
    /// </summary>
    public static void OnScreensChanged(string what, List<object> list)
    {
      if (what == "dist_screens")
      {
        string msg = CollectDevices();
        Distribute("screens", msg);
      }

    }
  }
}
