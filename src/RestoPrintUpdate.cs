using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;

public static class RestoPrintUpdate
{
    const string fileName = "RestoPrint.exe";

    // Returns a new folder in dataFolder holding a newer RestoPrint.exe, or null when the source has
    // nothing newer than current.
    public static string Download(string dataFolder, Version current)
    {
        // The update source is a setting beside the other settings files: the URL of a folder that
        // holds the newest RestoPrint.exe.
        var sourcePath = Path.Combine(dataFolder, "update-url.txt");
        if (!File.Exists(sourcePath)) throw new InvalidOperationException("Adresa aktualizací není nastavená (soubor update-url.txt).");
        var source = new Uri(File.ReadAllLines(sourcePath)[0].Trim().TrimEnd('/') + "/");
        string folder = Path.Combine(dataFolder, "update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var file = Path.Combine(folder, fileName);
            using (var client = new WebClient()) client.DownloadFile(new Uri(source, fileName), file);
            if (AssemblyName.GetAssemblyName(file).Version > current) return folder;
        }
        catch { Clean(folder); throw; }
        Clean(folder);
        return null;
    }

    public static void Clean(string folder)
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    // Runs as RestoPrint-update.exe inside the update folder, once the old instance has ended.
    public static void Apply(string dataFolder, string processId)
    {
        WaitForExit(processId);
        var folder = Path.GetDirectoryName(Application.ExecutablePath);
        // The per-user copy is the file InstallForCurrentUser installs and the Run entry starts.
        var installed = Path.Combine(dataFolder, fileName);
        File.Copy(Path.Combine(folder, fileName), installed, true);
        Process.Start(new ProcessStartInfo(installed, "--clean-update \"" + folder + "\" " + Process.GetCurrentProcess().Id + " --tray") { UseShellExecute = false }).Dispose();
    }

    public static void CleanAfterRestart(string dataFolder, string folder, string processId)
    {
        // The updater runs from the folder, so it can only be removed once the updater has ended.
        WaitForExit(processId);
        var full = Path.GetFullPath(folder);
        // Only a folder inside dataFolder is removed, whatever the arguments name.
        if (full.StartsWith(Path.GetFullPath(dataFolder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) Clean(full);
    }

    static void WaitForExit(string processId)
    {
        try
        {
            using (var process = Process.GetProcessById(int.Parse(processId))) process.WaitForExit();
        }
        // A process that has already ended is not found.
        catch (ArgumentException) { }
    }
}
