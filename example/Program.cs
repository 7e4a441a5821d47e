// The library's example: a console program that starts a few background tasks through TaskEngine,
// waits until they have ended and prints how each one ended.
// Usage: dotnet run --project example -- "<connection string>"
using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using CmnDatabaseExt;
using CmnWebAppExt;

namespace Example
{
/// <summary>The tasks: each is a static method that takes TaskEngine.TaskParams.</summary>
public static class Handlers
{
    // Reports its progress after each step, then finishes
    public static void Count(TaskEngine.TaskParams p)
    {
        int steps = (int)p.GetSettings().Attribute("steps");
        for (int i = 1; i <= steps; i++)
        {
            p.SetStatus(new XElement("Status", new XElement("Step", i), new XElement("Of", steps)));
        }
    }

    public static void Fail(TaskEngine.TaskParams p)
    {
        throw new InvalidOperationException("This task fails on purpose");
    }

    // Runs until it is cancelled: reading the status throws once the task is CANCELLING
    public static void Wait(TaskEngine.TaskParams p)
    {
        while (true)
        {
            p.GetStatus();
            Thread.Sleep(200);
        }
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        TaskEngine engine = new TaskEngine(typeof(Handlers), new SqlConnectionString(args[0]));

        long[] taskIDs =
        {
            engine.InitiateTask("Count", 0, new XElement("Settings", new XAttribute("steps", 3))),
            engine.InitiateTask("Fail"),
            engine.InitiateTask("Wait")
        };
        engine.CancelTask(taskIDs[2]);

        while (engine.GetActiveTasks(t => taskIDs.Contains(t.TaskID)).Any()) Thread.Sleep(500);

        foreach (long taskID in taskIDs)
        {
            _WebApp_BackgroundTask task = engine.GetTaskData(taskID);
            Console.WriteLine("Task {0} {1}: {2}; status {3}; error {4}", taskID, task.MethodName, task.Status,
                              task.UserStatus.ToString(SaveOptions.DisableFormatting), task.ErrorMsg ?? "none");
        }

        TaskEngine.ShutdownAll();
    }
}
}
