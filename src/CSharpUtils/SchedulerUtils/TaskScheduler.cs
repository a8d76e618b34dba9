/*
 * Registers a Task Scheduler task that starts an executable with one argument string whenever the
 * current Windows user logs on. The task runs in the executable's own folder. It is built from a
 * fresh TaskDefinition and registered in the root folder under that same user. Failures are
 * logged, recorded in the shared CErrorHandler and returned as false.
 */
using System;
using System.IO;
using System.Security.Principal;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using Microsoft.Win32.TaskScheduler;

namespace CSharpUtils.SchedulerUtils
{
    internal class TaskScheduler
    {
        //registers taskName to start exePath with argument at the current user's logon
        public static bool CreateSchedulerTaskForStdUser(string taskName, string description, string exePath, string argument, TaskLogonType logonType, ILogger logger = null)
        {
            bool created = false;
            try
            {
                // The account name of the current Windows identity. It is used both as the logon
                // trigger's user and as the user the task is registered for.
                string user = WindowsIdentity.GetCurrent().Name;
                using (TaskService taskService = new TaskService())
                {
                    TaskDefinition definition = taskService.NewTask();
                    definition.RegistrationInfo.Description = description;
                    definition.Triggers.Add(new LogonTrigger { UserId = user });
                    definition.Actions.Add(new ExecAction(exePath, argument, Path.GetDirectoryName(exePath)));
                    // CreateOrUpdate replaces an existing task of the same name instead of
                    // failing. The password argument is null.
                    taskService.RootFolder.RegisterTaskDefinition(taskName, definition, TaskCreation.CreateOrUpdate, user, null, logonType);
                }
                created = true;
                logger?.Info($"CreateSchedulerTaskForStdUser - task:{taskName} - user:{user}");
            }
            catch (Exception exp)
            {
                logger?.Fatal($"Exception occurred msg:{exp.Message} - exc:{exp} - inn_exc:{(exp.InnerException != null ? exp.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exp.GetType().ToString(), exp.Message);
            }
            return created;
        }
    }
}
