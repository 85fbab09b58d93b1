/*
 * Declares the enumerations for backup scheduling, file sync state, duplicate handling, log levels
 * and SMS provider choice. None of them holds any logic.
 */
namespace BACKUP
{
    public enum BackupFrequency
    {
        /// <summary>
        /// Each value is the period's length in hours: 168 is 7 × 24, and 720 is 30 × 24, so a
        /// month counts as thirty days.
        /// </summary>
        Hourly = 1,
        Daily = 24,
        Weekly = 168,
        Monthly = 720
    }

    public enum BackupStatus
    {
        Synced = 0,
        Modified = 1,
        Pending = 2,
        Error = 3,
        NotTracked = 4
    }

    public enum DuplicateAction
    {
        Skip = 0,
        Overwrite = 1,
        CreateNew = 2
    }

    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Error = 2
    }

    public enum ScheduleMode
    {
        Manual = 0,
        Interval = 1,
        DailyAt = 2,
        Weekly = 3,
        Monthly = 4
    }

    public enum SmsProvider
    {
        None = 0,
        Unifonic = 1,
        Msegat = 2,
        FourJawaly = 3,
        MobilyWebSMS = 4,
        Twilio = 5,
        GenericHttp = 6
    }
}
