/*
 * Runs named background tasks whose records live in one database table, where a single row with a
 * NULL MethodName marks which engine's management thread currently owns the table. While it does
 * not own that row, each engine's management thread checks every 30 seconds whether the row is
 * missing, unowned or timed out, and claims it if so. While it owns the row, it refreshes it every
 * 5 seconds, stops or fails CANCELLING tasks, starts threads for PENDING or orphaned RUNNING
 * tasks, and deletes old finished rows. Each user task runs a static method of HandlerType, found
 * by name, on its own thread under a fresh ThreadGuid kept both in m_ThreadMap and in the row, and
 * reaches its settings and status through callbacks that check the row still carries that GUID.
 * Every database step opens a TaskSqlProcessor, which locks the table inside a serializable
 * transaction, so engines in different processes take turns.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
// OWN
using CmnDatabaseExt;
using CmnGeneral;

namespace CmnWebAppExt
{
/// <summary>
/// Instances share only the static m_bShutdownAll; the thread map, wake event and management thread
/// belong to each engine, while every engine on the same connection string competes for the same
/// management row.
/// </summary>
public class TaskEngine
{
    // STATIC -----------------------------------------------------------------------------------------------------------------
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Set by ShutdownAll and never cleared, so every management thread stops after its current
    /// pass, including one that a later Kick starts.
    /// </summary>
    private static bool m_bShutdownAll = false;

    // NON-STATIC -------------------------------------------------------------------------------------------------------------

    public struct TaskParams               // WARNING: This structure is passed by value because it gets created and destroyed a lot!
    {
        /// <summary>
        /// TAKEOVER is set when the task row already had a ThreadGuid at launch, meaning an earlier
        /// run, in this engine or another, exists; the method can use it to tell a relaunch from a
        /// first start.
        /// </summary>
        [Flags] public enum FLAGS
        {
            NONE     = 0,
            TAKEOVER = 1
        }
        public FLAGS            Flags;

        public CmnDatabaseExt.SqlConnectionString
                                ConnectionString;
        public long             TaskID;

        /// <summary>
        /// Takes a connection the task opens so that server info messages starting with "Task
        /// status: " update its stored status; only SqlConnection passes the cast in
        /// TaskThreadParams.
        /// </summary>
        public Action<DbConnection>
                                RegisterDbConnection;
        /// <summary>
        /// Each of these three callbacks opens its own locked processor and throws
        /// OperationCanceledException once the row no longer carries this run's ThreadGuid or has
        /// been marked CANCELLING.
        /// </summary>
        public Func<XElement>   GetSettings;
        public Func<XElement>   GetStatus;
        public Action<XElement> SetStatus;

        /// <summary>
        /// Set by the engine when the task is cancelled, replaced, or its management thread fails;
        /// the method must poll it, since nothing else stops the thread.
        /// </summary>
        public TaskCancelToken  CancellationToken;
    }

    /// <summary>
    /// A one-way flag with no reset: once Cancel is called it stays set, which is why each launch
    /// creates a new token.
    /// </summary>
    public sealed class TaskCancelToken
    {
        /// <summary>
        /// volatile so a poll on the task thread sees a Cancel made on the management thread
        /// without taking a lock.
        /// </summary>
        private volatile bool m_bCancel = false;

        public void Cancel()
        {
            m_bCancel = true;
        }

        public bool IsCancellationRequested()
        {
            return m_bCancel;
        }

        public void ThrowOnCancel()
        {
            // TaskCanceledException derives from OperationCanceledException; thrown out of the
            // task method it reaches UserTaskEntry's catch and records the task as FAILED.
            if (m_bCancel) throw new System.Threading.Tasks.TaskCanceledException();
        }
    }

    public  System.Type             HandlerType { get; protected set; }  // The container type to which the tasks belong
    public  CmnDatabaseExt.SqlConnectionString
                                    ConnectionString { get; protected set; }

    /// <summary>
    /// Read only when a task thread is created; a foreground task thread (false) keeps the process
    /// alive until its method returns.
    /// </summary>
    public  bool                    UseBackgroundThreads { get; set; }
    /// <summary>
    /// Guarded by lock(this) because Kick runs on caller threads while the management thread
    /// refreshes it; compared against INACTIVITY_HANDLE_TIMEOUT to raise TaskListInactive.
    /// </summary>
    public  DateTime                LastActiveTime
    {
        get { lock (this) { return m_LastActiveTime; } }
        set { lock (this) { m_LastActiveTime = value; } }
    }

    /// <summary>
    /// Invoked on the management thread after a pass once LastActiveTime is more than 15 minutes
    /// old, and again on every later pass until something refreshes it.
    /// </summary>
    public  Action<TaskEngine>      TaskListInactive { get; set; }

    /// <summary>
    /// Auto-reset: one Set releases one wait early, and several Sets before the wait collapse into
    /// a single wake-up.
    /// </summary>
    protected AutoResetEvent        m_CheckStatusEvent    = new AutoResetEvent(false);
    /// <summary>
    /// Maps each ThreadGuid to the task thread this engine started; the lock on this map also
    /// guards m_ManagementThread in Kick and at management thread exit.
    /// </summary>
    protected Dictionary<Guid, TaskActiveThread>
                                    m_ThreadMap         = new Dictionary<Guid, TaskActiveThread>();
    protected DateTime              m_LastActiveTime    = DateTime.UtcNow;

    protected Thread                m_ManagementThread;
    /// <summary>
    /// Cleared by Kick before a new management thread starts and set by Shutdown; the loop checks
    /// it only at the end of each pass.
    /// </summary>
    protected bool                  m_bShutdown         = false;

    /// <summary>
    /// Pairs a task thread with the token used to stop it; entries leave the map on cancel,
    /// relaunch, AbortAll, or when the thread itself finishes.
    /// </summary>
    protected class TaskActiveThread
    {
        public Thread           m_Thread;

        //
        // This token object provides a simpler interface to aborting a thread
        // that works even if we no longer have a reference to the thread itself.
        // For example, the DB server might forget the pairing of threads to task IDs
        // at any time and we'd have to reconstruct it based on this token object
        // if we wanted to be able to guarantee the shutdown and/or replacement of a
        // a given user task.
        //
        public TaskCancelToken
                                m_CancellationToken;
    }

    /// <summary>
    /// Carries what one task thread needs: the row it was launched for, whose ThreadGuid identifies
    /// this run, the resolved method and its token; every state method compares that ThreadGuid
    /// against the row.
    /// </summary>
    protected class TaskThreadParams
    {
        public TaskParams.FLAGS Flags { get; set; }
        public TaskEngine       Engine { get; set; }
        public _WebApp_BackgroundTask
                                TaskInfo { get; set; }
        public TaskDelegate     Method { get; set; }
        public TaskCancelToken  CancellationToken { get; set; }

        /// <summary>
        /// Only a SqlConnection is accepted; any other DbConnection throws InvalidCastException at
        /// the cast.
        /// </summary>
        public void RegisterDbConnection(DbConnection dbConn)
        {
            ((SqlConnection)dbConn).InfoMessage += DbStatusEventHandler;
        }

        public XElement GetSettings(CmnDatabaseExt.SqlConnectionString connectionString)
        {
            // Refreshes UserSettingsStr from the row and then returns the TaskInfo's UserSettings,
            // so a change made by WriteTaskUserSettings reaches a running task at its next call.
            TaskExtensions.PerformWithRetry(() => { TaskInfo.UserSettingsStr = GetStateStr(connectionString, "UserSettings"); }, StatusRetryOptions);
            return TaskInfo.UserSettings;
        }

        public XElement GetStatus(CmnDatabaseExt.SqlConnectionString connectionString)
        {
            TaskExtensions.PerformWithRetry(() => { TaskInfo.UserStatusStr = GetStateStr(connectionString, "UserStatus"); }, StatusRetryOptions);
            return TaskInfo.UserStatus;
        }

        public void SetStatus(CmnDatabaseExt.SqlConnectionString connectionString, XElement newStatus)
        {
            // The in-memory status is replaced first, then its string form is merged into the
            // stored XML, so fields missing from newStatus keep their stored values in the row.
            TaskInfo.UserStatus = newStatus;
            TaskExtensions.PerformWithRetry(() => { SetStateStr(connectionString, "UserStatus", TaskInfo.UserStatusStr); }, StatusRetryOptions);
        }

        /// <summary>
        /// Runs on the SqlClient thread that raises InfoMessage; every exception is logged and
        /// swallowed here rather than thrown back into the code that triggered the message.
        /// </summary>
        protected void DbStatusEventHandler(object sender, SqlInfoMessageEventArgs e)
        {
            try
            {
                // update the user status according to the message
                if (e.Message.StartsWith("Task status: "))
                {
                    // For example, the message "Task status: <Status><Step>2</Step></Status>"
                    // parses to a Status element holding Step, which SetStatus merges into the
                    // stored status; malformed XML throws and is only logged.
                    XElement newStatus = XElement.Parse(e.Message.Substring("Task status: ".Length));
                    SetStatus(Engine.ConnectionString, newStatus);
                }
            }
            catch (Exception exc)
            {
                log.ErrorFormat("DbStatusEventHandler unable to update the status for task {0}", TaskInfo.TaskID);
                log.SqlException(exc, null);
            }
        }

        /// <summary>
        /// Reads one XML state column as text, chosen by fieldName pasted into the query, but only
        /// while the row still holds this run's ThreadGuid.
        /// </summary>
        protected string GetStateStr(CmnDatabaseExt.SqlConnectionString connectionString, string fieldName)
        {
            using (TaskSqlProcessor proc = TaskSqlProcessor.CreateProcessor(connectionString))
            {
                const string sSTATUS_QUERY = @"
SELECT @operationStatus = Status, @userState = CAST({FieldName}Str AS NVARCHAR(MAX))
FROM {TABLE}
WHERE (TaskID = @taskID) AND (ThreadGuid = @threadGuid);
IF( @@ROWCOUNT <> 1 ) SET @userState = NULL;
";
                SqlParameter    operationStatusParam = DbExtensions.MakeSqlParameter("@operationStatus", 0, ParameterDirection.Output);
                SqlParameter    userStateParam = DbExtensions.MakeSqlParameter("@userState", (string)null, ParameterDirection.Output);
                // An output NVARCHAR parameter returns at most Size characters, so state text
                // longer than 65536 characters comes back cut to that length.
                userStateParam.Size = 65536;

                proc.ExecuteSqlCommand(
                                StringEx.Format(sSTATUS_QUERY, new { TABLE = typeof(_WebApp_BackgroundTask).GetTableName(), FieldName = fieldName }),
                                DbExtensions.MakeSqlParameter("@taskID", TaskInfo.TaskID, ParameterDirection.Input),
                                DbExtensions.MakeSqlParameter("@threadGuid", TaskInfo.ThreadGuid, ParameterDirection.Input),
                                operationStatusParam,
                                userStateParam
                            );

                string userStateStr = userStateParam.GetParamValue<string>();
                // Null means no single row matched this TaskID and ThreadGuid (taken over,
                // relaunched or deleted) or the column itself held NULL; either way the run ends
                // by exception before Commit.
                if (userStateStr == null) throw new OperationCanceledException("This thread has timed out and can no longer access the task state!");
                // A CANCELLING row also ends the run, so a cancel request surfaces at the task's
                // next state call even if the task never polls its token.
                if (operationStatusParam.GetParamValue<int>() == ((int)_WebApp_BackgroundTask.STATUS.CANCELLING))
                {
                    throw new OperationCanceledException();
                }
                proc.Commit();

                return userStateStr;
            }
        }

        /// <summary>
        /// Write counterpart of GetStateStr: the row is first checked for this ThreadGuid, and only
        /// then merged, with LastActiveTime refreshed, which is the value the one-hour rule for
        /// CANCELLING rows in TaskManagementEntry reads.
        /// </summary>
        protected void SetStateStr(CmnDatabaseExt.SqlConnectionString connectionString, string fieldName, string newStateStr)
        {
            using (TaskSqlProcessor proc = TaskSqlProcessor.CreateProcessor(connectionString))
            {
                const string sQUERY = @"
SELECT @operationStatus = Status
FROM {TABLE}
WHERE (TaskID = @taskID) AND (ThreadGuid = @threadGuid);
SET @rowsAffected = @@ROWCOUNT;

IF( @rowsAffected <> 0 )
BEGIN
  --
  -- We don't want to affect previous values unless they appear in the new state,
  -- so we do a merge update.
  --
  DECLARE @newState XML = CAST(@stateDataStr AS XML);

  UPDATE {TABLE}
  SET {FieldName}Str = CAST([dbo].[_pdbfunc_WebAppProcs_MergeUpdateXML](CAST({FieldName}Str AS XML), @newState, 1) AS NVARCHAR(MAX)),
      LastActiveTime = GETUTCDATE()
  WHERE (TaskID = @taskID) AND (ThreadGuid = @threadGuid);
  SET @rowsAffected = @@ROWCOUNT;
END;
";
                SqlParameter    rowsAffectedParam = DbExtensions.MakeSqlParameter("@rowsAffected", 0, ParameterDirection.Output);
                SqlParameter    operationStatusParam = DbExtensions.MakeSqlParameter("@operationStatus", 0, ParameterDirection.Output);

                proc.ExecuteSqlCommand(
                                StringEx.Format(sQUERY, new { TABLE = typeof(_WebApp_BackgroundTask).GetTableName(), FieldName = fieldName }),
                                DbExtensions.MakeSqlParameter("@taskID", TaskInfo.TaskID, ParameterDirection.Input),
                                DbExtensions.MakeSqlParameter("@threadGuid", TaskInfo.ThreadGuid, ParameterDirection.Input),
                                DbExtensions.MakeSqlParameter("@stateDataStr", newStateStr, ParameterDirection.Input),
                                rowsAffectedParam,
                                operationStatusParam
                            );

                if (rowsAffectedParam.GetParamValue<int>() == 0) throw new OperationCanceledException("This thread has timed out and can no longer access the task state!");
                // The update has already run when CANCELLING is seen; throwing here skips Commit,
                // so the merged state is not committed.
                if (operationStatusParam.GetParamValue<int>() == ((int)_WebApp_BackgroundTask.STATUS.CANCELLING)) throw new OperationCanceledException();
                proc.Commit();
            }
        }

        /// <summary>
        /// Shared by the three state calls; set for at most three tries, exponential backoff after
        /// the first, delays capped at one minute, and failures logged at debug level.
        /// </summary>
        public static readonly TaskExtensions.RetryOptions
                        StatusRetryOptions =
                            new TaskExtensions.RetryOptions()
                            {
                                    MaximumDelay = new TimeSpan(0, 1, 0),
                                    MaximumTries = 3,

                                    ExponentialBackoff = true,
                                    TriesBeforeBackoff = 1,

                                    ReportError = info => log.DebugFormat("{0}", info.Message)
                            };
    }

    /// <summary>
    /// Each instance owns a new connection and a serializable transaction; every caller in this
    /// class calls Commit at the end of its using block, and the lock it holds blocks all other
    /// processors on the table for its lifetime.
    /// </summary>
    protected class TaskSqlProcessor : CmnDatabaseExt.SqlProcessor
    {
        public static TaskSqlProcessor CreateProcessor(CmnDatabaseExt.SqlConnectionString connectionString)
        {
            // connectionString.Full supplies the ADO.NET connection string; opening it is left to
            // the base constructor.
            return new TaskSqlProcessor(new System.Data.SqlClient.SqlConnection(connectionString.Full));
        }

        /// <summary>
        /// The lock is taken in the constructor, so even a read-only caller such as GetActiveTasks
        /// waits for, and then blocks, every other processor until it commits or is disposed.
        /// </summary>
        protected TaskSqlProcessor(System.Data.SqlClient.SqlConnection conn)
          : base(conn,
                      openConnection: true,
                      transaction: null,
                      commandTimeout: 60,
                      bThrowExceptions: true,
                      bLogMessages: false,
                      isolationLevel: System.Data.IsolationLevel.Serializable)  // NOTE: This is so we can lock table and ensure correct operation
        {
            // Take an EXCLUSIVE HOLD on the table so nobody else can clobber the values we set while we're
            // making changes
            SqlQuery<int>(string.Format("SELECT COUNT(*) FROM {0} WITH (XLOCK)", typeof(_WebApp_BackgroundTask).GetTableName())).Single();
        }
    }

    /// <summary>
    /// Task methods must match this shape: static, returning void and taking one TaskParams;
    /// CreateDelegate rejects any other signature.
    /// </summary>
    protected delegate void TaskDelegate(TaskParams taskParams);

    //-------------------------------------------------------------------------------------------------------------------------

    public TaskEngine(System.Type handlerType,
                      CmnDatabaseExt.SqlConnectionString connectionString,
                      bool bUseBackgroundThreads = true)
    {
        log.DebugFormat("A new task engine is being created for \"{0}\"", connectionString);
        HandlerType = handlerType;
        ConnectionString = connectionString;
        UseBackgroundThreads = bUseBackgroundThreads;
        m_ManagementThread = null;

        // Starting the management thread here means a new engine begins competing for the
        // management row as soon as it exists.
        Kick();
    }

    /// <summary>
    /// Can be called any number of times: it refreshes LastActiveTime on each call and only starts
    /// a management thread when none exists or the last one has exited.
    /// </summary>
    public void Kick()
    {
        try
        {
            LastActiveTime = DateTime.UtcNow;        // this keeps the task engine alive in the app container

            lock (m_ThreadMap)
            {
                // The check and the start share the lock with the thread's own exit, which nulls
                // m_ManagementThread under it, so a call either sees a live thread or starts one.
                if (m_ManagementThread == null || !m_ManagementThread.IsAlive)
                {
                    log.DebugFormat("Creating new management thread for \"{0}\"", ConnectionString);
                    // Shutdown stops only the thread that was running; unlike ShutdownAll it is not for good
                    m_bShutdown = false;
                    m_ManagementThread = new Thread(() => TaskManagementEntry());
                    m_ManagementThread.IsBackground = true;
                    m_ManagementThread.Start();
                }
            }
        } catch (Exception exc)
        {
            // Failures are only logged; a later Kick or InitiateTask tries again.
            log.SqlException(exc, null);
        }
    }

    /// <summary>
    /// Sets a process-wide flag without waking waiting threads, so each management thread ends
    /// after its current wait of up to 30 seconds, then cancels its tasks and releases the
    /// management row.
    /// </summary>
    public static void ShutdownAll()
    {
        log.Debug("Shutting down all task engines");
        m_bShutdownAll = true;
    }

    /// <summary>
    /// Setting the event cuts the current wait short, so the loop exits after at most one more
    /// pass; a later Kick starts a new management thread.
    /// </summary>
    public void Shutdown()
    {
        log.DebugFormat("Shutting down the task engine for \"{0}\"", ConnectionString);
        m_bShutdown = true;

        m_CheckStatusEvent.Set();
    }

    //-------------------------------------------------------------------------------------------------------------------------

    public long InitiateTask(string methodName, int watchdogTimeoutSeconds = 0, XElement userSettings = null)
    {
        if (methodName == null) throw new ArgumentNullException("methodName");
        if (methodName.Length == 0) throw new ArgumentException("The method name cannot be empty!");

        // The new task is committed as PENDING and launched by whichever engine owns the
        // management row, so it may run in another process.
        log.DebugFormat("Initiating task \"{1}\" for \"{0}\"", this.ConnectionString, methodName);

        _WebApp_BackgroundTask taskData;
        using (TaskSqlProcessor proc = TaskSqlProcessor.CreateProcessor(this.ConnectionString))
        {
            // Insert and commit finish in one locked transaction before the engine is kicked, so
            // the next management pass can see the new row.
            taskData = _AddTask(proc, methodName, watchdogTimeoutSeconds, userSettings);
            proc.Commit();
        }
        this.Kick();
        // Waking the management thread lets an owning engine launch the task now rather than after
        // up to 5 seconds; an engine that does not own the row only rechecks ownership.
        m_CheckStatusEvent.Set();

        return taskData.TaskID;
    }

    /// <summary>
    /// Returns every user task not SUCCEEDED or FAILED, leaving out the management row; the filter
    /// runs in memory on the rows read, inside the locked transaction.
    /// </summary>
    public _WebApp_BackgroundTask[] GetActiveTasks(Func<_WebApp_BackgroundTask, bool> filter = null)
    {
        _WebApp_BackgroundTask[] result;
        using (TaskSqlProcessor proc = TaskSqlProcessor.CreateProcessor(ConnectionString))
        {
            string sQUERY = @"
SELECT {ALL} FROM {TABLE}
WHERE (MethodName IS NOT NULL)
  AND (Status <> {SUCCEEDED})
  AND (Status <> {FAILED})
";
            sQUERY = StringEx.Format(StringEx.FormatOptions.ValidIdentifier, sQUERY, new
                                                                            {
                                                                                SUCCEEDED   = (int)_WebApp_BackgroundTask.STATUS.SUCCEEDED,
                                                                                FAILED      = (int)_WebApp_BackgroundTask.STATUS.FAILED
                                                                            });

            IEnumerable<_WebApp_BackgroundTask> retrievedInfos = proc.SqlQueryEx<_WebApp_BackgroundTask>(sQUERY);

            if (filter != null) retrievedInfos = retrievedInfos.Where(t => filter(t));

            // ToArray runs the query and the filter while the processor is still open and before
            // Commit.
            result = retrievedInfos.ToArray();

            proc.Commit();
        }

        return result;
    }

    /// <summary>
    /// Opens its own locked processor; GetVolatileTaskData reads through one the caller already
    /// holds.
    /// </summary>
    public _WebApp_BackgroundTask GetTaskData(long taskID, bool bThrowIfNotFound = true)
    {
        _WebApp_BackgroundTask result;
        using (TaskSqlProcessor proc = TaskSqlProcessor.CreateProcessor(ConnectionString))
        {
            result = this.GetVolatileTaskData(proc, taskID, bThrowIfNotFound);

            proc.Commit();
        }

        return result;
    }

    public _WebApp_BackgroundTask GetVolatileTaskData(CmnDatabaseExt.SqlProcessor proc, long taskID, bool bThrowIfNotFound = true)
    {
        // READUNCOMMITTED lets the read pass locks held by other transactions and see their
        // uncommitted values; with zero rows the result is null, which throws only when
        // bThrowIfNotFound is set.
        _WebApp_BackgroundTask result = proc.SqlQueryEx<_WebApp_BackgroundTask>(@"
SELECT {ALL}
FROM {TABLE} WITH (READUNCOMMITTED)
WHERE (TaskID = @taskID);
",
                                                     DbExtensions.MakeSqlParameter("@taskID", taskID, ParameterDirection.Input)
                                                ).SingleOrDefault();
        if (bThrowIfNotFound && result == null) throw DebugHelp.NEW_EXCEPTION("Task with ID {0} not found!", taskID);

        return result;
    }

    /// <summary>Writes the user settings into the DB.</summary>
    /// 
    /// <remarks>WARNING: This assumes the current task was initiated with a DB record, which is the default.</remarks>
    /// 
    public void WriteTaskUserSettings(long taskID, XElement newSettings)
    {
        // Replaces the whole UserSettings text with no ThreadGuid or CANCELLING check; a running
        // task sees it at its next GetSettings call.
        WriteTaskUserState(taskID, "UserSettings", newSettings);
    }

    /// <remarks>WARNING: This method can internally use a transaction, so do NOT call it from within another atomic operation!</remarks>
    /// 
    public void CancelTask(long taskID)
    {
        // Only marks the row CANCELLING; an unknown ID, a finished task or the management row is
        // left as is without error. The owning management thread acts at its next pass, and the
        // task's next state call throws.
        using (TaskSqlProcessor proc = TaskSqlProcessor.CreateProcessor(ConnectionString))
        {
            const string sQUERY = @"
UPDATE {TABLE}
SET Status = {CANCELLING}
WHERE (MethodName IS NOT NULL) AND
      (TaskID = @taskID) AND
      (Status <> {SUCCEEDED}) AND
      (Status <> {FAILED});
";
            proc.ExecuteSqlCommand(StringEx.Format(sQUERY, new
                                                    {
                                                        TABLE       = typeof(_WebApp_BackgroundTask).GetTableName(),
                                                        SUCCEEDED   = (int)_WebApp_BackgroundTask.STATUS.SUCCEEDED,
                                                        FAILED      = (int)_WebApp_BackgroundTask.STATUS.FAILED,
                                                        CANCELLING  = (int)_WebApp_BackgroundTask.STATUS.CANCELLING
                                                    }),
                                   DbExtensions.MakeSqlParameter("@taskID", taskID, ParameterDirection.Input));

            proc.Commit();
        }
    }

    //-------------------------------------------------------------------------------------------------------------------------

    protected void AbortAll()
    {
        // Only signals: threads keep running until they poll their token or a state call fails its
        // ThreadGuid check, and clearing the map means their own final Remove finds nothing.
        lock (m_ThreadMap)
        {
            foreach (KeyValuePair<Guid, TaskActiveThread> keyValue in m_ThreadMap)
            {
                keyValue.Value.m_CancellationToken.Cancel();
            }
            m_ThreadMap.Clear();
        }
    }

    /// <summary>This sets the ThreadGuid of the management thread info entry to NULL (but not Status
    /// so we can resume next time).</summary>
    /// 
    /// <param name="managementThreadGuid">The GUID of thread to deactivate, or Guid.Empty if we don't
    ///     care about the GUID (e.g., cleaning up after an error), so we just want to turn off any
    ///     management thread.</param>
    /// 
    protected void DeactivateManagementThread(Guid managementThreadGuid)
    {
        // Matches only the management row holding exactly this GUID, so a row another engine has
        // since claimed stays untouched; errors are logged and swallowed because this runs on the
        // error and exit paths.
        try
        {
            using (TaskSqlProcessor proc = TaskSqlProcessor.CreateProcessor(ConnectionString))
            {
                var tableArgs = new { TABLE = typeof(_WebApp_BackgroundTask).GetTableName() };
                SqlParameter threadGuidParam = DbExtensions.MakeSqlParameter("@threadGuid", managementThreadGuid, ParameterDirection.Input);
                SqlParameter rowsAffectedParam = DbExtensions.MakeSqlParameter("@rowsAffected", 0, ParameterDirection.Output);

                const string sMANAGE_SQL = @"
UPDATE {TABLE}
SET ThreadGuid = NULL
WHERE (MethodName IS NULL) AND (ThreadGuid = @threadGuid);
SET @rowsAffected = @@ROWCOUNT;
";
                proc.ExecuteSqlCommand(
                                StringEx.Format(sMANAGE_SQL, tableArgs),
                                threadGuidParam,
                                rowsAffectedParam
                            );

                // Zero rows means the row was already released or claimed elsewhere, which is
                // logged at debug level only.
                if (rowsAffectedParam.GetParamValue<int>() != 0) log.InfoFormat("Deactivating management thread {0} for \"{1}\"", managementThreadGuid, this.ConnectionString);
                else log.DebugFormat("Management thread {0} is already deactivated", managementThreadGuid);

                proc.Commit();
            }
        } catch (Exception exc)
        {
            log.SqlException(exc, "Failed to deactivate management thread {0}", managementThreadGuid);
        }
    }

    //---------------------------------------------------------------
    // PROCEDURE = _AddTask
    // Creates an entry in the task table
    //---------------------------------------------------------------
    protected _WebApp_BackgroundTask _AddTask(TaskSqlProcessor proc, string methodName, int watchdogTimeoutSeconds, XElement userSettings = null)
    {
        // A null methodName creates the management row; the caller commits through proc.
        _WebApp_BackgroundTask taskData = new _WebApp_BackgroundTask();

        taskData.MethodName = methodName;
        taskData.Status = _WebApp_BackgroundTask.STATUS.PENDING;
        taskData.ThreadGuid = null;
        taskData.WatchdogTimeoutSeconds = watchdogTimeoutSeconds;

        taskData.StartTime = null;
        taskData.EndTime = null;

        // Null settings become an empty Settings element and status always starts as an empty
        // Status element.
        taskData.UserSettings = userSettings ?? new XElement("Settings");
        taskData.UserStatus = new XElement("Status");

        const string sINSERT_SQL = @"
DECLARE @result TABLE(TaskID BIGINT);

SET @initTime = GETUTCDATE();

INSERT INTO {0}(MethodName, Status, ThreadGuid, WatchdogTimeoutSeconds, InitiationTime, LastActiveTime,
                StartTime, EndTime, ErrorMsg, ErrorDetail, UserSettingsStr, UserStatusStr)
OUTPUT INSERTED.TaskID
INTO @result(TaskID)
VALUES (@methodName, @status, NULL, @watchdogTimeoutSeconds, @initTime, @initTime,
        NULL, NULL, NULL, NULL, @userSettingsStr, @userStatusStr);

IF( @@ROWCOUNT = 1 ) SELECT @taskId = TaskID FROM @result
ELSE SET @taskId = -1;
";
        // The new identity comes back through OUTPUT INTO a table variable and then @taskId, where
        // -1 marks an insert that did not affect exactly one row; @initTime returns the server UTC
        // time used for both InitiationTime and LastActiveTime.
        SqlParameter    newTaskIdParam = DbExtensions.MakeSqlParameter("@taskId", 0, ParameterDirection.Output);
        SqlParameter    newTaskInitTimeParam = DbExtensions.MakeSqlParameter("@initTime", new DateTime(), ParameterDirection.Output);
        SqlParameter[]  sqlParams =
        {
            DbExtensions.MakeSqlParameter("@methodName", taskData.MethodName, ParameterDirection.Input),
            DbExtensions.MakeSqlParameter("@status", (int)taskData.Status, ParameterDirection.Input),
            DbExtensions.MakeSqlParameter("@watchdogTimeoutSeconds", taskData.WatchdogTimeoutSeconds, ParameterDirection.Input),
            DbExtensions.MakeSqlParameter("@userSettingsStr", taskData.UserSettingsStr, ParameterDirection.Input),
            DbExtensions.MakeSqlParameter("@userStatusStr", taskData.UserStatusStr, ParameterDirection.Input),
            newTaskIdParam,
            newTaskInitTimeParam
        };

        proc.ExecuteSqlCommand(
                        string.Format(sINSERT_SQL, typeof(_WebApp_BackgroundTask).GetTableName()),
                        sqlParams
                    );

        taskData.TaskID = newTaskIdParam.GetParamValue<long>();
        taskData.InitiationTime = newTaskInitTimeParam.GetParamValue<DateTime>();
        taskData.LastActiveTime = taskData.InitiationTime;

        // Checked after copying the outputs; throwing here leaves proc uncommitted and the record
        // unreturned.
        if (taskData.TaskID < 0) throw DebugHelp.NEW_EXCEPTION("SQL insert failed!");

        return taskData;
    }

    /// <summary>Examines the given task record and ensures that the task will be running, which may entail
    /// launching a new thread or killing an old one.</summary>
    /// 
    /// <remarks>WARNING: This method will modify the passed in record so be sure you do appropriate
    /// things with the results!</remarks>
    /// 
    protected bool _EnsureTaskIsRunning(TaskSqlProcessor proc, _WebApp_BackgroundTask task)
    {
        // The management row has a NULL MethodName and is handled only by TaskManagementEntry.
        if (task.MethodName == null) throw DebugHelp.NEW_EXCEPTION("This method should only be called for user tasks!");

        bool bUpdateNeeded = false;
        // A task needs a thread when it is not RUNNING (for example PENDING) or has timed out; a
        // RUNNING one also needs one when its ThreadGuid is not a live thread in this engine's
        // map, as after this engine takes over management from another process.
        bool bNeedsLaunching = (task.Status != _WebApp_BackgroundTask.STATUS.RUNNING) || task.IsTimedOut;
        if (!bNeedsLaunching)
            lock (m_ThreadMap)
            {
                // Sanity checks on current status
                TaskActiveThread taskThread;
                if (task.ThreadGuid == null || !m_ThreadMap.TryGetValue(task.ThreadGuid.Value, out taskThread) || !taskThread.m_Thread.IsAlive)
                    bNeedsLaunching = true;
            }

        if (bNeedsLaunching)
        {
            //
            // Task state
            //

            if (task.ThreadGuid != null)
            {
                lock (m_ThreadMap)
                {
                    TaskActiveThread taskThread;

                    if (m_ThreadMap.TryGetValue(task.ThreadGuid.Value, out taskThread))
                    {
                        //
                        // We want to make sure that this thread is terminated, but we can't use
                        // Abort() for two reasons:
                        //
                        // (1)  Nobody really uses Abort() due to problems with AppDomain stability.
                        //      Thus .NET seems most likely to get rid of Abort() in the long term.
                        //
                        // (2)  More importantly, we can't let a thread go away while it appears to
                        //      be running from the point of view of the DB (or the other DB cluster
                        //      expect it).
                        //
                        // Thus, the solution is to signal it by a cancellation token object that
                        // avoids accessing the thread at all.
                        //
                        taskThread.m_CancellationToken.Cancel();  // tell it to go away, but don't block
                        // Removed now so the new run's GUID takes its place; the old thread's own
                        // Remove at exit then finds nothing.
                        m_ThreadMap.Remove(task.ThreadGuid.Value);
                    }
                }
            }

            //
            // Create the record argument
            //
            TaskThreadParams taskParams = new TaskThreadParams();
            // TAKEOVER tells the method this task had a previous run.
            taskParams.Flags = (task.ThreadGuid != null) ? TaskParams.FLAGS.TAKEOVER : TaskParams.FLAGS.NONE;
            taskParams.Engine = this;
            taskParams.TaskInfo = task;
            taskParams.CancellationToken = new TaskCancelToken();

            //
            // Construct the thread to use
            //
            ThreadStart startParams = null;
            Exception exc = null;
            try
            {
                // The lookup covers public and non-public static methods; a missing name, an
                // ambiguous overload or a wrong signature all end up in exc, and the task is
                // marked FAILED instead of launched.
                MethodInfo methodInfo = HandlerType.GetMethod(task.MethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (methodInfo == null) throw DebugHelp.NEW_EXCEPTION("Unable to find the method {0} in type {1}!", task.MethodName, HandlerType.FullName);

                taskParams.Method = (TaskDelegate)methodInfo.CreateDelegate(typeof(TaskDelegate));
            } catch (Exception e)
            {
                exc = e;
            }

            // On failure ThreadGuid keeps its old value and the row is written FAILED with the
            // error text; this update does not set EndTime.
            if (exc != null)
            {
                task.Status = _WebApp_BackgroundTask.STATUS.FAILED;
                task.ErrorMsg = exc.Message;
                task.ErrorDetail = exc.ToString();
            } else
            {
                startParams = delegate ()
                              {
                                  UserTaskEntry(taskParams);
                              };
            }

            //
            // Create a thread if all is well (otherwise we're just setting our state and we're done)
            //
            if (startParams != null)
            {
                task.Status = _WebApp_BackgroundTask.STATUS.RUNNING;
                // The fresh GUID supersedes any earlier run: once this pass commits, that run's
                // state checks and final update no longer match the row.
                task.ThreadGuid = Guid.NewGuid(); // NOTE: This is the new thread GUID
            }

            //
            // Update the DB
            //

            SqlParameter[] sqlParams =
            {
                DbExtensions.MakeSqlParameter("@taskID", task.TaskID, ParameterDirection.Input),
                DbExtensions.MakeSqlParameter("@status", (int)task.Status, ParameterDirection.Input),
                DbExtensions.MakeSqlParameter("@threadGuid", task.ThreadGuid, ParameterDirection.Input),
                DbExtensions.MakeSqlParameter("@errorMsg", task.ErrorMsg, ParameterDirection.Input),
                DbExtensions.MakeSqlParameter("@errorDetail", task.ErrorDetail, ParameterDirection.Input)
            };

            // ISNULL keeps the first StartTime across relaunches and sets it only on the first
            // launch.
            const string sMANAGE_SQL = @"
DECLARE @lastActiveTime DATETIME = GETUTCDATE();

UPDATE {TABLE}
SET Status = @status, LastActiveTime = @lastActiveTime, StartTime = ISNULL(StartTime, @lastActiveTime),
             ThreadGuid = @threadGuid, ErrorMsg = @errorMsg, ErrorDetail = @errorDetail
WHERE TaskID = @taskID;
";
            proc.ExecuteSqlCommand(
                      StringEx.Format(sMANAGE_SQL, new { TABLE = typeof(_WebApp_BackgroundTask).GetTableName() }),
                      sqlParams
                  );

            //
            // Start the new instance if needed
            //
            if (startParams != null)
            {
                // The thread starts before this pass commits, and any processor it opens waits on
                // the table lock until then, so it sees the new ThreadGuid; it is added to the map
                // before Start so its own Remove at exit finds the entry unless a cancel took it
                // first.
                TaskActiveThread taskThread = new TaskActiveThread() { m_Thread = new Thread(startParams), m_CancellationToken = taskParams.CancellationToken };
                taskThread.m_Thread.IsBackground = UseBackgroundThreads;

                lock (m_ThreadMap)
                {
                    m_ThreadMap.Add(task.ThreadGuid.Value, taskThread);
                }

                log.InfoFormat("Starting a new {0} thread ({1})", task.MethodName, task.ThreadGuid.Value);
                taskThread.m_Thread.Start();

                //
                // Set return value
                //
                bUpdateNeeded = true;
            }
        }

        // True only when a new thread was started.
        return bUpdateNeeded;
    }

    //---------------------------------------------------------------
    // WORKER THREAD = TaskManagementEntry
    // Monitors ongoing status of management (e.g.,
    // determines if this instance needs to take ownership of the monitoring
    // thread due to a fault in another instance, etc.)
    //---------------------------------------------------------------
    protected void TaskManagementEntry()
    {
        // The management row's watchdog timeout, written when this thread creates that row; an
        // owner refreshes the row about every 5 seconds.
        const int WORKER_TIMEOUT_SECONDS = 30;
        // After 15 minutes without LastActiveTime being refreshed, TaskListInactive is raised
        // after each pass.
        TimeSpan INACTIVITY_HANDLE_TIMEOUT = TimeSpan.FromMinutes(15);

        // The first exception after a good pass is logged in full; repeats are logged at debug
        // level until a pass succeeds and resets this to false.
        bool     bFirstException = false;
        // False while competing for the management row, true while owning it; the catch drops back
        // to false.
        bool     bEnterWorkerLoop = false;
        // Identifies this thread's claim in the management row; a restarted management thread uses
        // a new GUID.
        Guid     threadGuid = Guid.NewGuid();
        LastActiveTime = DateTime.UtcNow;           // this keeps the task engine alive in the app container

        //
        // Main loop
        //
        log.DebugFormat("Management thread {0} beginning for \"{1}\"", threadGuid, ConnectionString);

        do     // while( !m_bShutdown )
        {
            try
            {
                using (TaskSqlProcessor proc = TaskSqlProcessor.CreateProcessor(ConnectionString))
                {
                    //
                    // NOTE: The following if/else actually enters (and should enter) if
                    //       we believe we're the managing thread.
                    //
                    if (bEnterWorkerLoop)
                    {
                        // Owner pass: heartbeat, handle tasks, then clean up, all in this one
                        // transaction.
                        var tableArgs = new { TABLE = typeof(_WebApp_BackgroundTask).GetTableName() };
                        SqlParameter threadGuidParam = DbExtensions.MakeSqlParameter("@threadGuid", threadGuid, ParameterDirection.Input);
                        SqlParameter rowsAffectedParam = DbExtensions.MakeSqlParameter("@rowsAffected", 0, ParameterDirection.Output);

                        const string sMANAGE_SQL = @"
UPDATE {TABLE}
SET LastActiveTime = GETUTCDATE()
WHERE (MethodName IS NULL) AND (ThreadGuid = @threadGuid);
SET @rowsAffected = @@ROWCOUNT;
";
                        proc.ExecuteSqlCommand(
                                StringEx.Format(sMANAGE_SQL, tableArgs),
                                threadGuidParam,
                                rowsAffectedParam
                            );

                        // Anything but one row means the claim was lost, for example taken over
                        // after this thread stalled past the timeout; the throw lands in the
                        // catch, which cancels every local task.
                        if (rowsAffectedParam.GetParamValue<int>() != 1) throw DebugHelp.NEW_EXCEPTION("Management thread {0} is no longer active!", threadGuid);

                        //
                        // Get the tasks performed by this thread
                        //
                        _WebApp_BackgroundTask[] taskInfos;
                        {
                            // PENDING and RUNNING tasks are started or checked and CANCELLING ones
                            // are stopped, all within this pass's transaction.
                            const string sQUERY_SQL = @"
SELECT {ALL}
FROM {TABLE}
WHERE (MethodName IS NOT NULL) AND
      ((Status = {PENDING}) OR (Status = {RUNNING}) OR (Status = {CANCELLING}))";

                            taskInfos = proc.SqlQueryEx<_WebApp_BackgroundTask>(StringEx.Format(StringEx.FormatOptions.ValidIdentifier, sQUERY_SQL, new
                            {
                                PENDING = (int)_WebApp_BackgroundTask.STATUS.PENDING,
                                RUNNING = (int)_WebApp_BackgroundTask.STATUS.RUNNING,
                                CANCELLING = (int)_WebApp_BackgroundTask.STATUS.CANCELLING
                            })).ToArray();

                            // Only passes that find work refresh LastActiveTime, so an idle engine
                            // drifts toward TaskListInactive.
                            if (taskInfos.Any())  LastActiveTime = DateTime.UtcNow;    // this keeps the task engine alive in the app container
                        }

                        foreach (_WebApp_BackgroundTask taskInfo in taskInfos)
                        {
                            if (taskInfo.Status == _WebApp_BackgroundTask.STATUS.CANCELLING)
                            {
                                //
                                // This thread should be quit in this case, which we do by just clobbering it.  Note that we could
                                // have some race conditions here so we still check for illegal states (which just indicate the
                                // thread already quit), but that it isn't the end of the world.
                                //
                                log.DebugFormat("Thread {0} aborting task \"{1}\" for \"{2}\"", threadGuid, taskInfo.MethodName, ConnectionString);

                                lock (m_ThreadMap)
                                {
                                    if (taskInfo.ThreadGuid != null)
                                    {
                                        TaskActiveThread taskThread;
                                        if (m_ThreadMap.TryGetValue(taskInfo.ThreadGuid.Value, out taskThread))
                                        {
                                            taskThread.m_CancellationToken.Cancel();  // tell it to go away, but don't block
                                            m_ThreadMap.Remove(taskInfo.ThreadGuid.Value);
                                        }
                                    }
                                }

                                // OK, we just handled the cancellation request (or we can't, so just fail the task.)
                                if (taskInfo.ThreadGuid == null || (DateTime.UtcNow - taskInfo.LastActiveTime) >= TimeSpan.FromHours(1))
                                {
                                    // For example, a CANCELLING row whose thread last wrote state
                                    // 20 minutes ago is left for that thread to finish; at 60
                                    // minutes or more, or with no ThreadGuid at all because it
                                    // never launched, it is marked FAILED with an
                                    // OperationCanceledException message.
                                    Exception exc = new OperationCanceledException();
                                    taskInfo.Status = _WebApp_BackgroundTask.STATUS.FAILED;
                                    taskInfo.ErrorMsg = exc.Message;
                                    taskInfo.ErrorDetail = exc.ToString();

                                    SqlParameter[] sqlParams =
                                    {
                                        DbExtensions.MakeSqlParameter("@taskID", taskInfo.TaskID, ParameterDirection.Input),
                                        DbExtensions.MakeSqlParameter("@status", (int)taskInfo.Status, ParameterDirection.Input),
                                        DbExtensions.MakeSqlParameter("@threadGuid", taskInfo.ThreadGuid, ParameterDirection.Input),
                                        DbExtensions.MakeSqlParameter("@errorMsg", taskInfo.ErrorMsg, ParameterDirection.Input),
                                        DbExtensions.MakeSqlParameter("@errorDetail", taskInfo.ErrorDetail, ParameterDirection.Input)
                                    };

                                    const string sFAIL_SQL = @"
DECLARE @lastActiveTime DATETIME = GETUTCDATE();

UPDATE {TABLE}
SET Status = @status, LastActiveTime = @lastActiveTime, EndTime = @lastActiveTime,
    ErrorMsg = @errorMsg, ErrorDetail = @errorDetail
WHERE (TaskID = @taskID)
  AND (((ThreadGuid IS NULL) AND (@threadGuid IS NULL)) OR
       ((ThreadGuid IS NOT NULL) AND (@threadGuid IS NOT NULL) AND (ThreadGuid = @threadGuid)))
";
                                    // The ThreadGuid condition is a NULL-aware equality, so the
                                    // row is failed only if it still holds the GUID read this
                                    // pass; unlike _EnsureTaskIsRunning, this update sets EndTime.
                                    proc.ExecuteSqlCommand(StringEx.Format(sFAIL_SQL, new { TABLE = typeof(_WebApp_BackgroundTask).GetTableName() }), sqlParams);
                                }
                            } else
                            {
                                // Launches or relaunches the task as needed and writes its new
                                // status and ThreadGuid in this same transaction.
                                _EnsureTaskIsRunning(proc, taskInfo);
                            }
                        }

                        //
                        // Clean up old tasks that have long since completed
                        //
                        {
                            // DATEDIFF(DAY) counts midnight boundaries crossed, so a row goes once
                            // eight have passed since LastActiveTime, which can be only just over
                            // seven days after a late-evening last activity. The management row,
                            // RUNNING once claimed, is not matched.
                            const string sCLEANUP_SQL = @"
DELETE FROM {TABLE}
WHERE ((Status = {SUCCEEDED}) OR (Status = {FAILED}) OR (Status = {CANCELLING})) AND
      (DATEDIFF(DAY, LastActiveTime, GETUTCDATE()) > 7);
";
                            proc.ExecuteSqlCommand(StringEx.Format(sCLEANUP_SQL, new
                            {
                                TABLE = typeof(_WebApp_BackgroundTask).GetTableName(),
                                SUCCEEDED = (int)_WebApp_BackgroundTask.STATUS.SUCCEEDED,
                                FAILED = (int)_WebApp_BackgroundTask.STATUS.FAILED,
                                CANCELLING = (int)_WebApp_BackgroundTask.STATUS.CANCELLING
                            }));
                        }

                    } else
                    {
                        //
                        // Check to see if we should enter the worker loop. We want to enter this loop if no management thread is active
                        // or if the previous management thread has become unresponsive (which we interpret as watchdog timeout).
                        //

                        bool bStartManaging = false;

                        //
                        // Get process information
                        //
                        _WebApp_BackgroundTask mgrTask = proc.SqlQueryEx<_WebApp_BackgroundTask>(@"SELECT {ALL} FROM {TABLE} WHERE MethodName IS NULL").SingleOrDefault();
                        // SingleOrDefault throws when more than one management row exists, which
                        // takes the catch path like any other error.
                        if (mgrTask == null)
                        {
                            log.InfoFormat("Thread {0} adding a new management task for \"{1}\"", threadGuid, ConnectionString);

                            //
                            // If this is the first time, we make a management task to denote that the management thread is active.  It
                            // will stay around for the lifetime of the application.
                            // 
                            mgrTask = _AddTask(proc, null, WORKER_TIMEOUT_SECONDS);
                            // Creating the row counts as claiming it; the update below then writes
                            // this thread's GUID and RUNNING.
                            bStartManaging = true;
                        }

                        //
                        // Determine whether the prior one has died.
                        // NOTE: This code can take over the task if it has become inactive for too long.
                        //

                        if (!bStartManaging)
                        {
                            // A NULL ThreadGuid means the last owner released the row; a timed-out
                            // one means the owner stopped refreshing it. A live claim by another
                            // engine leaves this thread waiting 30 seconds before checking again.
                            if (mgrTask.ThreadGuid == null || mgrTask.IsTimedOut)
                            {
                                if (mgrTask.ThreadGuid == null) log.InfoFormat("Thread {0} starting management for \"{1}\"", threadGuid, ConnectionString);
                                else log.InfoFormat("Thread {0} taking over management for thread {1} on \"{2}\" due to timeout (inactive for {3} seconds)", threadGuid, mgrTask.ThreadGuid, ConnectionString, mgrTask.InactiveSeconds);
                                bStartManaging = true;
                            }
                        }

                        //
                        // Update the DB
                        // 
                        if (bStartManaging)
                        {
                            var tableArgs = new { TABLE = typeof(_WebApp_BackgroundTask).GetTableName() };
                            const string sMANAGE_SQL = @"
DECLARE @now DATETIME = GETUTCDATE();
UPDATE {TABLE}
SET Status = @status, ThreadGuid = @threadGuid, LastActiveTime = @now, StartTime = ISNULL(StartTime, @now)
WHERE MethodName IS NULL;
";
                            SqlParameter statusParam = DbExtensions.MakeSqlParameter("@status", (int)_WebApp_BackgroundTask.STATUS.RUNNING, ParameterDirection.Input);
                            SqlParameter threadGuidParam = DbExtensions.MakeSqlParameter("@threadGuid", threadGuid, ParameterDirection.Input);

                            // Check and claim run in the same locked transaction, so a second
                            // engine's check waits until this claim commits and then sees it; the
                            // row stays RUNNING after a later release, since only ThreadGuid is
                            // cleared.
                            proc.ExecuteSqlCommand(StringEx.Format(sMANAGE_SQL, tableArgs), statusParam, threadGuidParam);

                            LastActiveTime = DateTime.UtcNow;    // this keeps the task engine alive in the app container
                            bEnterWorkerLoop = true;
                        }
                    }

                    // Commit makes the heartbeat, launches and claim visible together; an
                    // exception skips it.
                    proc.Commit();
                }

                // Raised on the management thread itself, so a handler that blocks delays the next
                // pass.
                if (TaskListInactive != null && (DateTime.UtcNow - LastActiveTime) > INACTIVITY_HANDLE_TIMEOUT) TaskListInactive(this);

                bFirstException = false;    // if we made it here, it means we recovered from a previous exception
            } catch (Exception exc)
            {
                if (bFirstException)
                    log.DebugFormat("Task management thread {0} caught exception: {1}", threadGuid, exc);
                else
                    log.SqlException(exc, "Task management thread {0} caught exception", threadGuid);

                bFirstException = true;

                // A lost claim or any database error cancels every local task, releases the row if
                // this thread still holds it, and returns to competing.
                AbortAll();
                DeactivateManagementThread(threadGuid);

                // Owners then wait 5 seconds between passes and competitors 30, unless the event
                // is set.
                bEnterWorkerLoop = false;
            }

            // LOW-PRIORITY-WAIT: Check back in a while to see if any tasks have hung
            m_CheckStatusEvent.WaitOne(bEnterWorkerLoop ? 5000 : 30000);
        } while (!m_bShutdown && !m_bShutdownAll);

        //
        // Clean up
        //
        log.DebugFormat("TaskEngine: Preparing task management thread {0} for exit\n", threadGuid);
        // The exit path repeats the error path, then clears m_ManagementThread under the map lock
        // so a later Kick starts a fresh thread.
        AbortAll();
        DeactivateManagementThread(threadGuid);

        lock (m_ThreadMap)
        {
            m_ManagementThread = null;
            log.InfoFormat("TaskEngine: task management thread {0} exit\n", threadGuid);
        }
    }

    /// <summary>
    /// Runs on the task thread: calls the method, records SUCCEEDED or FAILED, writes that to the
    /// row only if the row still carries this run's ThreadGuid, then leaves the map, so a
    /// superseded run cannot overwrite a newer run's outcome.
    /// </summary>
    protected void UserTaskEntry(TaskThreadParams threadParams)
    {
        try
        {
            // The callbacks close over threadParams, so every state access goes through its
            // ThreadGuid checks; the struct itself is copied into the method.
            TaskParams _taskParams =
                    new TaskParams()
                    {
                        Flags = threadParams.Flags,

                        ConnectionString = this.ConnectionString,
                        TaskID = threadParams.TaskInfo.TaskID,

                        RegisterDbConnection = dbConn => threadParams.RegisterDbConnection(dbConn),
                        GetSettings = () => threadParams.GetSettings(this.ConnectionString),
                        GetStatus = () => threadParams.GetStatus(this.ConnectionString),
                        SetStatus = newStatus => threadParams.SetStatus(this.ConnectionString, newStatus),

                        CancellationToken = threadParams.CancellationToken
                    };

            //
            // Call the function
            //
            threadParams.Method(_taskParams);

            //
            // No errors basically means the method we called finished its business
            //
            threadParams.TaskInfo.Status = _WebApp_BackgroundTask.STATUS.SUCCEEDED;
        } catch (Exception exc)
        {
            log.StdException(exc, null);

            // Any exception, including one from the token or from a state call that lost its
            // ThreadGuid, records FAILED with the message and full exception text.
            threadParams.TaskInfo.Status = _WebApp_BackgroundTask.STATUS.FAILED;
            threadParams.TaskInfo.ErrorMsg = exc.Message;
            threadParams.TaskInfo.ErrorDetail = exc.ToString();
        }

        try
        {
            //
            // Update the DB to reflect the change (NOTE: The management control thread will delete the row once it detects this state and is ready to clean up)
            //

            using (TaskSqlProcessor proc = TaskSqlProcessor.CreateProcessor(ConnectionString))
            {
                SqlParameter[] sqlParams =
                {
                    DbExtensions.MakeSqlParameter("@taskID", threadParams.TaskInfo.TaskID, ParameterDirection.Input),
                    DbExtensions.MakeSqlParameter("@status", (int)threadParams.TaskInfo.Status, ParameterDirection.Input),
                    DbExtensions.MakeSqlParameter("@threadGuid", threadParams.TaskInfo.ThreadGuid, ParameterDirection.Input),
                    DbExtensions.MakeSqlParameter("@errorMsg", threadParams.TaskInfo.ErrorMsg, ParameterDirection.Input),
                    DbExtensions.MakeSqlParameter("@errorDetail", threadParams.TaskInfo.ErrorDetail, ParameterDirection.Input)
                };

                const string sMANAGE_SQL = @"
DECLARE @lastActiveTime DATETIME = GETUTCDATE();

UPDATE {TABLE}
SET Status = @status, LastActiveTime = @lastActiveTime, EndTime = @lastActiveTime,
    ErrorMsg = @errorMsg, ErrorDetail = @errorDetail
WHERE (TaskID = @taskID) AND (ThreadGuid = @threadGuid)
";
                // Guarded by ThreadGuid: after a relaunch or deletion zero rows change and no
                // error is raised, while a CANCELLING row that still carries this GUID gets the
                // final status.
                proc.ExecuteSqlCommand(StringEx.Format(sMANAGE_SQL, new { TABLE = typeof(_WebApp_BackgroundTask).GetTableName() }), sqlParams);

                proc.Commit();
            }
        } catch (Exception exc)
        {
            // Failure to save is only logged; the row stays RUNNING or CANCELLING for the
            // management thread to handle later.
            log.ErrorFormat("Unable to save the final task {0} state!", threadParams.TaskInfo.TaskID);
            log.SqlException(exc, null);
        }

        // The finished thread leaves the map only after its final state is written, so a pass in
        // between still finds it and doesn't relaunch the task.
        lock (m_ThreadMap)
        {
            // ThreadGuid was set before this thread started; the Remove does nothing when a cancel
            // or AbortAll already took the entry.
            m_ThreadMap.Remove(threadParams.TaskInfo.ThreadGuid.Value);
        }
    }

    /// <summary>
    /// Overwrites one XML state column with the text of newState, with no merge and no ThreadGuid
    /// or status check, unlike SetStateStr; newState must not be null, since ToString is called
    /// before the query.
    /// </summary>
    protected void WriteTaskUserState(long taskID, string fieldName, XElement newState)
    {
        using (TaskSqlProcessor proc = TaskSqlProcessor.CreateProcessor(ConnectionString))
        {
            SqlParameter rowsAffectedParam = DbExtensions.MakeSqlParameter("@rowsAffected", 0, ParameterDirection.Output);

            SqlParameter[] sqlParams =
            {
                DbExtensions.MakeSqlParameter("@taskID", taskID, ParameterDirection.Input),
                DbExtensions.MakeSqlParameter("@userStateStr", newState.ToString(), ParameterDirection.Input),
                rowsAffectedParam
            };

            const string sQUERY = @"
UPDATE {TABLE}
SET {FieldName}Str = @userStateStr
WHERE (TaskID = @taskID);
SET @rowsAffected = @@ROWCOUNT;
";
            // The update runs through SqlQuery and its row count is read from the output parameter
            // afterwards; zero rows throws before Commit.
            proc.SqlQuery<string>(StringEx.Format(sQUERY, new { TABLE = typeof(_WebApp_BackgroundTask).GetTableName(), FieldName = fieldName }), sqlParams).SingleOrDefault();
            if (rowsAffectedParam.GetParamValue<int>() == 0) throw DebugHelp.NEW_EXCEPTION("Task with ID {0} not found!", taskID);

            proc.Commit();
        }
    }
}       // class TaskEngine

}       // namespace CmnWebAppExt
