/*
 * Creates and checks activation keys tied to a hardware identifier, keeps the licence record in a
 * license.key file in the application's start folder, and keeps the trial start time in the
 * current user's registry. GenerateActivationKey turns a hardware id, a duration and a fixed
 * secret into a 12-hex-digit key. RegisterLicense rebuilds that key from GetHardwareId and the
 * chosen duration, and on a match writes an "expiry|key" record through SimpleEncryptor.Encrypt.
 * IsLicensed and GetExpiryDate read the record back through SimpleEncryptor.Decrypt. StartTrial
 * records the first-run time once, and IsTrialStarted and GetTrialDaysRemaining read it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management; // لجلب بصمة الأجهزة الفيزيائية

namespace BACKUP
{
    public static partial class LicenseManager
    {
        /// <summary>
        /// RegisterLicense writes this one path and both readers read it, so moving the file
        /// changes where all three look.
        /// </summary>
        private static string LicenseFilePath = Path.Combine(Application.StartupPath, "license.key");

        // --- الإعدادات الثابتة والمشددة للتطبيق (يجب أن تطابق مفتاح موظفي المبيعات المشفر) ---
        private const string MasterSecretKey = "YOUR_MASTER_SECRET_KEY";
        /// <summary>
        /// Stored in place of a date for lifetime licences; readers compare the stored value to it
        /// exactly, and RegisterLicense always writes it in this uppercase form.
        /// </summary>
        private const string PerpetualLicenseTag = "PERPETUAL";
        private const string RegistryPath = @"SOFTWARE\BackupSystemPro\License";
        private const string TrialStartDateKey = "InstallDate";
        /// <summary>
        /// Used only by GetTrialDaysRemaining; the near-expiry window in IsLicensed is a separate
        /// literal 7.
        /// </summary>
        private const int TrialPeriodDays = 7; // 7 أيام تجربة مجانية

        // ==========================================
        // [1] مولد المفاتيح واستلام البصمة العائمة للمبيعات
        // ==========================================

        public static string GenerateActivationKey(string hardwareId, string duration)
        {
            // Trimming and uppercasing make ids that differ only in case or outer spaces give the
            // same key; duration is uppercased but not trimmed, so "perpetual" and "PERPETUAL"
            // hash alike.
            hardwareId = hardwareId.Trim().ToUpper();
            string rawKey = hardwareId + duration.ToUpper() + MasterSecretKey;

            using (MD5 md5 = MD5.Create())
            {
                byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(rawKey));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("X2"));
                }
                // MD5 gives 16 bytes, which become 32 hex characters; only the first 12 are kept
                // and grouped in fours, so hex starting "0A1B2C3D4E5F" gives "0A1B-2C3D-4E5F".
                string raw12 = sb.ToString().Substring(0, 12);
                return $"{raw12.Substring(0, 4)}-{raw12.Substring(4, 4)}-{raw12.Substring(8, 4)}";
            }
        }

        // ==========================================
        // [2] فحص حالة الترخيص النهائية (باقية في الملف أو التجربة في السجل)
        // ==========================================
        /// <summary>
        /// القيم: 
        /// 0 = مرخص ساري المفعول
        /// 1 = هذا هو الإصدار التجريبي (لم يتم تسجيل أي شيء بعد)
        /// 2 = ملف التفعيل معطوب
        /// 3 = الرخصة انتهت صلاحيتها تماماً
        /// 4 = الرخصة توشك على الانتهاء خلال 7 أيام (لإظهار الإشعار الذكي)
        /// </summary>
        public static int IsLicensed()
        {
            // A missing file means nothing has been registered yet; the trial state in the
            // registry is not consulted here.
            if (!File.Exists(LicenseFilePath))
            {
                return 1; // إظهار الشاشة الترحيبية والترويجية عند أول تشغيل
            }

            try
            {
                string encrypted = File.ReadAllText(LicenseFilePath).Trim();
                string decrypted = SimpleEncryptor.Decrypt(encrypted);
                string[] parts = decrypted.Split('|');

                // The record must be exactly "expiry|key"; the key half is not checked again here.
                if (parts.Length != 2) return 2;

                string expiryDatePart = parts[0];

                // رخصة مدى الحياة
                if (expiryDatePart == PerpetualLicenseTag)
                {
                    return 0;
                }

                // Parsing uses the current culture, while RegisterLicense writes "yyyy-MM-dd".
                if (DateTime.TryParse(expiryDatePart, out DateTime expiryDate))
                {
                    // The expiry parses to midnight and is compared with the current time, so the
                    // licence counts as expired from the start of its expiry day; with a 30-day
                    // key, at noon on the day of registration daysLeft is 29.5 and the result is
                    // 0.
                    TimeSpan diff = expiryDate - DateTime.Now;
                    double daysLeft = diff.TotalDays;

                    if (daysLeft < 0)
                    {
                        return 3; // منتهية
                    }
                    else if (daysLeft <= 7)
                    {
                        return 4; // توشك على الانتهاء
                    }
                    else
                    {
                        return 0; // سارية
                    }
                }
                // Reached when the date part is neither the perpetual tag nor a parsable date.
                return 2;
            }
            catch
            {
                return 2;
            }
        }

        /// <summary>
        /// Returns display text rather than a status code, and returns the date even when it has
        /// already passed.
        /// </summary>
        public static string GetExpiryDate()
        {
            if (!File.Exists(LicenseFilePath))
            {
                return "غير مرخص";
            }
            try
            {
                string encrypted = File.ReadAllText(LicenseFilePath).Trim();
                string decrypted = SimpleEncryptor.Decrypt(encrypted);
                string[] parts = decrypted.Split('|');

                if (parts.Length == 2)
                {
                    string expiryDatePart = parts[0];
                    if (expiryDatePart == PerpetualLicenseTag)
                    {
                        return "مدى الحياة";
                    }
                    if (DateTime.TryParse(expiryDatePart, out DateTime expiryDate))
                    {
                        return expiryDate.ToShortDateString();
                    }
                }
            }
            catch { }
            // Reached when decryption throws, the record does not have two parts, or the date does
            // not parse.
            return "غير محدد";
        }

        // ==========================================
        // [3] تسجيل الرخصة من قبل العميل
        // ==========================================

        public static bool RegisterLicense(string keyInput_duration)
        {
            // Input has the form "KEY_DURATION", such as "0A1B-2C3D-4E5F_30"; the key uses
            // hyphens, so any extra underscore makes more than two parts and the input is
            // rejected.
            string[] mainParts = keyInput_duration.Trim().Split('_');
            if (mainParts.Length != 2) return false;

            string submittedKeyToken = mainParts[0];
            string chosenDuration = mainParts[1];
            
            // احسب بصمة الجهاز ديناميكياً داخل جهاز العميل الحالي
            string currentHardwareId = GetHardwareId();

            // احسب بصمة المفتاح توقعاً للتحقق
            string expectedKeyToken = GenerateActivationKey(currentHardwareId, chosenDuration);

            // Both sides are uppercased, so the comparison ignores case; the submitted key is also
            // trimmed.
            if (submittedKeyToken.Trim().ToUpper() != expectedKeyToken.ToUpper())
            {
                return false; // المفتاح لا يطابق هذا الجهاز! طرد فوري
            }

            string expiryPart;
            // The duration is either the perpetual tag in any case or a whole number of days.
            if (chosenDuration.ToUpper() == PerpetualLicenseTag)
            {
                expiryPart = PerpetualLicenseTag;
            }
            else if (int.TryParse(chosenDuration, out int daysToAdd))
            {
                // Counts from today's date at midnight; "30" registered on any day gives an expiry
                // 30 calendar days later, written as yyyy-MM-dd.
                DateTime calculatedExpiry = DateTime.Now.Date.AddDays(daysToAdd);
                expiryPart = calculatedExpiry.ToString("yyyy-MM-dd");
            }
            else
            {
                return false;
            }

            string plainData = expiryPart + "|" + submittedKeyToken.Trim();
            string encryptedData = SimpleEncryptor.Encrypt(plainData);
            // Replaces any existing licence file; write errors are not caught here and reach the
            // caller.
            File.WriteAllText(LicenseFilePath, encryptedData);
            return true;
        }

        // ==========================================
        // [4] نظام التجربة الآمن بـ 7 أيام (مسجل في قاعدة بيانات ويندوز الداخلية)
        // ==========================================

        /// <summary>
        /// تسجيل تاريخ أول تشغيل للبرنامج في سجل ويندوز أول مرة فقط
        /// </summary>
        public static void StartTrial()
        {
            try
            {
                // CreateSubKey opens the key if it already exists, so this works on first and
                // later runs.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    // Only the first call stores a value, so later calls never restart the trial.
                    if (key.GetValue(TrialStartDateKey) == null)
                    {
                        // Stores local-time ticks as a QWord, which GetTrialDaysRemaining later
                        // casts straight back to long.
                        key.SetValue(TrialStartDateKey, DateTime.Now.Ticks, RegistryValueKind.QWord);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// هل بدأنا تشغيل التجربة مسبقاً؟
        /// </summary>
        public static bool IsTrialStarted()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    // OpenSubKey gives null when the key does not exist, and the null-conditional
                    // turns that into false.
                    return key?.GetValue(TrialStartDateKey) != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// حساب عدد الأيام المتبقية من أصل 7 أيام تجربة
        /// </summary>
        public static int GetTrialDaysRemaining()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        object regTicks = key.GetValue(TrialStartDateKey);
                        if (regTicks != null)
                        {
                            long startTicks = (long)regTicks;
                            DateTime startDate = new DateTime(startTicks);
                            TimeSpan span = DateTime.Now - startDate;
                            // TotalDays is truncated, so a trial started 2.9 days ago gives 7 - 2
                            // = 5 days left.
                            int daysLeft = TrialPeriodDays - (int)span.TotalDays;
                            // Negative results are clamped, so an expired trial gives 0.
                            return Math.Max(0, daysLeft);
                        }
                    }
                }
            }
            catch { }
            // Also returned when no start time is recorded, so 0 alone does not show whether a
            // trial ever began; IsTrialStarted tells those cases apart.
            return 0;
        }
    }
}
