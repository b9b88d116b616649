namespace PGS325CL
{
  public class DisplayingSessionManager
  {
    /// <summary>The queue that the display sessions' work is done on.</summary>
    public static ProcessQueu<QData>? Queue;

    public static void UseQueue(ProcessQueu<QData> queue) => Queue = queue;
  }
}
