using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

public class InstallerTests
{
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe");

    static Process Run(string args)
    {
        Process p = Process.Start(new ProcessStartInfo(Exe, args) { UseShellExecute = false });
        Assert.True(p.WaitForExit(60000));
        return p;
    }

    static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    static void AssertPackage(string folder)
    {
        using (Stream s = Assembly.LoadFrom(Exe).GetManifestResourceStream("InkRogue.zip"))
        using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
        {
            Assert.Equal(5, zip.Entries.Count);
            foreach (ZipArchiveEntry e in zip.Entries)
                using (Stream entry = e.Open())
                using (MemoryStream bytes = new MemoryStream())
                {
                    entry.CopyTo(bytes);
                    Assert.Equal(bytes.ToArray(), File.ReadAllBytes(Path.Combine(folder, e.Name)));
                }
        }
        Assert.False(Directory.Exists(Path.Combine(folder, ".inkrogue-update")));
    }

    [Fact]
    public void InstallsTheFiveFiles()
    {
        string folder = NewFolder();
        Assert.Equal(0, Run("/quiet /dir \"" + folder + "\" /no-run").ExitCode);
        AssertPackage(folder);
    }

    [Fact]
    public void UpdatesAfterTheGameHasEnded()
    {
        string folder = NewFolder();
        Process ended = Run("/quiet /dir \"" + folder + "\" /no-run");
        File.WriteAllText(Path.Combine(folder, "InkRogue.pck"), "altered");
        Assert.Equal(0, Run("/quiet /wait " + ended.Id + " /dir \"" + folder + "\" /no-run").ExitCode);
        AssertPackage(folder);
    }

    [Fact]
    public void RefusesARoot()
    {
        Assert.Equal(1, Run("/quiet /dir /").ExitCode);
        Assert.False(Directory.Exists(Path.Combine(Path.GetPathRoot(Path.GetTempPath()), ".inkrogue-update")));
    }

    [Fact]
    public void RollsBackAFailedOrInterruptedUpdate()
    {
        // The swap fails at Godot-Licenses.txt, a folder in the way, after InkRogue.exe (not there before) is in place.
        string folder = NewFolder();
        string journal = Path.Combine(folder, ".inkrogue-update");
        File.WriteAllText(Path.Combine(folder, "InkRogue.pck"), "altered");
        Directory.CreateDirectory(Path.Combine(folder, "Godot-Licenses.txt"));
        Assert.Equal(1, Run("/quiet /dir \"" + folder + "\" /no-run").ExitCode);
        Assert.Equal("altered", File.ReadAllText(Path.Combine(folder, "InkRogue.pck")));
        Assert.False(File.Exists(Path.Combine(folder, "InkRogue.exe")));
        Assert.False(Directory.Exists(journal));

        // An update interrupted halfway is rolled back before the next one.
        Directory.Delete(Path.Combine(folder, "Godot-Licenses.txt"));
        Directory.CreateDirectory(journal);
        File.WriteAllLines(Path.Combine(journal, "before.txt"), new[] { "InkRogue.pck" });
        File.Move(Path.Combine(folder, "InkRogue.pck"), Path.Combine(journal, "InkRogue.pck.old"));
        File.WriteAllText(Path.Combine(folder, "InkRogue.pck"), "half new");
        Assert.Equal(0, Run("/quiet /dir \"" + folder + "\" /no-run").ExitCode);
        AssertPackage(folder);
    }
}
