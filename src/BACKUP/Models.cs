/*
 * Defines the settings tree and the record types the application reads and writes, with
 * System.Text.Json attributes controlling what is stored. AppConfig is the root; each section is
 * created with defaults, so a new instance is fully usable without any loading step. Backup
 * sources live only in Backup.SourcePaths, and AppConfig.Sources is an unstored alias for that
 * list. LocalFileInfo and BackupHistory hold per-file and per-run data, and BackupHistory works
 * out its success flag and readable size from the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BACKUP
{
    public class AppConfig
    {
        /// <summary>
        /// Google Drive is the storage used until another provider is chosen.
        /// </summary>
        public StorageProviderKind ActiveStorage { get; set; } = StorageProviderKind.GoogleDrive;
        public GoogleDriveConfig GoogleDrive { get; set; } = new GoogleDriveConfig();
        public BackupConfig Backup { get; set; } = new BackupConfig();
        public BackupSchedulerConfig Scheduler { get; set; } = new BackupSchedulerConfig();

        /// <summary>
        /// Get and set both go to Backup.SourcePaths; JsonIgnore keeps the same list from being
        /// written twice, and assigning Sources replaces the list inside Backup.
        /// </summary>
        [JsonIgnore]
        public List<BackupSource> Sources { get => Backup.SourcePaths; set => Backup.SourcePaths = value; }
        
        public WhatsAppConfig WhatsApp { get; set; } = new WhatsAppConfig();
        public EmailConfig Email { get; set; } = new EmailConfig();
        public SmsConfig Sms { get; set; } = new SmsConfig();
        public RetentionConfig Retention { get; set; } = new RetentionConfig();
        public BackblazeB2Config Backblaze { get; set; } = new BackblazeB2Config();
        public DropboxConfig Dropbox { get; set; } = new DropboxConfig();
    }

    public class GoogleDriveConfig
    {
        public bool IsConfigured { get; set; }
        public string ClientSecretFile { get; set; } = "client_secret.json";
        public string BackupFolderId { get; set; } = "";
        public string BackupFolderName { get; set; } = "DriveBackupSystem_Backups";
        /// <summary>
        /// DateTime.MinValue serves as "never configured".
        /// </summary>
        public DateTime LastConfigured { get; set; } = DateTime.MinValue;
        public string DefaultBackupFolder { get; set; } = "Backup_System";
    }

    public class BackupConfig
    {
        public string BackupNamePrefix { get; set; } = "AutoBackup";
        public string BackupName { get; set; } = "AutoBackup";
        public bool RunAtStartup { get; set; } = true;
        /// <summary>
        /// Starts as an empty list, so sources can be added without a null check.
        /// </summary>
        public List<BackupSource> SourcePaths { get; set; } = new List<BackupSource>();
    }

    public class BackupSource
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
        /// <summary>
        /// Overwrite is the default for files that already exist at the target.
        /// </summary>
        public DuplicateAction ActionOnDuplicate { get; set; } = DuplicateAction.Overwrite;
        public bool SyncModifiedFiles { get; set; } = true;
        public bool CompressFiles { get; set; } = false;
        /// <summary>
        /// "*.*" matches every file name.
        /// </summary>
        public string AllowedExtensions { get; set; } = "*.*";
        public string DriveFolderId { get; set; } = "";
        public int IgnoreOlderThanDays { get; set; } = 0;
        public bool SendEmailNotification { get; set; } = false;
        public bool SendWhatsAppNotification { get; set; } = false;
        public bool SendSmsNotification { get; set; } = false;
        public bool SendWebNotification { get; set; } = false;
        public bool IsCritical { get; set; } = false;
        /// <summary>
        /// Paired with the nullable Schedule below; a source may carry its own schedule object or
        /// none.
        /// </summary>
        public bool UseGlobalSchedule { get; set; } = true;
        public BackupSchedulerConfig? Schedule { get; set; }
    }

    public class BackupSchedulerConfig
    {
        public bool IsEnabled { get; set; } = false;
        public int IntervalHours { get; set; } = 24;
        /// <summary>
        /// Both run times start at DateTime.MinValue, meaning no run has been recorded or planned.
        /// </summary>
        public DateTime LastRun { get; set; } = DateTime.MinValue;
        public DateTime NextRun { get; set; } = DateTime.MinValue;
        public BackupFrequency Frequency { get; set; } = BackupFrequency.Daily;
        public bool RunOnWeekends { get; set; } = true;
        public int MaxBackups { get; set; } = 100;
        public bool NotifyOnCompletion { get; set; } = true;

        public ScheduleMode Mode { get; set; } = ScheduleMode.Interval;
        /// <summary>
        /// Kept as an "HH:mm" string rather than a TimeSpan.
        /// </summary>
        public string TimeOfDay { get; set; } = "02:00";
        /// <summary>
        /// Day numbers 0 through 4 by default.
        /// </summary>
        public int[] WeekDays { get; set; } = new int[] { 0, 1, 2, 3, 4 };
        public int DayOfMonth { get; set; } = 1;
    }

    public class WhatsAppConfig
    {
        public string PhoneNumber { get; set; } = "";
        public string ApiBaseUrl { get; set; } = "http://localhost:3000"; 
        /// <summary>
        /// ApiBaseUrl and ServicePort default to the same port but are separate values; changing
        /// one does not update the other.
        /// </summary>
        public int ServicePort { get; set; } = 3000; 
        public bool SendBackupNotifications { get; set; } = true;
        public bool KeepSessionAlive { get; set; } = true;
        /// <summary>
        /// Set to the time the object is constructed, including before deserialization fills it in.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.Now;
        public List<string> Recipients { get; set; } = new List<string>();
    }

    public class SmsConfig
    {
        public SmsProvider ActiveProvider { get; set; } = SmsProvider.None;
        public bool SendBackupNotifications { get; set; } = true;
        public List<string> Recipients { get; set; } = new List<string>();
        /// <summary>
        /// Credentials are held per provider under a string key, so several providers can keep
        /// settings while only ActiveProvider is used.
        /// </summary>
        public Dictionary<string, SmsProviderCredentials> Providers { get; set; } = new Dictionary<string, SmsProviderCredentials>();
    }

    public class RetentionConfig
    {
        public bool IsEnabled { get; set; } = false;
        /// <summary>
        /// The limits are nullable; null means that limit has no value, as MaxTotalSizeMB and
        /// MinFreeDriveSpacePercent do by default.
        /// </summary>
        public int? MaxAgeDays { get; set; } = 90;
        public int? MaxVersionsPerFile { get; set; } = 30;
        public long? MaxTotalSizeMB { get; set; } = null;
        public int ProtectedRecentVersions { get; set; } = 5;
        public int? MinFreeDriveSpacePercent { get; set; } = null;
        public int MinSafeCopiesBeforeDelete { get; set; } = 3;
        public int QuarantineDays { get; set; } = 7;
        public bool UseQuarantine { get; set; } = true;
        public bool DryRun { get; set; } = false;

        /// <summary>
        /// Worked out from QuarantineDays and never stored; the default 7 days gives 168 hours.
        /// </summary>
        [JsonIgnore]
        public int QuarantineGraceHours => QuarantineDays * 24;
    }

    public class LocalFileInfo
    {
        public int Id { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime LastBackup { get; set; } = DateTime.MinValue;
        public bool IsBackedUp { get; set; } = false;
        public string BackupFileId { get; set; } = string.Empty;
        public string Status { get; set; } = "لم يتم";
    }

    public class BackupHistory
    {
        public int Id { get; set; }
        public DateTime Date { get; set; } = DateTime.Now;
        public string Status { get; set; } = "غير معروف";
        public string FileName { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public string FileId { get; set; } = string.Empty;
        public string Provider { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public int WebNotify { get; set; } = 0;

        /// <summary>The source's name; history rows do not store it, so it stays null.</summary>
        public string PathName { get; set; }
        /// <summary>
        /// True when Status contains either success marker; the default status contains neither, so
        /// a new record reads as not successful.
        /// </summary>
        public bool Success => Status.Contains("نجاح") || Status.Contains("✅");
        /// <summary>
        /// Formatting is delegated to BackupManager.FormatFileSize.
        /// </summary>
        public string SizeHuman => BackupManager.FormatFileSize(FileSize);
    }
}
