/*
 * Stand-in for the Windows Task Scheduler service, which the TaskScheduler package reaches over
 * COM and which these machines lack. Compiled in place of the package only when the build is
 * given -p:SchedulerStub=true. It holds just the package members that
 * CSharpUtils.SchedulerUtils.TaskScheduler calls, and records each registered task as a file
 * <task name>.task in the folder named by the TASK_SCHEDULER_STUB_DIR environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskLogonType { None, Password, S4U, InteractiveToken, Group, ServiceAccount, InteractiveTokenOrPassword }

    public enum TaskCreation { Create = 2, Update = 4, CreateOrUpdate = 6 }

    public abstract class Trigger { }

    public class LogonTrigger : Trigger
    {
        public string UserId { get; set; }
        public override string ToString() => $"logon of {UserId}";
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }
        public string Path { get; }
        public string Arguments { get; }
        public string WorkingDirectory { get; }
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class TaskFolder
    {
        public void RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password, TaskLogonType logonType)
        {
            string dir = Environment.GetEnvironmentVariable("TASK_SCHEDULER_STUB_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                throw new InvalidOperationException("TASK_SCHEDULER_STUB_DIR is not set");
            }
            Directory.CreateDirectory(dir);
            var lines = new List<string> { "name=" + path, "description=" + definition.RegistrationInfo.Description, "user=" + userId, "logon_type=" + logonType };
            lines.AddRange(definition.Triggers.Select(t => "trigger=" + t));
            lines.AddRange(definition.Actions.Select(a => $"exec={a.Path}|{a.Arguments}|{a.WorkingDirectory}"));
            File.WriteAllLines(System.IO.Path.Combine(dir, path + ".task"), lines);
        }
    }

    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();
        public TaskDefinition NewTask() => new TaskDefinition();
        public void Dispose() { }
    }
}
