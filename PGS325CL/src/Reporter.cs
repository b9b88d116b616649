/*
 * Keeps the parking-space state of each sensor (its slide) and sends it, through the shared queue,
 * to the posto motor: all of them once from the database, then each one that changes.
 */
using PGS325CL.Provider;
using System.Collections.Generic;
using System.Linq;

namespace PGS325CL
{
  public class Reporter
  {
    static ProcessQueu<QData>? queue;
    readonly Dictionary<string, SensorNode> slides = new Dictionary<string, SensorNode>();
    PostoMotor? postoMotor;

    public static void UseQueue(ProcessQueu<QData> queue) => Reporter.queue = queue;

    public void UsePostoMotor(PostoMotor postoMotor) => this.postoMotor = postoMotor;

    public void Load()
    {
      lock (slides)
        foreach (var sensor in new SQLiteSensorProvider().GetAllUltrasonics())
          slides[PostoMotor.Key(sensor)] = sensor;
    }

    public void ApplyDBStates()
    {
      lock (slides)
        foreach (var sensor in slides.Values.ToList())
          Send(sensor);
    }

    public void UpdateSlides(SensorNode sensor)
    {
      lock (slides)
        slides[PostoMotor.Key(sensor)] = sensor;
      Send(sensor);
    }

    void Send(SensorNode sensor)
    {
      var motor = postoMotor;
      if (motor != null)
        queue?.Add(new QData(() => motor.Send(sensor)));
    }
  }
}
