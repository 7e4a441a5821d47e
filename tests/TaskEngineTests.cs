using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using CmnDatabaseExt;
using CmnWebAppExt;
using SqlServerStandIn;
using Xunit;

namespace Tests
{
/// <summary>The tasks of the tests; the tests of one class run one at a time, so they share this state.</summary>
public static class Handlers
{
    /// <summary>
    /// This is static, so the constructor resets it before every test.
    /// </summary>
    public static ManualResetEventSlim  Gate = new ManualResetEventSlim();
    public static XElement              SeenStatus;
    public static string                StaleError;
    public static int                   LastReported;

    public static void Ok(TaskEngine.TaskParams p)
    {
    }

    public static void Throw(TaskEngine.TaskParams p)
    {
        throw new InvalidOperationException("Boom");
    }

    public static void Gated(TaskEngine.TaskParams p)
    {
        // The task blocks here until the test sets Gate, so the test can see it RUNNING and can
        // change its settings before they are read.
        Gate.Wait();
        // The status echoes the settings as the task read them, which lets the test compare them.
        p.SetStatus(new XElement("Status", p.GetSettings()));
    }

    public static void Progress(TaskEngine.TaskParams p)
    {
        p.SetStatus(XElement.Parse("<Status><A>1</A><B>1</B></Status>"));
        // This merges into the stored status, so A keeps 1 and B becomes 2.
        p.SetStatus(XElement.Parse("<Status><B>2</B></Status>"));
        SeenStatus = p.GetStatus();
    }

    public static void Sql(TaskEngine.TaskParams p)
    {
        using (SqlConnection conn = new SqlConnection(p.ConnectionString.Full))
        {
            conn.Open();
            // Once the connection is registered, a PRINT of the form "Task status: <Status>…"
            // becomes the task status.
            p.RegisterDbConnection(conn);
            new SqlCommand("PRINT 'Task status: <Status><Sql>1</Sql></Status>'", conn).ExecuteNonQuery();
        }
    }

    public static void UntilCancelled(TaskEngine.TaskParams p)
    {
        // The loop never ends by itself; only cancellation ends it, by failing a SetStatus call.
        for (int i = 1; ; i++)
        {
            p.SetStatus(new XElement("Status", new XElement("N", i)));
            // This is set only after SetStatus returns, so it matches the last status that was
            // actually stored.
            LastReported = i;
            Thread.Sleep(100);
        }
    }

    // The first run stalls until the relaunched one has started, then reads its state
    public static void Stale(TaskEngine.TaskParams p)
    {
        // The relaunched run carries TAKEOVER. It releases the first run, which then finds it can
        // no longer read the task state.
        if (p.Flags.HasFlag(TaskEngine.TaskParams.FLAGS.TAKEOVER))
        {
            Gate.Set();
            return;
        }
        Gate.Wait();
        try
        {
            p.GetStatus();
        } catch (Exception exc)
        {
            StaleError = exc.Message;
        }
    }

    public static void Who(TaskEngine.TaskParams p)
    {
        p.SetStatus(XElement.Parse("<Status><By>Handlers</By></Status>"));
    }
}

public static class OtherHandlers
{
    public static void Who(TaskEngine.TaskParams p)
    {
        p.SetStatus(XElement.Parse("<Status><By>OtherHandlers</By></Status>"));
    }
}

/// <summary>One test for each use of TaskEngine, each on a SQL Server stand-in of its own, then the error paths.</summary>
public class TaskEngineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own server and schema.
    /// </summary>
    private readonly TdsServer          m_Server = new TdsServer(0);
    private readonly List<TaskEngine>   m_Engines = new List<TaskEngine>();

    public TaskEngineTests()
    {
        m_Server.RunScript(Path.Combine(AppContext.BaseDirectory, "sql", "Schema.sql"));
        Handlers.Gate.Reset();
    }

    public void Dispose()
    {
        // Engines are shut down before their server goes. Pools are cleared so no pooled
        // connection to the disposed server is reused.
        foreach (TaskEngine engine in m_Engines) engine.Shutdown();
        m_Server.Dispose();
        SqlConnection.ClearAllPools();
    }

    private TaskEngine NewEngine(Type handlerType = null)
    {
        TaskEngine engine = new TaskEngine(handlerType ?? typeof(Handlers), new SqlConnectionString(m_Server.ConnectionString));
        m_Engines.Add(engine);
        return engine;
    }

    private SqlProcessor NewProcessor()
    {
        return new SqlProcessor(new SqlConnection(m_Server.ConnectionString), true, null, 30, true, false, IsolationLevel.ReadCommitted);
    }

