/*
 * Drives the agent's command websocket through the fixture's Client: login and token checks, the
 * answer to each command, pushes that must reach every client while other clients log in, and the
 * log websocket's on/off switch. All tests here share the one agent that AgentFixture starts for
 * the "agent" collection, and tests never run in parallel. Settings such as the log server switch
 * therefore persist for later tests. A reply is matched by its command field, which is why some
 * asks name a reply command other than the one sent.
 */
using PGS325Agent;
using PGS325Agent.SVC_CODE;
using PGS325CL;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[Collection("agent")]
public class CommandTests
{
  /// <summary>Login, a wrong password, no token, an altered token.</summary>
  [Fact]
  public void LoginGivesATokenThatTheCommandsNeed()
  {
    using (var client = new Client())
    {
      // A wrong password gets no token: "Who?!" comes back where the token would be.
      Assert.Equal("Who?!", client.Ask("login admin wrong").authtoken);
      // The refusal comes back under the command "missing", not "state", so Ask must wait for that
      // command.
      Assert.Equal("missing authtoken", client.Ask("state", "missing").response);
      client.Login();
      Assert.Contains(" False admin", client.token);
      Assert.StartsWith("state:", client.Ask("state").response);
      // Inserting a 0 after the prefix alters the token, and the agent answers under "relogin"
      // instead of running the command.
      client.token = client.token.Replace("authtoken:", "authtoken:0");
      Assert.Equal("relogin:", client.Ask("state", "relogin").response);
      // Raw text that is not a protocol message gets a reply starting "Exception: ". Next is used
      // here because that reply need not parse as a message.
      client.SendText("not a message");
      Assert.NotNull(client.Next(t => t.StartsWith("Exception: ")));
    }
  }

  /// <summary>Every command a logged-in client may send.</summary>
  [Fact]
  public void CommandsAreAnswered()
  {
    using (var client = new Client().Login())
    {
      var help = client.Ask("help").response;
      foreach (var command in new[] { "login", "state", "license", "verify", "screens", "reconfig", "refresh", "log server enable|disable", "log loud" })
        Assert.Contains(command, help);
      // The expected text is built from the live server state and licence fields, so the test
      // holds whatever those values are.
      Assert.Equal($"state:{Program.Agent!.Server.State()}", client.Ask("state").response);
      Assert.Equal($"license:{PGSLicense.License.LicenseIn}:{PGSLicense.License.LicenseRequest}", client.Ask("license").response);
      // The fixture deletes the database before starting the agent, so no licence is present and
      // verify answers False.
      Assert.Equal("False", client.Ask("verify").response);
      // SCREEN1 is the screen set in the agent's config, so it is listed even while it is offline.
      Assert.Contains("\"deviceId\":\"SCREEN1\"", client.Ask("screens").response);
      foreach (var command in new[] { "start", "stop", "restart" })
        Assert.Equal("not supported", client.Ask(command).response);
      Assert.Equal("Done", client.Ask("refresh").response);
      Assert.Equal("fly is a wrong command.", client.Ask("fly").response);
    }
  }

  /// <summary>Pushes reach every logged-in client while other clients log in.</summary>
  [Fact]
  public async Task PushesReachEveryClientWhileOthersLogIn()
  {
    // Thirty clients log in first, and each one completes a state round trip before any push is
    // sent.
    var clients = Enumerable.Range(0, 30).Select(_ => new Client().Login()).ToList();
    clients.ForEach(c => c.Ask("state"));
    // Twenty more clients connect and log in on another thread, so the pushes below race with
    // their logins.
    var joining = Task.Run(() => Enumerable.Range(0, 20).Select(_ => { var c = new Client().Login(); c.Ask("state"); return c; }).ToList());
    int pushes = 0;
    // Pushes continue until every joining client is in, and pushes ends up as the count sent.
    for (; !joining.IsCompleted; pushes++)
    {
      // This calls directly the handler that the fixture attaches to
      // PGSServerHandler.OnStateChanged, as if the server state had changed.
      WSSessionCmds.OnStateChanged($"push{pushes}");
      Thread.Sleep(1);
    }
    foreach (var client in clients)
    {
      var seen = new HashSet<string>();
      // seen collects distinct push texts, and the match succeeds only on the one that brings the
      // count up to pushes. For example, with pushes = 3, push0, push1 and push2 must all arrive
      // within 20 s.
      Assert.NotNull(client.Next(t => t.Contains("push") && seen.Add(t) && seen.Count == pushes, 20000));
    }
    // Only the first thirty clients are checked for pushes; the joining clients are just closed.
    clients.Concat(await joining).ToList().ForEach(c => c.Dispose());
  }

  /// <summary>The log websocket gets the agent's lines while enabled, and every log loud text.</summary>
  [Fact]
  public void LogWebsocketFollowsLogServerSwitch()
  {
    using (var client = new Client().Login())
    using (var log = new Client(Config.agentConfig.PGS_LOG_SVC_PATH, Config.agentConfig.PGS_LOG_Port))
    {
      // Logging waits until the log socket's session is registered, because a line logged earlier
      // could be missed.
      Helpers.WaitFor(() => PGS325Agent.SVC_CODE.WSSessionLog.SessionsProxy?.Count > 0);
      SimpleLog.Log("first line");
      Assert.NotNull(log.Next(t => t.StartsWith("AGENT | ") && t.EndsWith(" | INF | first line")));
      client.Send("log server disable");
      client.Send("log loud 7 disk full");
      // With the server log disabled, loud text still reaches the log socket, and it arrives bare,
      // without the "AGENT | " line form.
      Assert.NotNull(log.Next(t => t == "disk full"));
      SimpleLog.Log("second line");
      // A plain log line now gives nothing within one second.
      Assert.Null(log.Next(t => t.StartsWith("AGENT | "), 1000));
      client.Send("log server enable");
      // Re-enabling logs the command's result line, and it leaves the switch on for any test that
      // follows.
      Assert.NotNull(log.Next(t => t.Contains("| INF | WS.User(admin).Result(")));
    }
  }
}
