// A stand-in for the FluentScheduler NuGet library, which the package registry does not serve.
// It was written from its callers in this solution (Job_Schedule and PGS325Agent) and holds only
// the members the agent calls: Registry.Schedule(job).ToRunEvery(n).Days().At(h, m) and
// JobManager.Initialize(registry). Each job runs on its own System.Threading.Timer.
namespace FluentScheduler
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Collects the jobs that a derived class schedules, usually in its constructor.
    /// </summary>
    public class Registry
    {
        private readonly List<Schedule> schedules = new List<Schedule>();

        /// <summary>The schedules made so far, in the order they were made.</summary>
        public IReadOnlyList<Schedule> Schedules => schedules;

        /// <summary>Starts a schedule for the job; finish it with ToRunEvery(n).Days().At(h, m).</summary>
        public Schedule Schedule(Action job)
        {
            var schedule = new Schedule(job);
            schedules.Add(schedule);
            return schedule;
        }
    }

    /// <summary>
    /// One job that runs every n days at a local time of day. Only days are supported, so
    /// ToRunEvery and Days both return this same object.
    /// </summary>
    public class Schedule
    {
        private readonly Action job;
        private int interval = 1;
        private Timer timer;

        internal Schedule(Action job)
        {
            this.job = job ?? throw new ArgumentNullException(nameof(job));
            NextRun = DateTime.Now;
        }

        /// <summary>Local time of the next run: set by At, moved on by the interval after each run.</summary>
        public DateTime NextRun { get; private set; }

        /// <summary>Sets how many days pass between runs (1 to 49, the reach of one timer).</summary>
        public Schedule ToRunEvery(int interval)
        {
            if (interval < 1 || interval > 49)
            {
                throw new ArgumentOutOfRangeException(nameof(interval), interval, "must be 1 to 49 days");
            }
            this.interval = interval;
            return this;
        }

        /// <summary>Counts the interval in days, the only unit this stand-in knows.</summary>
        public Schedule Days()
        {
            return this;
        }

        /// <summary>Runs at hours:minutes local time: today if that is not yet past, else tomorrow.</summary>
        public Schedule At(int hours, int minutes)
        {
            if (hours < 0 || hours > 23 || minutes < 0 || minutes > 59)
            {
                throw new ArgumentOutOfRangeException(nameof(hours), $"{hours}:{minutes} is not a time of day");
            }
            var now = DateTime.Now;
            NextRun = now.Date.AddHours(hours).AddMinutes(minutes);
            if (NextRun < now)
            {
                NextRun = NextRun.AddDays(1);
            }
            return this;
        }

        // Arms the timer only after it is stored, so a run that is due at once can re-arm it.
        internal void Start()
        {
            timer = new Timer(_ => Run(), null, Timeout.Infinite, Timeout.Infinite);
            timer.Change(DueIn(), Timeout.InfiniteTimeSpan);
        }

        // Runs the job, then moves NextRun on by whole intervals until it lies ahead, so runs
        // missed while the machine slept are skipped rather than repeated.
        private void Run()
        {
            try
            {
                job();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"FluentScheduler: job failed: {ex}");
            }
            do
            {
                NextRun = NextRun.AddDays(interval);
            }
            while (NextRun <= DateTime.Now);
            timer.Change(DueIn(), Timeout.InfiniteTimeSpan);
        }

        // Measured in UTC so a daylight-saving change does not shift the run by an hour.
        private TimeSpan DueIn()
        {
            var due = NextRun.ToUniversalTime() - DateTime.UtcNow;
            return due > TimeSpan.Zero ? due : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Starts the jobs of a registry and keeps them, and so their timers, alive for the process.
    /// </summary>
    public static class JobManager
    {
        private static readonly List<Schedule> running = new List<Schedule>();

        /// <summary>Starts a timer for every schedule of the registry; a run already past is made at once.</summary>
        public static void Initialize(Registry registry)
        {
            foreach (var schedule in registry.Schedules)
            {
                lock (running)
                {
                    running.Add(schedule);
                }
                schedule.Start();
            }
        }
    }
}