    private _WebApp_BackgroundTask ManagementRow()
    {
        using (SqlProcessor proc = NewProcessor())
        {
            // The management row is the one with no MethodName. It is null until an engine creates
            // it, hence the ?. in the waits.
            return proc.SqlQueryEx<_WebApp_BackgroundTask>("SELECT {ALL} FROM {TABLE} WHERE MethodName IS NULL").SingleOrDefault();
        }
    }

    private static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            // This fails the test rather than letting it hang.
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "The wait timed out");
            Thread.Sleep(100);
        }
    }

    private static _WebApp_BackgroundTask WaitForEnd(TaskEngine engine, long taskID)
    {
        _WebApp_BackgroundTask task = null;
        // The row is read once per check, and both status tests use that same read.
        WaitFor(() => (task = engine.GetTaskData(taskID)).Status == _WebApp_BackgroundTask.STATUS.SUCCEEDED || task.Status == _WebApp_BackgroundTask.STATUS.FAILED);
        return task;
    }

    //-------------------------------------------------------------------------------------------------------------------------

    [Fact]
    public void StartingAnEngineClaimsAndRefreshesManagement()
    {
        NewEngine();
        WaitFor(() => ManagementRow()?.ThreadGuid != null);
        _WebApp_BackgroundTask claimed = ManagementRow();
        Assert.Equal(_WebApp_BackgroundTask.STATUS.RUNNING, claimed.Status);

        // The row is refreshed within 10 seconds. An unchanged ThreadGuid shows a refresh, not a
        // new claim.
        WaitFor(() => ManagementRow().LastActiveTime > claimed.LastActiveTime, 10);
        Assert.Equal(claimed.ThreadGuid, ManagementRow().ThreadGuid);
    }

    [Fact]
    public void ATaskRunsOnAThreadOfItsOwnToSucceeded()
    {
        TaskEngine engine = NewEngine();
        long taskID = engine.InitiateTask("Gated");

        WaitFor(() => engine.GetTaskData(taskID).Status == _WebApp_BackgroundTask.STATUS.RUNNING);
        Handlers.Gate.Set();
        _WebApp_BackgroundTask task = WaitForEnd(engine, taskID);

        Assert.Equal(_WebApp_BackgroundTask.STATUS.SUCCEEDED, task.Status);
        Assert.True(task.StartTime <= task.EndTime);
    }

    [Fact]
    public void ATaskReadsItsSettingsAsLastWritten()
    {
        TaskEngine engine = NewEngine();
        long defaultID = engine.InitiateTask("Gated");
        // The second argument is the watchdog in seconds and the third is the initial settings.
        long givenID = engine.InitiateTask("Gated", 0, XElement.Parse("<Settings n=\"1\" />"));
        // Gate is still shut, so this write lands before the task reads its settings. A task
        // started without settings reads an empty Settings element.
        engine.WriteTaskUserSettings(givenID, XElement.Parse("<Settings n=\"2\" />"));
        Handlers.Gate.Set();

        Assert.Equal("<Status><Settings /></Status>", WaitForEnd(engine, defaultID).UserStatus.ToString(SaveOptions.DisableFormatting));
        Assert.Equal("<Status><Settings n=\"2\" /></Status>", WaitForEnd(engine, givenID).UserStatus.ToString(SaveOptions.DisableFormatting));
    }

    [Fact]
    public void SetStatusMergesIntoTheStoredStatus()
    {
        TaskEngine engine = NewEngine();
        _WebApp_BackgroundTask task = WaitForEnd(engine, engine.InitiateTask("Progress"));

        Assert.Equal("<Status><A>1</A><B>2</B></Status>", Handlers.SeenStatus.ToString(SaveOptions.DisableFormatting));
        Assert.Equal("<Status><A>1</A><B>2</B></Status>", task.UserStatus.ToString(SaveOptions.DisableFormatting));
    }

    [Fact]
    public void APrintOnARegisteredConnectionSetsTheStatus()
    {
        TaskEngine engine = NewEngine();
        _WebApp_BackgroundTask task = WaitForEnd(engine, engine.InitiateTask("Sql"));

        Assert.Equal(_WebApp_BackgroundTask.STATUS.SUCCEEDED, task.Status);
        Assert.Equal("<Status><Sql>1</Sql></Status>", task.UserStatus.ToString(SaveOptions.DisableFormatting));
    }

    [Fact]
    public void ActiveTasksLeaveOutEndedTasksAndTheManagementRow()
    {
        TaskEngine engine = NewEngine();
        long gatedID = engine.InitiateTask("Gated");
        // The Ok task has ended, so only the gated one is still active.
        WaitForEnd(engine, engine.InitiateTask("Ok"));

        Assert.Equal(new[] { gatedID }, engine.GetActiveTasks().Select(t => t.TaskID));
        Assert.Empty(engine.GetActiveTasks(t => t.TaskID != gatedID));
        // Opening the gate lets the gated task finish before the engine shuts down.
        Handlers.Gate.Set();
    }

    [Fact]
    public void ATaskIsReadWithTheEnginesOrTheCallersProcessor()
    {
        TaskEngine engine = NewEngine();
        long taskID = engine.InitiateTask("Ok", 5, XElement.Parse("<Settings n=\"1\" />"));

        _WebApp_BackgroundTask task = engine.GetTaskData(taskID);
        Assert.Equal(("Ok", 5, "<Settings n=\"1\" />"), (task.MethodName, task.WatchdogTimeoutSeconds, task.UserSettings.ToString()));
        using (SqlProcessor proc = NewProcessor())
        {
            Assert.Equal("Ok", engine.GetVolatileTaskData(proc, taskID).MethodName);
            // With false, a missing task gives null instead of throwing.
            Assert.Null(engine.GetVolatileTaskData(proc, taskID + 100, false));
        }
    }

    [Fact]
    public void ACancelledTaskFailsAtItsNextStatusWriteWhichIsRolledBack()
    {
        TaskEngine engine = NewEngine();
        Handlers.LastReported = 0;
        long taskID = engine.InitiateTask("UntilCancelled");
        WaitFor(() => Handlers.LastReported > 0);

        // UntilCancelled fails at its next SetStatus, and that write is not stored, so the stored
        // N equals LastReported.
        engine.CancelTask(taskID);
        _WebApp_BackgroundTask task = WaitForEnd(engine, taskID);
        Assert.Equal(_WebApp_BackgroundTask.STATUS.FAILED, task.Status);
        Assert.Contains("OperationCanceledException", task.ErrorDetail);
        Assert.Equal("<Status><N>" + Handlers.LastReported + "</N></Status>", task.UserStatus.ToString(SaveOptions.DisableFormatting));
    }

    [Fact]
    public void AStalledTaskIsTakenOverAndTheOldThreadLosesTheState()
    {
        TaskEngine engine = NewEngine();
        Handlers.StaleError = null;
        // A 1-second watchdog expires while the first run waits on Gate, so the task is relaunched
        // with TAKEOVER and that run's success decides the status.
        _WebApp_BackgroundTask task = WaitForEnd(engine, engine.InitiateTask("Stale", 1));

        Assert.Equal(_WebApp_BackgroundTask.STATUS.SUCCEEDED, task.Status);
        WaitFor(() => Handlers.StaleError != null);
        Assert.Equal("This thread has timed out and can no longer access the task state!", Handlers.StaleError);
    }

    [Fact]
    public void AnotherEngineTakesOverWhenTheManagerShutsDown()
    {
        TaskEngine manager = NewEngine();
        WaitFor(() => ManagementRow()?.ThreadGuid != null);
        TaskEngine other = NewEngine(typeof(OtherHandlers));

        // The task is initiated through the other engine, but the managing engine runs it with its
        // own handler type.
        Assert.Equal("<By>Handlers</By>", WaitForEnd(other, other.InitiateTask("Who")).UserStatus.Element("By").ToString());

        manager.Shutdown();
        WaitFor(() => ManagementRow().ThreadGuid == null);
        // Once the manager has released the row, the other engine takes over management and runs
        // the task with OtherHandlers.
        Assert.Equal("<By>OtherHandlers</By>", WaitForEnd(other, other.InitiateTask("Who")).UserStatus.Element("By").ToString());
    }

    [Fact]
    public void ShutdownReleasesManagementAndKickResumesIt()
    {
        TaskEngine engine = NewEngine();
        WaitFor(() => ManagementRow()?.ThreadGuid != null);

        engine.Shutdown();
        WaitFor(() => ManagementRow().ThreadGuid == null);

        // The row is released just before the old thread exits, and Kick restarts only an exited thread
        WaitFor(() =>
        {
            engine.Kick();
            return ManagementRow().ThreadGuid != null;
        });
        Assert.Equal(_WebApp_BackgroundTask.STATUS.SUCCEEDED, WaitForEnd(engine, engine.InitiateTask("Ok")).Status);
    }

    [Fact]
    public void AnIdleEngineReportsItselfInactive()
    {
        TaskEngine engine = NewEngine();
        TaskEngine reported = null;
        engine.TaskListInactive = e => reported = e;
        WaitFor(() => ManagementRow()?.ThreadGuid != null);
        Assert.Null(reported);

        // Backdating LastActiveTime by 16 minutes makes the engine count as idle.
        engine.LastActiveTime = DateTime.UtcNow.AddMinutes(-16);
        WaitFor(() => reported != null, 10);
        Assert.Same(engine, reported);
    }

    [Fact]
    public void FinishedTasksOlderThanAWeekAreDeleted()
    {
        TaskEngine engine = NewEngine();
        long oldID = WaitForEnd(engine, engine.InitiateTask("Ok")).TaskID;
        long newID = WaitForEnd(engine, engine.InitiateTask("Ok")).TaskID;
        using (SqlProcessor proc = NewProcessor())
        {
            // Backdating one finished task by 8 days puts it past a week. The newer one must
            // survive the cleanup.
            proc.ExecuteSqlCommand("UPDATE " + typeof(_WebApp_BackgroundTask).GetTableName() + " SET LastActiveTime = @lastActiveTime WHERE TaskID = @taskID",
                                   DbExtensions.MakeSqlParameter("@lastActiveTime", DateTime.UtcNow.AddDays(-8), ParameterDirection.Input),
                                   DbExtensions.MakeSqlParameter("@taskID", oldID, ParameterDirection.Input));
            proc.Commit();
        }

        WaitFor(() => engine.GetTaskData(oldID, false) == null, 10);
        Assert.NotNull(engine.GetTaskData(newID, false));
    }

    [Fact]
    public void TheExamplePrintsHowEachTaskEnded()
    {
        Process example = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), m_Server.ConnectionString }) { RedirectStandardOutput = true });
        string output = example.StandardOutput.ReadToEnd();
        Assert.True(example.WaitForExit(60000));

        Assert.Contains("Count: SUCCEEDED; status <Status><Step>3</Step><Of>3</Of></Status>; error none", output);
        Assert.Contains("Fail: FAILED; status <Status />; error This task fails on purpose", output);
        Assert.Contains("Wait: FAILED", output);
    }

    //-------------------------------------------------------------------------------------------------------------------------

    [Fact]
    public void FailingTasksEndFailedWithTheirError()
    {
        TaskEngine engine = NewEngine();
        _WebApp_BackgroundTask thrown = WaitForEnd(engine, engine.InitiateTask("Throw"));
        _WebApp_BackgroundTask unknown = WaitForEnd(engine, engine.InitiateTask("NoSuchMethod"));

        Assert.Equal((_WebApp_BackgroundTask.STATUS.FAILED, "Boom"), (thrown.Status, thrown.ErrorMsg));
        Assert.Contains("InvalidOperationException", thrown.ErrorDetail);
        Assert.Equal(_WebApp_BackgroundTask.STATUS.FAILED, unknown.Status);
        Assert.StartsWith("Unable to find the method NoSuchMethod", unknown.ErrorMsg);
        // A null method name and an empty one are rejected before any row is written.
        Assert.Throws<ArgumentNullException>(() => engine.InitiateTask(null));
        Assert.Throws<ArgumentException>(() => engine.InitiateTask(""));
    }

    [Fact]
    public void UnknownTaskIDsThrow()
    {
        TaskEngine engine = NewEngine();
        Assert.Equal("Task with ID 99 not found!", Assert.Throws<Exception>(() => engine.GetTaskData(99)).Message);
        Assert.Null(engine.GetTaskData(99, false));
        Assert.Equal("Task with ID 99 not found!", Assert.Throws<Exception>(() => engine.WriteTaskUserSettings(99, new XElement("Settings"))).Message);
    }

    [Fact]
    public void CancellingEndsAPendingTaskButNotAFinishedOne()
    {
        TaskEngine engine = NewEngine();
        long finishedID = WaitForEnd(engine, engine.InitiateTask("Ok")).TaskID;
        // Cancelling a task that already succeeded leaves it SUCCEEDED.
        engine.CancelTask(finishedID);

        // The management thread is held in the inactivity callback, so the task is cancelled before it runs
        ManualResetEventSlim held = new ManualResetEventSlim(), release = new ManualResetEventSlim();
        engine.TaskListInactive = e => { held.Set(); release.Wait(); };
        engine.LastActiveTime = DateTime.UtcNow.AddMinutes(-16);
        Assert.True(held.Wait(10000));
        long pendingID = engine.InitiateTask("Ok");
        engine.CancelTask(pendingID);
        release.Set();

        _WebApp_BackgroundTask pending = WaitForEnd(engine, pendingID);
        // A null StartTime shows the task was cancelled before it ever ran.
        Assert.Equal((_WebApp_BackgroundTask.STATUS.FAILED, null), (pending.Status, pending.StartTime));
        Assert.Equal(_WebApp_BackgroundTask.STATUS.SUCCEEDED, engine.GetTaskData(finishedID).Status);
    }
}
}
