/*
 * Installs a fixed set of plugin files, taken from a zip resource embedded in the assembly, into a
 * bundle directory under a chosen root, and records each run as a journaled transaction that can
 * be rolled back. The constructor loads and checks the payload into a sorted map; uninstall-only
 * mode loads just the paths. Install, Recover and Uninstall each run inside a using over
 * InstallerOperation.Acquire(). Install and Uninstall first roll back pending journals, then check
 * that no target file is held open. Install backs up existing files and the config file, writes
 * only changed files, verifies hashes, writes a receipt and config, and cleans backups once
 * complete. Uninstall deletes only files whose hashes still match the receipt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace TorlaDor
{
    /// <summary>
    /// Thrown only to simulate an interruption; InstallCore rethrows it without rolling back, so
    /// the journal stays "pending" for a later Recover.
    /// </summary>
    sealed class InterruptedTest : Exception { }

    sealed class SetupEngine
    {
        /// <summary>
        /// Keys are payload-relative paths using the platform separator; values are file contents,
        /// or null in uninstall-only mode. Sorted, so install writes in a stable key order.
        /// </summary>
        readonly SortedDictionary<string, byte[]> files = new SortedDictionary<string, byte[]>();
        /// <summary>
        /// Target is the bundle directory, Data the user-data directory, and Config a file whose
        /// whole content is the Data path.
        /// </summary>
        public readonly string Target, Data, Config;

        public SetupEngine(string root, string data, string config, bool uninstallOnly = false)
        {
            // Full paths so the prefix comparisons in Under work on normalized strings.
            Target = Path.GetFullPath(Path.Combine(root, "ANCHOR.vst3"));
            Data = Path.GetFullPath(data);
            Config = Path.GetFullPath(config);
            // A sibling ELVAVEL.vst3 entry, file or directory, blocks installing but not
            // uninstall-only construction.
            string conflict = Path.Combine(Path.GetDirectoryName(Target), "ELVAVEL.vst3");
            if (!uninstallOnly && (Directory.Exists(conflict) || File.Exists(conflict)))
                throw new Exception("Uninstall ELVAVEL from this VST3 directory before installing ANCHOR.");
            if (Under(Data, Target) || Under(Config, Target)) throw new Exception("User data must be outside the plugin bundle.");
            if (uninstallOnly)
            {
                // Only the keys are needed for ownership checks; no resource is read.
                foreach (string path in PayloadDefinition.Paths) files.Add(path.Replace('/', Path.DirectorySeparatorChar), null);
                return;
            }
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("elvavel.payload"))
            {
                if (stream == null) throw new Exception("Missing VST3 payload.");
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Directory entries end with "/" and carry no data.
                        if (entry.FullName.EndsWith("/")) continue;
                        string path = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        // Every entry must sit under Contents, be relative and have no ".."
                        // segment; for example "Contents/../x" fails the segment check.
                        if (!path.StartsWith("Contents" + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(path) || path.Split(Path.DirectorySeparatorChar).Any(x => x == "..")) throw new Exception("Invalid payload path.");
                        // Files.Add throws on a duplicate path, so a payload naming one file twice
                        // is rejected.
                        using (Stream input = entry.Open()) using (MemoryStream output = new MemoryStream()) { input.CopyTo(output); files.Add(path, output.ToArray()); }
                    }
                }
            }
            // The count must equal PayloadDefinition.FileCount and the module file must be
            // present.
            if (files.Count != PayloadDefinition.FileCount || !files.ContainsKey(Path.Combine("Contents", "x86_64-win", "ANCHOR.vst3"))) throw new Exception("Unexpected VST3-only payload.");
        }

        /// <summary>
        /// Example: with parent C:\A\ANCHOR.vst3, C:\A\ANCHOR.vst3\x and C:\A\ANCHOR.vst3 match,
        /// but C:\A\ANCHOR.vst3x does not, because a separator is appended before the prefix test.
        /// </summary>
        static bool Under(string path, string parent)
        {
            return path.Equals(parent, StringComparison.OrdinalIgnoreCase) || path.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks from path upward to root and throws if any existing component on the way is a
        /// reparse point; path must already lie under root.
        /// </summary>
        static void NoReparseChain(string path, string root)
        {
            path = Path.GetFullPath(path); root = Path.GetFullPath(root);
            if (!Under(path, root)) throw new Exception("Path escaped owned transaction.");
            // The loop also ends once GetDirectoryName leaves root, and the break stops after root
            // itself is checked.
            for (string current = path; Under(current, root); current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new Exception("Reparse-point transaction preserved for review.");
                if (current.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
            }
        }

        /// <summary>
        /// SHA-256 as 64 lowercase hex characters, the form stored in journals and receipts.
        /// </summary>
        static string Hash(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        static string HashFile(string file) { return Hash(File.ReadAllBytes(file)); }
        /// <summary>
        /// Copies to a uniquely named temp file beside the destination, then swaps it in with
        /// File.Replace if the destination exists or File.Move if not. The finally removes the temp
        /// file whenever the swap did not consume it.
        /// </summary>
        static void AtomicCopy(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            string temp = to + ".elvavel-stage-" + Guid.NewGuid().ToString("N");
            try { File.Copy(from, temp); if (File.Exists(to)) File.Replace(temp, to, null); else File.Move(temp, to); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Same staging as AtomicCopy, but the temp file is filled from a byte array.
        /// </summary>
        static void AtomicBytes(byte[] bytes, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            string temp = to + ".elvavel-stage-" + Guid.NewGuid().ToString("N");
            try { File.WriteAllBytes(temp, bytes); if (File.Exists(to)) File.Replace(temp, to, null); else File.Move(temp, to); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// The receipt lives inside the bundle it describes; Uninstall requires it.
        /// </summary>
        string Receipt { get { return Path.Combine(Target, "Contents", "Resources", "ELVAVEL-installation.xml"); } }
        /// <summary>
        /// One subdirectory per transaction, named by a GUID in "N" format, each holding
        /// transaction.xml and backups.
        /// </summary>
        string History { get { return Path.Combine(Data, "installer-history"); } }

        /// <summary>
        /// Opening with FileShare.None throws IOException if any other handle is open, so a file in
        /// use stops the operation before anything changes. Missing files are skipped.
        /// </summary>
        void ProbeFiles()
        {
            foreach (string payloadPath in files.Keys)
            {
                string file = Path.Combine(Target, payloadPath);
                if (File.Exists(file)) using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            }
        }

        XElement CreateJournal(string transaction)
        {
            XElement journal = new XElement("ELVAVEL_TRANSACTION", new XAttribute("product", "audio.elvavel.positioner"), new XAttribute("target", Target), new XAttribute("status", "pending"));
            // Restore later passes the journal's registration element back to
            // InstallerRegistration.Restore.
            journal.Add(InstallerRegistration.Snapshot(Target));
            // The receipt path is journaled too, so an earlier receipt is restored, or a new one
            // deleted, on rollback.
            foreach (string path in files.Keys.Concat(new[] { @"Contents\Resources\ELVAVEL-installation.xml" }))
            {
                string target = Path.Combine(Target, path), backup = Path.Combine(transaction, "backup", path);
                bool existed = File.Exists(target);
                // Backups are compared by hash right after copying; the transaction directory is
                // new, so File.Copy never meets an existing backup.
                if (existed) { Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(target, backup); if (HashFile(target) != HashFile(backup)) throw new Exception("Backup verification failed."); }
                journal.Add(new XElement("file", new XAttribute("path", path), new XAttribute("existed", existed), new XAttribute("oldHash", existed ? HashFile(backup) : "")));
            }
            bool hadConfig = File.Exists(Config);
            // The config is backed up only if it existed; oldHash is empty otherwise.
            if (hadConfig) File.Copy(Config, Path.Combine(transaction, "config.backup"));
            journal.Add(new XElement("config", new XAttribute("path", Config), new XAttribute("existed", hadConfig), new XAttribute("oldHash", hadConfig ? HashFile(Config) : "")));
            return journal;
        }

        /// <summary>
        /// Rejects journals for another product or bundle and any file entry that is neither a
        /// payload key nor the receipt, so Restore and cleanup touch only owned paths.
        /// </summary>
        void ValidateJournal(XElement journal)
        {
            if ((string)journal.Attribute("product") != "audio.elvavel.positioner" || (string)journal.Attribute("target") != Target) throw new Exception("Recovery journal belongs to a different product/path.");
            foreach (XElement item in journal.Elements("file"))
            {
                string relative = (string)item.Attribute("path");
                // The receipt is the only non-payload path accepted.
                if (!files.ContainsKey(relative) && relative != @"Contents\Resources\ELVAVEL-installation.xml") throw new Exception("Recovery journal contains an unexpected file.");
            }
        }

        /// <summary>
        /// Undoes one transaction from its journal: files that existed are copied back from
        /// hash-checked backups, files it created are deleted, then config and registration are
        /// restored. The status becomes "rolled-back" so RecoverCore skips it afterward.
        /// </summary>
        void Restore(string journalFile)
        {
            XElement journal = XElement.Load(journalFile);
            ValidateJournal(journal);
            string transaction = Path.GetDirectoryName(journalFile);
            foreach (XElement item in journal.Elements("file"))
            {
                string relative = (string)item.Attribute("path"), target = Path.Combine(Target, relative);
                if ((bool)item.Attribute("existed"))
                {
                    string backup = Path.Combine(transaction, "backup", relative);
                    if (HashFile(backup) != (string)item.Attribute("oldHash")) throw new Exception("Recovery backup hash mismatch.");
                    AtomicCopy(backup, target);
                }
                else if (File.Exists(target))
                {
                    // A created payload file is deleted only while it still matches the payload
                    // bytes; the receipt is not a payload key, so it is deleted without that
                    // check.
                    if (files.ContainsKey(relative) && HashFile(target) != Hash(files[relative])) throw new Exception("Recovery found externally modified file; preserved for review.");
                    File.Delete(target);
                }
            }
            XElement cfg = journal.Element("config");
            if (cfg != null)
            {
                if ((string)cfg.Attribute("path") != Config) throw new Exception("Recovery config path mismatch.");
                if ((bool)cfg.Attribute("existed"))
                {
                    string backup = Path.Combine(transaction, "config.backup");
                    if (HashFile(backup) != (string)cfg.Attribute("oldHash")) throw new Exception("Config backup checksum mismatch.");
                    AtomicCopy(backup, Config);
                }
                else if (File.Exists(Config))
                {
                    // A config that did not exist before is removed only if it still holds exactly
                    // the Data path written during install.
                    if (File.ReadAllText(Config) != Data) throw new Exception("Externally changed configuration preserved for review.");
                    File.Delete(Config);
                }
            }
            InstallerRegistration.Restore(journal.Element("registration"), Target);
            journal.SetAttributeValue("status", "rolled-back");
            journal.Save(journalFile);
        }

        /// <summary>
        /// Rolls back every pending transaction for this Target under the acquired operation.
        /// </summary>
        public void Recover() { using (InstallerOperation.Acquire()) RecoverCore(); }

        /// <summary>
        /// Journals for other targets and non-pending journals are left as they are.
        /// </summary>
        void RecoverCore()
        {
            if (!Directory.Exists(History)) return;
            foreach (string directory in Directory.GetDirectories(History))
            {
                string journalFile = Path.Combine(directory, "transaction.xml");
                if (File.Exists(journalFile))
                {
                    XElement journal = XElement.Load(journalFile);
                    // Only pending journals for this Target are restored.
                    if ((string)journal.Attribute("target") == Target && (string)journal.Attribute("status") == "pending") Restore(journalFile);
                }
            }
        }

        public void Install(int interruptAfter, IProgress<SetupProgress> progress = null)
        {
            using (InstallerOperation.Acquire()) InstallCore(interruptAfter, progress);
        }

        /// <summary>
        /// Steps run in a fixed order: recover, probe, journal with backups, write, verify,
        /// receipt, config, registration, complete, cleanup. The journal is saved before the first
        /// write, so any interruption leaves a restorable record.
        /// </summary>
        void InstallCore(int interruptAfter, IProgress<SetupProgress> progress)
        {
            // A pending transaction is rolled back before a new one takes fresh backups.
            RecoverCore();
            // Runs outside the try, so a locked file throws before any transaction exists.
            ProbeFiles();
            Directory.CreateDirectory(Path.Combine(Data, "presets"));
            string transaction = Path.Combine(History, Guid.NewGuid().ToString("N")), journalFile = Path.Combine(transaction, "transaction.xml");
            Directory.CreateDirectory(transaction);
            XElement journal = CreateJournal(transaction);
            journal.Save(journalFile);
            int writes = 0;
            try
            {
                int index = 0; foreach (KeyValuePair<string, byte[]> pair in files)
                {
                    string target = Path.Combine(Target, pair.Key);
                    // Only missing or differing files are written, and writes counts just those.
                    // InterruptAfter 0 never fires, and 1 fires after the first real write.
                    if (!File.Exists(target) || HashFile(target) != Hash(pair.Value)) { AtomicBytes(pair.Value, target); if (++writes == interruptAfter) throw new InterruptedTest(); }
                    if (progress != null) progress.Report(new SetupProgress("正在释放文件", ++index, files.Count));
                }
                // Every payload file is rehashed after writing, including ones skipped as already
                // correct.
                foreach (KeyValuePair<string, byte[]> pair in files) if (HashFile(Path.Combine(Target, pair.Key)) != Hash(pair.Value)) throw new Exception("Installed checksum mismatch.");
                if (progress != null) progress.Report(new SetupProgress("写入安装回执…", files.Count, files.Count));
                XElement receipt = new XElement("ELVAVEL_INSTALLATION", new XAttribute("product", "audio.elvavel.positioner"), new XAttribute("version", PayloadDefinition.Version), new XAttribute("target", Target), new XAttribute("userData", Data), new XAttribute("transaction", transaction));
                foreach (KeyValuePair<string, byte[]> pair in files) receipt.Add(new XElement("file", new XAttribute("path", pair.Key), new XAttribute("sha256", Hash(pair.Value))));
                // The receipt records each payload path with the hash of the bytes shipped, which
                // Uninstall later compares against.
                AtomicBytes(System.Text.Encoding.UTF8.GetBytes(receipt.ToString()), Receipt);
                // The config holds the Data path as UTF-8 bytes; Restore's rollback check compares
                // against this same text.
                AtomicBytes(System.Text.Encoding.UTF8.GetBytes(Data), Config);
                // FileCount plus one simulates an interruption after receipt and config are
                // written but before registration and completion.
                if (interruptAfter == files.Count + 1) throw new InterruptedTest();
                if (progress != null) progress.Report(new SetupProgress("注册卸载程序…", files.Count, files.Count));
                // The size passed is the sum of all payload byte lengths.
                InstallerRegistration.Write(Target, Data, Config, files.Sum(x => (long)x.Value.Length));
                // "complete" must be saved before cleanup, which refuses any other status.
                journal.SetAttributeValue("status", "complete");
                journal.Save(journalFile);
            }
            catch (InterruptedTest) { throw; }
            catch (Exception failure)
            {
                // Any failure other than InterruptedTest rolls back at once. If rollback also
                // fails, both exceptions go into an AggregateException and the journal stays
                // pending for Recover.
                try { Restore(journalFile); }
                catch (Exception recoveryFailure) { throw new IOException("回滚未完成。请使用恢复入口。日志：" + journalFile, new AggregateException(failure, recoveryFailure)); }
                // After a successful rollback the original failure is still raised, wrapped in an
                // IOException.
                throw new IOException("已回滚本次安装。日志：" + journalFile, failure);
            }
            try
            {
                // Runs only after a completed install; the install stays complete even if cleanup
                // fails.
                CleanupCompleted(transaction);
            }
            catch (Exception cleanupFailure)
            {
                // A cleanup failure is only logged, and the backups stay in the transaction
                // directory.
                Console.Error.WriteLine("Completed installation retained backup for review: " + cleanupFailure.Message);
            }
        }

        /// <summary>
        /// Deletes a completed transaction's backups, but only those whose hashes still equal the
        /// journaled oldHash, then the expected empty backup directories. The journal is kept and
        /// marked backupCleaned.
        /// </summary>
        void CleanupCompleted(string transaction)
        {
            // The directory must lie under History and be named by an "N"-format GUID, as
            // InstallCore creates it.
            transaction = Path.GetFullPath(transaction); Guid txId; if (!Under(transaction, History) || !Guid.TryParseExact(Path.GetFileName(transaction), "N", out txId)) throw new Exception("Unexpected transaction cleanup path.");
            NoReparseChain(transaction, History);
            string journalFile = Path.Combine(transaction, "transaction.xml"); XElement journal = XElement.Load(journalFile);
            ValidateJournal(journal); if ((string)journal.Attribute("status") != "complete") throw new Exception("Only complete transactions may be cleaned.");
            foreach (XElement item in journal.Elements("file"))
            {
                // NoReparseChain runs before the existence check, so even a missing backup path is
                // checked for reparse points along its parents.
                string backup = Path.Combine(transaction, "backup", (string)item.Attribute("path")); NoReparseChain(backup, transaction); if (!File.Exists(backup)) continue;
                if ((File.GetAttributes(backup) & FileAttributes.ReparsePoint) != 0 || HashFile(backup) != (string)item.Attribute("oldHash")) throw new Exception("Changed backup preserved.");
                File.Delete(backup);
            }
            string configBackup = Path.Combine(transaction, "config.backup"); NoReparseChain(configBackup, transaction);
            if (File.Exists(configBackup))
            {
                if ((File.GetAttributes(configBackup) & FileAttributes.ReparsePoint) != 0 || HashFile(configBackup) != (string)journal.Element("config").Attribute("oldHash")) throw new Exception("Changed config backup preserved.");
                File.Delete(configBackup);
            }
            // Only remove exact empty directories chosen by this process. A changed,
            // unknown, or reparse-point backup causes the whole cleanup to be retained.
            foreach (string relative in new[] { @"backup\Contents\Resources\licenses", @"backup\Contents\Resources\presets\motion", @"backup\Contents\Resources\presets", @"backup\Contents\Resources", @"backup\Contents\x86_64-win", @"backup\Contents", "backup" })
            {
                string child = Path.Combine(transaction, relative);
                // The list runs deepest first, so a parent is emptied by its children's deletion
                // before it is tested; a non-empty or reparse-point directory stays.
                if (Directory.Exists(child) && (File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0 && Directory.GetFileSystemEntries(child).Length == 0) Directory.Delete(child);
            }
            journal.SetAttributeValue("backupCleaned", true);
            journal.Save(journalFile);
        }

        public void Uninstall() { using (InstallerOperation.Acquire()) UninstallCore(); }

        /// <summary>
        /// RecoverCore runs first, so a pending install is rolled back before the receipt is read.
        /// </summary>
        void UninstallCore()
        {
            RecoverCore();
            // Without a receipt nothing is removed, so a bundle not installed by this code stays
            // in place.
            if (!File.Exists(Receipt)) throw new Exception("No matching ELVAVEL installation receipt. Existing manual installation is preserved.");
            XElement receipt = XElement.Load(Receipt);
            if ((string)receipt.Attribute("product") != "audio.elvavel.positioner" || (string)receipt.Attribute("target") != Target) throw new Exception("Uninstall identity/path mismatch.");
            ProbeFiles();
            // The first pass only checks: every receipt entry must be a payload key and every
            // present file must match its recorded hash. Deletion starts only after all entries
            // pass.
            foreach (XElement item in receipt.Elements("file"))
            {
                string relative = (string)item.Attribute("path");
                if (!files.ContainsKey(relative)) throw new Exception("Unexpected uninstall entry.");
                string target = Path.Combine(Target, relative);
                if (File.Exists(target) && HashFile(target) != (string)item.Attribute("sha256")) throw new Exception("Modified plugin file preserved. Repair or review it before uninstalling.");
            }
            // Files already missing are skipped.
            foreach (XElement item in receipt.Elements("file"))
            {
                string target = Path.Combine(Target, (string)item.Attribute("path"));
                if (File.Exists(target)) File.Delete(target);
            }
            // Files in the bundle that are not in the receipt stay, and keep their directories
            // from being removed below.
            File.Delete(Receipt);
            InstallerRegistration.Remove(Target);
            // Only empty product directories are removed; a changed/manual plugin remains preserved.
            foreach (string relative in new[] { @"Contents\Resources\licenses", @"Contents\Resources\presets\motion", @"Contents\Resources\presets", @"Contents\Resources", @"Contents\x86_64-win", "Contents", "" })
            {
                string child = Path.Combine(Target, relative);
                // The last entry is "", which is Target itself, removed only once every product
                // directory under it is gone.
                if (Directory.Exists(child) && Directory.GetFileSystemEntries(child).Length == 0) Directory.Delete(child);
            }
        }

        /// <summary>
        /// True only if every payload file exists with the shipped hash.
        /// </summary>
        public bool Verify()
        {
            return files.All(x => File.Exists(Path.Combine(Target, x.Key)) && HashFile(Path.Combine(Target, x.Key)) == Hash(x.Value));
        }

        /// <summary>
        /// Runs a scripted sequence against a new engine in a fresh directory; each step throws on
        /// failure and prints PASS on success. The root must not already exist, so no existing
        /// files are touched.
        /// </summary>
        public void SelfTest(string root)
        {
            if (Directory.Exists(root)) throw new Exception("Self-test root must not exist.");
            Directory.CreateDirectory(root);
            SetupEngine engine = new SetupEngine(Path.Combine(root, "custom-VST3"), Path.Combine(root, "data"), Path.Combine(root, "config", "user-data-directory.txt"));
            // InterruptAfter 0 means no simulated interruption.
            engine.Install(0); if (!engine.Verify()) throw new Exception("Fresh installation failed."); Console.WriteLine("PASS fresh custom-path installation and all payload hashes");
            string data = Path.Combine(engine.Data, "presets", "owned-test-preset.txt"); File.WriteAllText(data, "must survive upgrade repair and uninstall"); string hash = HashFile(data);
            // Overwriting the module gives the next install a differing file to rewrite as an
            // upgrade.
            string moduleCopy = Path.Combine(engine.Target, "Contents", "x86_64-win", "ANCHOR.vst3"); File.WriteAllText(moduleCopy, "owned prior-version fixture");
            engine.Install(0); if (!engine.Verify() || HashFile(data) != hash) throw new Exception("Upgrade damaged data."); Console.WriteLine("PASS overwrite/upgrade preserves user data");
            File.WriteAllText(moduleCopy, "owned corruption fixture"); engine.Install(0); if (!engine.Verify()) throw new Exception("Repair failed."); Console.WriteLine("PASS repair restores payload");
            // The open exclusive handle makes ProbeFiles throw IOException, the only exception
            // accepted as rejection here.
            using (new FileStream(moduleCopy, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { bool rejected = false; try { engine.Install(0); } catch (IOException) { rejected = true; } if (!rejected) throw new Exception("Occupied module was not rejected."); }
            if (!engine.Verify()) throw new Exception("Occupied failure altered payload."); Console.WriteLine("PASS occupied file rejected before mutation");
            File.WriteAllText(moduleCopy, "owned pre-interruption fixture"); string interruptedHash = HashFile(moduleCopy);
            // Only the module differs, so the first and only counted write is the module, and the
            // interruption follows right after it.
            try { engine.Install(1); } catch (InterruptedTest) { }
            engine.Recover(); if (HashFile(moduleCopy) != interruptedHash || HashFile(data) != hash) throw new Exception("Interrupted recovery failed."); Console.WriteLine("PASS simulated interruption restores verified previous files");
            // Interrupting at FileCount plus one happens after the config is overwritten, so
            // Recover must restore "previous-data-location" from the config backup.
            engine.Install(0); File.WriteAllText(engine.Config, "previous-data-location"); try { engine.Install(files.Count + 1); } catch (InterruptedTest) { }
            engine.Recover(); if (File.ReadAllText(engine.Config) != "previous-data-location" || !engine.Verify() || HashFile(data) != hash) throw new Exception("Configuration recovery failed."); Console.WriteLine("PASS interruption after configuration write restores previous preference and payload");
            engine.Install(0); string userNote = Path.Combine(engine.Target, "user-owned-note.txt"); File.WriteAllText(userNote, "preserve unknown file");
            engine.Uninstall();
            // The module must be gone while the unknown note and the user preset survive.
            if (File.Exists(moduleCopy) || !File.Exists(userNote) || HashFile(data) != hash) throw new Exception("Uninstall ownership/data protection failed."); Console.WriteLine("PASS uninstall removes only owned plugin files and preserves unknown files/user presets");
        }
    }

    /// <summary>
    /// Progress snapshot: Stage describes the step, Count the files handled so far, Total the
    /// payload file count.
    /// </summary>
    sealed class SetupProgress
    {
        public readonly string Stage; public readonly int Count, Total;
        public SetupProgress(string stage, int count, int total) { Stage = stage; Count = count; Total = total; }
    }
}
