// Plain stand-in for the task manager, which runs scheduled tasks elsewhere and is not rebuilt
// here: the Scheduler only keeps each task it is handed.
using System;
using System.Collections.Generic;

namespace Nordetra.Scheduling.Data
{
    public class Task
    {
        public Task(Guid id, string name, int type, DateTime start, TimeSpan interval, bool enabled)
        {
            Id = id; Name = name; Type = type; Start = start; Interval = interval; Enabled = enabled;
            ExtensionIds = new Dictionary<string, Guid>();
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public int Type { get; private set; }
        public DateTime Start { get; private set; }
        public TimeSpan Interval { get; private set; }
        public bool Enabled { get; private set; }
        public Dictionary<string, Guid> ExtensionIds { get; private set; }
    }
}

namespace Nordetra.Scheduling
{
    public class Scheduler
    {
        public Scheduler() { Tasks = new List<Data.Task>(); }

        public List<Data.Task> Tasks { get; private set; }

        public void Schedule(Data.Task task) { Tasks.Add(task); }
    }
}
