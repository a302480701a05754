/*
 * Runs the built Installer.exe as a separate process in quiet mode, without launching the game,
 * against a fresh temp folder per test, and checks its exit code and resulting files.
 * AssertPackage reads the zip embedded in that same executable and compares every entry byte for
 * byte with the installed copy, then requires the update journal folder to be gone. Cases cover a
 * fresh install, an update after an earlier run's process has ended, refusing a root, and
 * rollback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

public class InstallerTests
{
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe");

    static Process Run(string folder, string flags = "")
    {
        // Extra flags go before /dir, and the folder is quoted so a temp path with spaces stays
        // one argument.
        Process p = Process.Start(new ProcessStartInfo(Exe, "/quiet /no-run " + flags + " /dir \"" + folder + "\"") { UseShellExecute = false });
        // A hung installer fails the test after 60 seconds instead of blocking it.
        Assert.True(p.WaitForExit(60000));
        return p;
    }

    static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    static void AssertPackage(string folder)
    {
        using (ZipArchive zip = new ZipArchive(Assembly.LoadFrom(Exe).GetManifestResourceStream("InkRogue.zip")))
        {
            Assert.Equal(5, zip.Entries.Count);
            foreach (ZipArchiveEntry e in zip.Entries)
                using (MemoryStream bytes = new MemoryStream())
                {
                    e.Open().CopyTo(bytes);
                    // Entries are matched by Name alone, so each package file is expected directly
                    // in the folder.
                    Assert.Equal(bytes.ToArray(), File.ReadAllBytes(Path.Combine(folder, e.Name)));
                }
        }
        Assert.False(Directory.Exists(Path.Combine(folder, ".inkrogue-update")));
    }

    [Fact]
    public void InstallsTheFiveFiles()
    {
        string folder = NewFolder();
        Assert.Equal(0, Run(folder).ExitCode);
        AssertPackage(folder);
    }

    [Fact]
    public void UpdatesAfterTheGameHasEnded()
    {
        string folder = NewFolder();
        Process ended = Run(folder);
        File.WriteAllText(Path.Combine(folder, "InkRogue.pck"), "altered");
        // The earlier run has already exited, so /wait on its id should not hold up the update,
        // which must overwrite the altered pck.
        Assert.Equal(0, Run(folder, "/wait " + ended.Id).ExitCode);
        AssertPackage(folder);
    }

    [Fact]
    public void RefusesARoot()
    {
        Assert.Equal(1, Run("/").ExitCode);
    }

    [Fact]
    public void RollsBackAFailedOrInterruptedUpdate()
    {
        // A folder named Godot-Licenses.txt fails the swap after the new InkRogue.exe is in place.
        string folder = NewFolder();
        string journal = Path.Combine(folder, ".inkrogue-update");
        string pck = Path.Combine(folder, "InkRogue.pck");
        File.WriteAllText(pck, "altered");
        Directory.CreateDirectory(Path.Combine(folder, "Godot-Licenses.txt"));
        Assert.Equal(1, Run(folder).ExitCode);
        Assert.Equal("altered", File.ReadAllText(pck));
        // No InkRogue.exe existed before, so rollback must remove the one placed before the
        // failure.
        Assert.False(File.Exists(Path.Combine(folder, "InkRogue.exe")));
        Assert.False(Directory.Exists(journal));

        // An update cut off halfway is rolled back before the next one.
        Directory.Delete(Path.Combine(folder, "Godot-Licenses.txt"));
        // Hand-built journal: before.txt lists the files that existed, and the old pck is parked
        // as InkRogue.pck.old.
        Directory.CreateDirectory(journal);
        File.WriteAllLines(Path.Combine(journal, "before.txt"), new[] { "InkRogue.pck" });
        File.Move(pck, Path.Combine(journal, "InkRogue.pck.old"));
        File.WriteAllText(pck, "half new");
        Assert.Equal(0, Run(folder).ExitCode);
        AssertPackage(folder);
    }
}
