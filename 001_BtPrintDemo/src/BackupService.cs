/*
 * Builds zip backups of the app's data and images folders plus a database snapshot, and restores
 * them. CreateBackupBytes and CreateBackupFile write the same layout: an info text entry, data
 * files except the live database and license files, the database copy from AddDatabaseEntry, then
 * images. AutoBackupIfDue, CreateAutoBackup and PruneAuto keep dated auto copies in BackupDir,
 * with schedule and outcome stored through Store keys. RestoreStream extracts and checks an
 * archive in a temp folder, saves a before-restore copy, swaps the folders in with rollback on
 * failure, and keeps the current license file. All archive creation and restore run under one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BtPrintDemo
{
    internal static class BackupService
    {
        /// <summary>
        /// Serializes backup creation and restore. RestoreStream calls CreateBackupFile while
        /// already holding it, which works because a C# lock can be re-entered by the same thread.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// PruneAuto keeps at most this many auto-backup files, newest by last write time.
        /// </summary>
        private const int MaxAutoFiles = 7;
        /// <summary>
        /// Auto-backup files whose write date is older than this many days, counting today, are
        /// deleted by PruneAuto.
        /// </summary>
        private const int AutoRetentionDays = 7;

        /// <summary>
        /// The folder is created on every read, so callers can write into it at once.
        /// </summary>
        public static string BackupDir
        {
            get
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backups");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// On the first call, before the marker key is set, any stored value is overwritten with 1
        /// day and the marker is set. After that the stored value is used only if it parses and is
        /// one of 0, 1, 3, 7, 15 or 30; anything else reads as 1. 0 means auto backup is off.
        /// </summary>
        public static int AutoDays()
        {
            string marker = Store.Get("BACKUP_DAILY_DEFAULT_V1", "0");
            if (marker != "1")
            {
                Store.Set("BACKUP_AUTO_DAYS", "1");
                Store.Set("BACKUP_DAILY_DEFAULT_V1", "1");
                return 1;
            }
            int days;
            if (!int.TryParse(Store.Get("BACKUP_AUTO_DAYS", "1"), out days)) days = 1;
            if (days != 0 && days != 1 && days != 3 && days != 7 && days != 15 && days != 30) days = 1;
            return days;
        }

        /// <summary>
        /// Applies the same allowed set as AutoDays, so for example 5 is stored as 1. It also sets
        /// the marker so the next AutoDays call does not reset the value to 1.
        /// </summary>
        public static void SetAutoDays(int days)
        {
            if (days != 0 && days != 1 && days != 3 && days != 7 && days != 15 && days != 30) days = 1;
            Store.Set("BACKUP_AUTO_DAYS", days.ToString(CultureInfo.InvariantCulture));
            Store.Set("BACKUP_DAILY_DEFAULT_V1", "1");
        }

        /// <summary>
        /// Returns the current schedule, last results and limits, keyed by name. Reading it can
        /// write to Store, because it goes through AutoDays.
        /// </summary>
        public static Dictionary<string, object> State()
        {
            var dict = new Dictionary<string, object>();
            dict["autoDays"] = AutoDays();
            dict["lastAuto"] = Store.Get("BACKUP_LAST_AUTO", "");
            dict["lastAutoFile"] = Store.Get("BACKUP_LAST_AUTO_FILE", "");
            dict["lastManual"] = Store.Get("BACKUP_LAST_MANUAL", "");
            dict["lastResult"] = Store.Get("BACKUP_LAST_RESULT", "");
            dict["directory"] = BackupDir;
            dict["retentionDays"] = AutoRetentionDays;
            dict["maxAutoFiles"] = MaxAutoFiles;
            return dict;
        }

        /// <summary>
        /// Builds the same archive as CreateBackupFile but in memory. The archive is opened with
        /// leaveOpen so the MemoryStream stays usable. ToArray is called only after the archive's
        /// using block ends, since the zip central directory is written on dispose.
        /// </summary>
        public static byte[] CreateBackupBytes()
        {
            lock (Gate)
            {
                using (var ms = new MemoryStream())
                {
                    using (var za = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        var entry = za.CreateEntry("backup-info.txt", CompressionLevel.Optimal);
                        using (var sw = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                        {
                            sw.WriteLine("KioskBackup=1");
                            sw.WriteLine("Created=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            sw.WriteLine("Format=Self-Service Ordering Software");
                            sw.WriteLine("Contains=data,images");
                            sw.WriteLine("AuthorizationFileIncluded=0");
                            sw.WriteLine("AuthorizationPolicy=ServerAuthoritative");
                        }
                        // Entries go in a fixed order: data files first, then the database
                        // snapshot (EnumerateTree skips the live database files), then images.
                        EnumerateTree(Store.DataDir, "data", (entryName, file) => za.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal));
                        AddDatabaseEntry(za);
                        EnumerateTree(Store.ImagesDir, "images", (entryName, file) => za.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal));
                    }
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Creates or overwrites the target zip, creating its folder if needed, and returns the
        /// same path. If writing fails, the exception is passed to the caller.
        /// </summary>
        public static string CreateBackupFile(string target)
        {
            if (string.IsNullOrEmpty(target)) throw new Exception("备份文件名不能为空");
            lock (Gate)
            {
                string targetDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(target));
                if (!string.IsNullOrEmpty(targetDir)) Directory.CreateDirectory(targetDir);
                using (var fs = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var za = new ZipArchive(fs, ZipArchiveMode.Create, true))
                {
                    var entry = za.CreateEntry("backup-info.txt", CompressionLevel.Optimal);
                    using (var sw = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                    {
                        sw.WriteLine("KioskBackup=1");
                        sw.WriteLine("Created=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        sw.WriteLine("Format=Self-Service Ordering Software");
                        sw.WriteLine("Contains=data,images");
                        sw.WriteLine("AuthorizationFileIncluded=0");
                        sw.WriteLine("AuthorizationPolicy=ServerAuthoritative");
                    }
                    EnumerateTree(Store.DataDir, "data", (entryName, file) => za.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal));
                    AddDatabaseEntry(za);
                    EnumerateTree(Store.ImagesDir, "images", (entryName, file) => za.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal));
                }
                return target;
            }
        }

        /// <summary>
        /// The file name carries the time to the second. The last-auto keys are written only after
        /// CreateBackupFile returns. If it throws, nothing is recorded here and the exception goes
        /// to the caller.
        /// </summary>
        public static string CreateAutoBackup()
        {
            string name = "auto-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip";
            string file = Path.Combine(BackupDir, name);
            CreateBackupFile(file);
            Store.Set("BACKUP_LAST_AUTO", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Store.Set("BACKUP_LAST_AUTO_FILE", file);
            Store.Set("BACKUP_LAST_RESULT", "OK");
            // Pruning runs after the new file exists, so the newest copy counts toward the limit
            // of seven.
            PruneAuto();
            return file;
        }

        /// <summary>
        /// Old auto copies are pruned even when auto backup is off (0). A missing or unparseable
        /// last date triggers a backup now. Otherwise the next one runs once the set number of days
        /// has passed since the last one's date. Failures are recorded as FAILED and never thrown.
        /// </summary>
        public static void AutoBackupIfDue()
        {
            PruneAuto();
            int days = AutoDays();
            if (days <= 0) return;
            DateTime last;
            string str = Store.Get("BACKUP_LAST_AUTO", "");
            if (!DateTime.TryParse(str, out last))
            {
                try { CreateAutoBackup(); } catch { Store.Set("BACKUP_LAST_RESULT", "FAILED"); }
                return;
            }
            // Compares calendar dates only. With days = 1, a backup dated yesterday gives
            // yesterday + 1 = today, which is not later than today, so a new one runs. One dated
            // today gives tomorrow, so it is skipped. With days = 3, a backup dated day D is next
            // due on D + 3.
            if (last.Date.AddDays(days) > DateTime.Today) return;
            try { CreateAutoBackup(); } catch { Store.Set("BACKUP_LAST_RESULT", "FAILED"); }
        }

        /// <summary>
        /// The file is opened with ReadWrite sharing, so a file another process is writing can
        /// still be read.
        /// </summary>
        public static string RestoreFromFile(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) throw new Exception("找不到备份文件");
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return RestoreStream(fs);
            }
        }

        public static string RestoreFromBytes(byte[] bytes)
        {
            // Arrays under 32 bytes are rejected before any zip parsing.
            if (bytes == null || bytes.Length < 32) throw new Exception("备份文件内容为空");
            using (var ms = new MemoryStream(bytes, false))
            {
                return RestoreStream(ms);
            }
        }

        /// <summary>
        /// Extracts into a unique temp folder first, so the live folders are not touched until the
        /// archive has passed its checks. The temp folder is removed in the finally block whether
        /// or not the restore succeeds.
        /// </summary>
        private static string RestoreStream(Stream stream)
        {
            lock (Gate)
            {
                string temp = Path.Combine(Path.GetTempPath(), "kiosk_restore_" + Guid.NewGuid().ToString("N"));
                string root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
                string currentLicense = Path.Combine(root, "data", "license.dat");
                byte[] currentLicenseBytes = null;
                // The current license is read before anything moves. If reading fails it is
                // treated as absent and is not written back.
                try { if (File.Exists(currentLicense)) currentLicenseBytes = File.ReadAllBytes(currentLicense); } catch { currentLicenseBytes = null; }
                string oldData = Path.Combine(root, "data.restore-old-" + Guid.NewGuid().ToString("N"));
                string oldImages = Path.Combine(root, "images.restore-old-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                try
                {
                    using (var za = new ZipArchive(stream, ZipArchiveMode.Read, true))
                    {
                        bool dataEntry = false;
                        foreach (var entry in za.Entries)
                        {
                            string fullName = (entry.FullName ?? "").Replace('\\', '/');
                            // Only entries under data/ or images/ are used; backup-info.txt and
                            // any other entries are ignored.
                            if (!fullName.StartsWith("data/", StringComparison.OrdinalIgnoreCase) &&
                                !fullName.StartsWith("images/", StringComparison.OrdinalIgnoreCase))
                                continue;
                            // License files from the archive are never restored; the license
                            // already on the machine wins.
                            if (string.Equals(fullName, "data/license.dat", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(fullName, "data/license.dat.tmp", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(fullName, "data/license-migration.log", StringComparison.OrdinalIgnoreCase))
                                continue;
                            string rel = fullName.Substring(fullName.IndexOf('/') + 1);
                            string dest = Path.GetFullPath(Path.Combine(temp, fullName.Replace('/', Path.DirectorySeparatorChar)));
                            string tempWithSep = Path.GetFullPath(temp) + Path.DirectorySeparatorChar;
                            // Rejects any entry whose resolved path leaves the temp folder, for
                            // example one containing "../", and aborts the whole restore before
                            // the live folders are touched.
                            if (!dest.StartsWith(tempWithSep, StringComparison.OrdinalIgnoreCase))
                                throw new Exception("备份文件路径不安全");
                            if (fullName.StartsWith("data/", StringComparison.OrdinalIgnoreCase)) dataEntry = true;
                            // An empty Name marks a directory entry, which is created rather than
                            // extracted.
                            if (entry.Name.Length == 0)
                            {
                                Directory.CreateDirectory(dest);
                            }
                            else
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                                entry.ExtractToFile(dest, true);
                            }
                        }
                        bool dbOk = File.Exists(Path.Combine(temp, "data", "orderkiosk.db"));
                        bool legacyOk = File.Exists(Path.Combine(temp, "data", "menu.txt")) && File.Exists(Path.Combine(temp, "data", "config.txt"));
                        // The archive is accepted only if it had at least one data/ entry and
                        // yields either orderkiosk.db or both menu.txt and config.txt.
                        if (!dataEntry || !(dbOk || legacyOk)) throw new Exception("不是有效的自助点餐备份文件");
                    }

                    string preserve = Path.Combine(BackupDir, "before-restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
                    // Takes a before-restore copy of the current state. A failure here is ignored
                    // and the restore goes on. The name does not match the auto-backup-*.zip
                    // pattern, so PruneAuto never removes these copies.
                    try { CreateBackupFile(preserve); } catch { }

                    string currentData = Path.Combine(root, "data");
                    string currentImages = Path.Combine(root, "images");
                    bool movedData = false;
                    bool movedImages = false;
                    try
                    {
                        // Current folders are renamed aside rather than deleted, so the catch
                        // block can put them back.
                        if (Directory.Exists(currentData))
                        {
                            Directory.Move(currentData, oldData);
                            movedData = true;
                        }
                        if (Directory.Exists(currentImages))
                        {
                            Directory.Move(currentImages, oldImages);
                            movedImages = true;
                        }
                        // CopyTree creates the target even when the archive had no images, which
                        // leaves an empty images folder.
                        CopyTree(Path.Combine(temp, "data"), currentData);
                        CopyTree(Path.Combine(temp, "images"), currentImages);
                        if (currentLicenseBytes != null)
                        {
                            string licenseTarget = Path.Combine(currentData, "license.dat");
                            File.WriteAllBytes(licenseTarget, currentLicenseBytes);
                            File.SetAttributes(licenseTarget, FileAttributes.ReadOnly | FileAttributes.Hidden);
                        }
                    }
                    catch
                    {
                        // Rollback removes the partly copied folders and moves the saved ones
                        // back. It does this only for folders that were actually moved, and each
                        // step ignores its own errors before the original exception is rethrown.
                        try { if (movedData && Directory.Exists(currentData)) Directory.Delete(currentData, true); } catch { }
                        try { if (movedImages && Directory.Exists(currentImages)) Directory.Delete(currentImages, true); } catch { }
                        try { if (movedData && Directory.Exists(oldData)) Directory.Move(oldData, currentData); } catch { }
                        try { if (movedImages && Directory.Exists(oldImages)) Directory.Move(oldImages, currentImages); } catch { }
                        throw;
                    }
                    // The set-aside folders are deleted only after a full success. If a delete
                    // fails, the folder stays under its data.restore-old- or images.restore-old-
                    // name.
                    try { if (Directory.Exists(oldData)) Directory.Delete(oldData, true); } catch { }
                    try { if (Directory.Exists(oldImages)) Directory.Delete(oldImages, true); } catch { }
                    // Drops Store's cached config, so reads after the restore use the restored
                    // files.
                    Store.DropConfigCache();
                    Store.Set("BACKUP_LAST_RESULT", "RESTORED " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    return "恢复成功";
                }
                finally
                {
                    try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
                }
            }
        }

        /// <summary>
        /// Adds the database as data/orderkiosk.db from a temp copy made by
        /// LocalDb.BackupDatabaseTo, not from the live file. If that call returns false or anything
        /// throws, the archive has no database entry and no error is raised. The temp copy is
        /// deleted in every case.
        /// </summary>
        private static void AddDatabaseEntry(ZipArchive za)
        {
            string temp = Path.Combine(Path.GetTempPath(), "orderkiosk_db_" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                if (LocalDb.BackupDatabaseTo(temp))
                {
                    za.CreateEntryFromFile(temp, "data/orderkiosk.db", CompressionLevel.Optimal);
                }
            }
            catch { }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// Calls add with a zip entry name and full path for every file under root, recursively. A
        /// missing root adds nothing. For example, root/sub/a.txt with prefix "images" becomes
        /// "images/sub/a.txt", with backslashes turned into forward slashes.
        /// </summary>
        private static void EnumerateTree(string root, string prefix, Action<string, string> add)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
            root = Path.GetFullPath(root);
            var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                string rel = file.Substring(root.Length).TrimStart('\\', '/');
                string name = Path.GetFileName(file);
                // Under data, the live database and files named orderkiosk.db-* are left out,
                // because AddDatabaseEntry supplies the snapshot. License files are left out as
                // well.
                if (prefix == "data" && (name == "orderkiosk.db" || name.StartsWith("orderkiosk.db-"))) continue;
                if (prefix == "data" && (name.Equals("license.dat", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("license.dat.tmp", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("license-migration.log", StringComparison.OrdinalIgnoreCase))) continue;
                string entry = prefix + "/" + rel.Replace('\\', '/');
                add(entry, file);
            }
        }

        /// <summary>
        /// Copies every file under source into target, overwriting files of the same name, and
        /// keeps the relative layout, empty subfolders included. The target is always created, even
        /// when source does not exist.
        /// </summary>
        private static void CopyTree(string source, string target)
        {
            Directory.CreateDirectory(target);
            if (!Directory.Exists(source)) return;
            foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                string rel = dir.Substring(source.Length).TrimStart('\\', '/');
                Directory.CreateDirectory(Path.Combine(target, rel));
            }
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string rel = file.Substring(source.Length).TrimStart('\\', '/');
                string path = Path.Combine(target, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.Copy(file, path, true);
            }
        }

        /// <summary>
        /// Errors are swallowed at every level, so a failed prune never stops a backup.
        /// </summary>
        private static void PruneAuto()
        {
            try
            {
                var files = new List<string>(Directory.GetFiles(BackupDir, "auto-backup-*.zip"));
                // Sorted oldest first by last write time, so index 0 is the oldest file.
                files.Sort((a, b) => File.GetLastWriteTime(a).CompareTo(File.GetLastWriteTime(b)));
                // With 7 retention days, the cutoff is today minus 6 days. A file written six days
                // ago is kept; one written seven days ago is deleted.
                DateTime oldest = DateTime.Today.AddDays(-(AutoRetentionDays - 1));
                for (int i = files.Count - 1; i >= 0; i--)
                {
                    if (File.GetLastWriteTime(files[i]).Date < oldest)
                    {
                        // A file is dropped from the list only if its delete succeeded, so files
                        // that could not be deleted still count toward the cap below.
                        try { File.Delete(files[i]); files.RemoveAt(i); } catch { }
                    }
                }
                // Removes the oldest files until seven remain. Each is dropped from the list even
                // if its delete fails, so this loop always ends.
                while (files.Count > MaxAutoFiles)
                {
                    try { File.Delete(files[0]); } catch { }
                    files.RemoveAt(0);
                }
            }
            catch { }
        }
    }
}
