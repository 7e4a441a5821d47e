/*
 * Maps one row of the task table, which SqlProcessor.SqlQueryEx fills by matching column and
 * property names. The XML settings and status are stored as text and parsed again on every read of
 * UserSettings or UserStatus. A change made to an element returned from them is therefore lost
 * unless that element is assigned back.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;

namespace CmnWebAppExt
{
/// <summary>One row of the task table; the row whose MethodName is NULL belongs to the management thread.</summary>
public class _WebApp_BackgroundTask
{
    /// <summary>
    /// The Status column holds these numbers, and DbExtensions.ConvertValue turns the stored int
    /// back into STATUS through Enum.ToObject.
    /// </summary>
    public enum STATUS
    {
        PENDING     = 0,
        RUNNING     = 1,
        SUCCEEDED   = 2,
        FAILED      = 3,
        CANCELLING  = 4
    }

    public long         TaskID { get; set; }
    public string       MethodName { get; set; }
    public STATUS       Status { get; set; }
    public Guid?        ThreadGuid { get; set; }
    public int          WatchdogTimeoutSeconds { get; set; }     // 0 means no watchdog
    public DateTime     InitiationTime { get; set; }             // UTC
    public DateTime     LastActiveTime { get; set; }             // UTC
    public DateTime?    StartTime { get; set; }
    public DateTime?    EndTime { get; set; }
    public string       ErrorMsg { get; set; }
    public string       ErrorDetail { get; set; }
    public string       UserSettingsStr { get; set; }
    public string       UserStatusStr { get; set; }

    /// <summary>
    /// NotMapped keeps this property out of the {ALL} column list in SqlQueryEx, so only
    /// UserSettingsStr is read from the table.
    /// </summary>
    [NotMapped]
    public XElement     UserSettings
    {
        get { return (UserSettingsStr == null) ? null : XElement.Parse(UserSettingsStr); }
        set { UserSettingsStr = value?.ToString(); }
    }

    [NotMapped]
    public XElement     UserStatus
    {
        get { return (UserStatusStr == null) ? null : XElement.Parse(UserStatusStr); }
        set { UserStatusStr = value?.ToString(); }
    }

    public double       InactiveSeconds
    {
        // LastActiveTime is compared with UtcNow, so a local time stored there would shift the
        // result by the UTC offset.
        get { return (DateTime.UtcNow - LastActiveTime).TotalSeconds; }
    }

    public bool         IsTimedOut
    {
        // For example, with a 60-second timeout and LastActiveTime 90 seconds ago this gives true,
        // while a timeout of 0 gives false however long the task has been idle.
        get { return WatchdogTimeoutSeconds > 0 && InactiveSeconds > WatchdogTimeoutSeconds; }
    }
}
}
