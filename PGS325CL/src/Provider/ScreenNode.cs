/*
 * A screens row: the node's MAC and its code.
 */
namespace PGS325CL.Provider
{
  public class ScreenNode
  {
    public string node_mac = "";
    public int code;
  }
}
