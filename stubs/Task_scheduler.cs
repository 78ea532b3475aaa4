// Stand-in for Task Scheduler (Microsoft.Win32.TaskScheduler, the TaskScheduler package on Windows),
// compiled by the agent only off Windows. Registered tasks live in memory for the life of the process.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskRunLevel
    {
        LUA,
        Highest
    }

    public class TaskService
    {
        private static readonly TaskFolder root_folder = new TaskFolder();

        public static TaskService Instance { get; } = new TaskService();

        public TaskFolder RootFolder => root_folder;

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }
    }

    public class TaskFolder
    {
        private readonly Dictionary<string, Task> tasks = new Dictionary<string, Task>();

        public IEnumerable<Task> AllTasks => tasks.Values.ToList();

        public void RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            // The definition is ignored in this stub: only the path is kept, so nothing runs at
            // logon and no action or setting can be read back, unlike Task Scheduler, which stores
            // the task and runs it on its triggers.
            tasks[path] = new Task(path);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            if (!tasks.Remove(name) && exceptionOnNotExists)
                throw new FileNotFoundException($"The task {name} does not exist.");
        }
    }

    public class Task
    {
        public Task(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public TaskSettings Settings { get; } = new TaskSettings();
        public List<LogonTrigger> Triggers { get; } = new List<LogonTrigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class RegistrationInfo
    {
        public string Author { get; set; }
        public string Description { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public class TaskSettings
    {
        public bool DisallowStartIfOnBatteries { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
    }

    public class LogonTrigger
    {
    }

    public class ExecAction
    {
        public string Path { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
