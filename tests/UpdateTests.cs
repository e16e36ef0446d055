/*
 * Exercises the update download and the cleanup after a restart, each in a fresh temporary folder
 * used as the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class UpdateTests
{
    static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "restoprint-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    [Fact]
    public void DownloadKeepsOnlyANewerBuild()
    {
        var data = NewFolder();
        // With no update-url.txt yet, Download throws.
        Assert.Throws<InvalidOperationException>(() => RestoPrintUpdate.Download(data, new Version(1, 0)));
        // The source is the folder holding the built RestoPrint.exe, version 1.0.0.
        File.WriteAllText(Path.Combine(data, "update-url.txt"), new Uri(Path.GetDirectoryName(typeof(PrintBridge).Assembly.Location)).AbsoluteUri);
        Assert.Null(RestoPrintUpdate.Download(data, new Version(1, 0, 0, 0)));
        Assert.Empty(Directory.GetDirectories(data));
        var update = RestoPrintUpdate.Download(data, new Version(0, 9));
        Assert.Equal(data, Path.GetDirectoryName(update));
        Assert.True(File.Exists(Path.Combine(update, "RestoPrint.exe")));
    }

    [Fact]
    public void CleanAfterRestartRemovesOnlyFoldersInsideTheDataFolder()
    {
        string data = NewFolder(), inside = Directory.CreateDirectory(Path.Combine(data, "update-1")).FullName, outside = NewFolder();
        int ended;
        // Waiting here means the id names an ended process, so CleanAfterRestart does not block on
        // it.
        using (var process = Process.Start(new ProcessStartInfo("/bin/true") { UseShellExecute = false }))
        {
            process.WaitForExit();
            ended = process.Id;
        }
        // outside is not under data, so it survives, while inside is removed.
        RestoPrintUpdate.CleanAfterRestart(data, outside, ended.ToString());
        RestoPrintUpdate.CleanAfterRestart(data, inside, ended.ToString());
        Assert.True(Directory.Exists(outside));
        Assert.False(Directory.Exists(inside));
    }
}
