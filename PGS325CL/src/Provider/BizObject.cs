namespace PGS325CL.Provider
{
  public class BizObject
  {
    /// <summary>The user under which the providers write; null until the agent sets it.</summary>
    public static UserNode? CurrentUser;
  }
}
