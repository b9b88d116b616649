/*
 * Reads every row of the screens table into ScreenNode objects, taking node_mac and code.
 */
using System.Collections.Generic;

namespace PGS325CL.Provider
{
  public class SQLiteScreenProvider : DataAccess
  {
    public List<ScreenNode> GetAllScreens() =>
      Query("SELECT node_mac, code FROM screens", r => new ScreenNode { node_mac = r.GetString(0), code = r.GetInt32(1) });
  }
}
