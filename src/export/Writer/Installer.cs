/*
 * Installs or updates the game from a zip archive embedded in this executable, into a per-user
 * folder or one given with /dir. Main holds a named mutex for the whole run, so a second copy
 * exits with code 2. It can wait for a running game to exit, asks for confirmation unless quiet,
 * then calls Install, creates a Start-menu shortcut and launches the game. Install stages files in
 * a journal subfolder and swaps them in, and Recover either rolls back or cleans up afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class Installer
{
    /// <summary>
    /// The only files the installer writes or removes; Extract, Install and Recover all iterate
    /// this list, so the archive must contain exactly these entries.
    /// </summary>
    static readonly string[] Files = { "InkRogue.pck", "InkRogue.exe", "Font-License-NOTICE.txt", "Font-License-OFL.txt", "Godot-Licenses.txt" };
    /// <summary>
    /// Journal folder inside the game folder; while it exists it holds the staged new files, the
    /// .old backups, the list of files that existed before the install, and a "complete" marker.
    /// </summary>
    const string Journal = ".inkrogue-update";

    /// <summary>
    /// Exact, case-sensitive match of a whole argument.
    /// </summary>
    static bool Flag(string[] args, string name)
    {
        return Array.IndexOf(args, name) >= 0;
    }

    /// <summary>
    /// Unpacks the embedded archive into folder, rejecting it unless it has exactly as many entries
    /// as Files and each expected name under "InkRogue/" is present and non-empty.
    /// </summary>
    static void Extract(string folder)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("InkRogue.zip"))
        using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
        {
            if (zip.Entries.Count != Files.Length)
                throw new InvalidDataException("安装包文件数量异常。");
            foreach (string name in Files)
            {
                ZipArchiveEntry e = zip.GetEntry("InkRogue/" + name);
                if (e == null || e.Length <= 0)
                    throw new InvalidDataException("安装包缺少 " + name);
                e.ExtractToFile(Path.Combine(folder, name));
            }
        }
    }

    /// <summary>
    /// Finishes a previous or current install: if before.txt exists without "complete", the swap
    /// may be partial, so it is rolled back. Otherwise it only deletes the journal.
    /// </summary>
    static void Recover(string folder)
    {
        string journal = Path.Combine(folder, Journal);
        string before = Path.Combine(journal, "before.txt");
        if (!Directory.Exists(journal))
            return;
        // Without before.txt no target file has been touched yet, since the list is written before
        // any swap.
        if (File.Exists(before) && !File.Exists(Path.Combine(journal, "complete")))
        {
            string[] old = File.ReadAllLines(before);
            foreach (string name in Files)
            {
                string target = Path.Combine(folder, name);
                string backup = Path.Combine(journal, name + ".old");
                if (File.Exists(backup))
                {
                    // File.Replace with a null backup puts the saved original back over the new
                    // copy.
                    if (File.Exists(target))
                        File.Replace(backup, target, null);
                    else
                        File.Move(backup, target);
                }
                else if (Array.IndexOf(old, name) < 0 && File.Exists(target))
                {
                    File.Delete(target);
                }
            }
        }

        foreach (string name in Files)
        {
            File.Delete(Path.Combine(journal, name));
            File.Delete(Path.Combine(journal, name + ".old"));
        }

        foreach (string name in new string[] { "before.txt", "before.new", "complete" })
            File.Delete(Path.Combine(journal, name));
        // Non-recursive delete, so it succeeds only once the journal holds nothing beyond the
        // names cleared above.
        Directory.Delete(journal);
    }

    static void Install(string folder)
    {
        Directory.CreateDirectory(folder);
        // Clears any leftover journal first, so extraction into an empty folder does not hit
        // existing files.
        Recover(folder);
        string journal = Path.Combine(folder, Journal);
        Directory.CreateDirectory(journal);
        try
        {
            Extract(journal);
            // Written under a temporary name and then moved, so before.txt only ever appears as a
            // full list.
            File.WriteAllLines(Path.Combine(journal, "before.new"), Files.Where(name => File.Exists(Path.Combine(folder, name))));
            File.Move(Path.Combine(journal, "before.new"), Path.Combine(journal, "before.txt"));

            foreach (string name in Files)
            {
                string target = Path.Combine(folder, name);
                string source = Path.Combine(journal, name);
                if (File.Exists(target))
                    File.Replace(source, target, Path.Combine(journal, name + ".old"));
                else
                    File.Move(source, target);
            }
            File.WriteAllText(Path.Combine(journal, "complete"), "ok");
        }
        finally
        {
            // Runs on success and failure alike; the "complete" marker decides between cleanup and
            // rollback.
            Recover(folder);
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        bool quiet = Flag(args, "/quiet");
        try
        {
            using (Mutex mutex = new Mutex(false, @"Local\InkRogue-Installer"))
            {
                bool owns;
                // WaitOne(0) does not block. An abandoned mutex still gives this process
                // ownership.
                try { owns = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owns = true; }
                if (!owns)
                    return 2;
                try
                {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "InkRogue");
                    int dir = Array.IndexOf(args, "/dir");
                    if (dir >= 0) folder = Path.GetFullPath(args[dir + 1]);
                    // Refuses a drive root such as C:\ as the game folder.
                    if (Path.GetPathRoot(folder) == folder)
                        throw new ArgumentException("请选择游戏目录。");
                    int wait = Array.IndexOf(args, "/wait");
                    if (wait >= 0)
                    {
                        if (!File.Exists(Path.Combine(folder, "InkRogue.exe")) || !File.Exists(Path.Combine(folder, "InkRogue.pck")))
                            throw new IOException("未找到原游戏。");
                        Process p = null;
                        // GetProcessById throws ArgumentException when no such process runs, which
                        // counts as already exited.
                        try { p = Process.GetProcessById(int.Parse(args[wait + 1])); }
                        catch (ArgumentException) { }
                        if (p != null) using (p)
                        {
                            // Makes sure the process is this folder's InkRogue.exe before waiting
                            // up to 20 seconds for it.
                            if (!p.HasExited && !String.Equals(p.MainModule.FileName, Path.Combine(folder, "InkRogue.exe"), StringComparison.OrdinalIgnoreCase))
                                throw new IOException("原游戏进程已改变。");
                            if (!p.WaitForExit(20000))
                                throw new IOException("请关闭 InkRogue 再更新。");
                        }
                    }

                    if (!quiet && MessageBox.Show("安装《InkRogue》到\n" + folder + "？", "InkRogue", MessageBoxButtons.OKCancel) != DialogResult.OK)
                        return 0;
                    Install(folder);
                    string exe = Path.Combine(folder, "InkRogue.exe");
                    // The shortcut is only created for the default folder.
                    if (dir < 0)
                    {
                        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                        dynamic link = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "InkRogue.lnk"));
                        link.TargetPath = exe;
                        link.WorkingDirectory = folder;
                        link.Save();
                    }
                    if (!Flag(args, "/no-run"))
                        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = folder });
                }
                finally { mutex.ReleaseMutex(); }
            }
            return 0;
        }
        catch (Exception e)
        {
            // With /wait the error is shown even in quiet mode.
            if (!quiet || Flag(args, "/wait"))
                MessageBox.Show(e.Message, "InkRogue 安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
