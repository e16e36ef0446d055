/*
 * Configures and hosts a local print bridge. It takes a site origin, a Windows print queue and a
 * roll width, validates them, and starts a PrintBridge on a fixed local port for the allowed HTTPS
 * origins. Apply is the central step: hiding to the tray, pairing and copying the code all run it
 * first. Apply rebuilds the bridge only when its inputs change. Main keeps a single instance with
 * a named mutex; a later launch sets a named event, which a timer in the running instance polls to
 * show its window. Saving copies the executable into the per-user data folder and points the Run
 * registry value at that copy.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Windows.Forms;

internal sealed class PrinterWindow : Form
{
    /// <summary>
    /// The Run key and the value name below are used both to read the startup checkbox state and to
    /// write or remove the startup entry.
    /// </summary>
    const string runPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string runName = "TorsaVex RestoPrint";
    /// <summary>
    /// Named event shared between instances; the Local\ prefix keeps it within the current session.
    /// </summary>
    const string restoreEventName = @"Local\TorsaVex.RestoPrint.ShowWindow";
    static readonly string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RestoExpress");
    /// <summary>
    /// Holds up to three lines: primary origin, queue name, and "58mm" or "80mm".
    /// </summary>
    static readonly string configPath = Path.Combine(dataFolder, "printer-settings");
    /// <summary>
    /// Lists only the extra origins; Apply leaves the primary origin out of this file.
    /// </summary>
    static readonly string allowedOriginsPath = Path.Combine(dataFolder, "allowed-origins.txt");
    readonly TextBox site, allowedOrigins;
    readonly ComboBox queue, paper;
    readonly CheckBox startup;
    readonly Label status;
    readonly NotifyIcon tray;
    /// <summary>
    /// Stays null until Apply succeeds. SendToTray and the close-to-tray handler do nothing while
    /// it is null.
    /// </summary>
    PrintBridge bridge;
    /// <summary>
    /// Records the inputs the running bridge was built with, so Apply can tell whether it must be
    /// rebuilt.
    /// </summary>
    string activeOrigin, activeOriginsKey, activeQueue, activePaper;
    /// <summary>
    /// Set by the tray Exit item and by the update path so that FormClosing lets the window really
    /// close.
    /// </summary>
    bool exit;
    bool launchInTray;

    public PrinterWindow(string initialUrl, bool inTray)
    {
        site = new TextBox { Dock = DockStyle.Fill };
        allowedOrigins = new TextBox { Dock = DockStyle.Fill, Multiline = true, Height = 54, ScrollBars = ScrollBars.Vertical };
        queue = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        paper = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        startup = new CheckBox { AutoSize = true, Text = "Spouštět po přihlášení do Windows" };
        status = new Label { AutoSize = true, MaximumSize = new Size(420, 0) };
        tray = new NotifyIcon { Text = "RestoPrint" };
        Text = "RestoPrint";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        tray.Icon = Icon;
        ClientSize = new Size(465, 355);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font;

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, AutoScroll = true };
        Controls.Add(panel);
        AddField(panel, "Adresa webu (prázdná pro místní aplikace)", site);
        AddField(panel, "Další HTTPS originy (jeden na řádek)", allowedOrigins);
        AddField(panel, "Tiskárna ve Windows", queue);
        var refreshButton = new Button { AutoSize = true, Text = "Obnovit seznam tiskáren" };
        refreshButton.Click += delegate { RefreshPrinters(queue.SelectedItem as string); };
        panel.Controls.Add(refreshButton);
        AddField(panel, "Šířka role", paper);
        panel.Controls.Add(startup);
        var pairButton = new Button { AutoSize = true, Text = "Propojit s pokladnou" };
        pairButton.Click += delegate { PairWithBrowser(); };
        var saveButton = new Button { AutoSize = true, Text = "Skrýt do oznamovací oblasti" };
        saveButton.Click += delegate { if (Apply(true)) SendToTray(); };
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(pairButton);
        buttons.Controls.Add(saveButton);
        panel.Controls.Add(buttons);
        var codeButton = new Button { AutoSize = true, Text = "Kopírovat párovací kód" };
        codeButton.Click += delegate { CopyPairingCode(); };
        panel.Controls.Add(codeButton);
        var updateButton = new Button { AutoSize = true, Text = "Zkontrolovat aktualizaci" };
        updateButton.Click += async delegate { await CheckUpdate(updateButton); };
        panel.Controls.Add(updateButton);
        panel.Controls.Add(status);
        AcceptButton = pairButton;
        paper.Items.AddRange(new object[] { "58 mm", "80 mm" });
        var config = File.Exists(configPath) ? File.ReadAllLines(configPath) : new string[0];
        var configuredSite = config.Length > 0 ? config[0] : "";
        site.Text = initialUrl ?? DownloadOrigin(Application.ExecutablePath) ?? configuredSite;
        allowedOrigins.Text = File.Exists(allowedOriginsPath) ? File.ReadAllText(allowedOriginsPath) : "";
        RefreshPrinters(config.Length > 1 ? config[1] : null);
        // Any third line other than exactly "80mm" falls back to 58 mm.
        paper.SelectedIndex = config.Length > 2 && config[2] == "80mm" ? 1 : 0;
        using (var key = Registry.CurrentUser.OpenSubKey(runPath))
            startup.Checked = key != null && key.GetValue(runName) != null;
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Otevřít RestoPrint", null, delegate { RestoreWindow(); });
        trayMenu.Items.Add("Propojit s pokladnou", null, delegate { RestoreWindow(); PairWithBrowser(); });
        trayMenu.Items.Add("Ukončit", null, delegate { exit = true; Close(); });
        tray.ContextMenuStrip = trayMenu;
        tray.DoubleClick += delegate { RestoreWindow(); };
        // A tray launch is honoured only when the config has all three lines; otherwise the window
        // shows for setup.
        launchInTray = inTray && config.Length >= 3;
        Shown += delegate
        {
            // Starts the bridge without saving, but only if nothing overrode the saved site. For
            // example, a file-name origin that differs from config[0] leaves the bridge stopped
            // until the user confirms.
            if (config.Length >= 3 && initialUrl == null && site.Text == configuredSite)
                Apply(false);
            // If Apply failed, the window stays visible with its error status.
            if (launchInTray && bridge != null)
                SendToTray();
        };
        FormClosing += delegate(object sender, FormClosingEventArgs args)
        {
            // While a bridge runs, the user's close button hides to the tray instead. Other close
            // reasons, or the exit flag, let the form close.
            if (!exit && bridge != null && args.CloseReason == CloseReason.UserClosing)
            {
                args.Cancel = true;
                SendToTray();
            }
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (bridge != null) bridge.Dispose();
            tray.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Reads an origin from a name like "RestoPrint-&lt;base64url&gt;". Everything from the first "
    /// (" on is dropped, so "RestoPrint-X (1)" still yields X. Returns null when the name does not
    /// match or the payload is invalid.
    /// </summary>
    static string DownloadOrigin(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        int suffix = name.IndexOf(" (", StringComparison.Ordinal);
        if (suffix >= 0) name = name.Substring(0, suffix);
        const string prefix = "RestoPrint-";
        if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        // Maps base64url to standard base64. The padding step then rounds the length up: 22
        // characters become (22+3)/4*4 = 24, adding two '='.
        var encoded = name.Substring(prefix.Length).Replace('-', '+').Replace('_', '/');
        if (encoded.Length > 150) return null;
        try
        {
            var origin = Encoding.ASCII.GetString(Convert.FromBase64String(encoded.PadRight((encoded.Length + 3) / 4 * 4, '=')));
            Uri uri;
            return Uri.TryCreate(origin, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && origin == uri.GetLeftPart(UriPartial.Authority) ? origin : null;
        }
        catch (FormatException) { return null; }
    }

    static void AddField(TableLayoutPanel panel, string caption, Control field)
    {
        panel.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(3, 5, 3, 0) });
        panel.Controls.Add(field);
    }

    void RefreshPrinters(string selected)
    {
        // Reloads the queue list, reselecting `selected` when it is still installed.
        var printers = PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
        queue.Items.Clear();
        queue.Items.AddRange(printers);
        if (!string.IsNullOrEmpty(selected)) queue.SelectedItem = selected;
        else
        {
            // With no prior choice, a queue is picked only if exactly one remains after excluding
            // names containing PDF, XPS or OneNote, or equal to Fax. The match is case-sensitive.
            var thermal = printers.Where(delegate(string name) { return !name.Contains("PDF") && !name.Contains("XPS") && !name.Contains("OneNote") && name != "Fax"; }).ToArray();
            if (thermal.Length == 1) queue.SelectedItem = thermal[0];
        }
        // Assigning a name that is no longer installed leaves SelectedItem null, which triggers
        // the missing-printer message.
        status.Text = queue.SelectedItem == null && !string.IsNullOrEmpty(selected) ? "Dříve vybraná tiskárna ve Windows není. Vyberte jinou." : printers.Length == 0 ? "Windows nemají nainstalovanou žádnou tiskárnu." : "";
    }

    void RestoreWindow()
    {
        WindowState = FormWindowState.Normal;
        Show();
        // Briefly making the form topmost forces it in front of other windows; clearing the flag
        // afterwards restores normal stacking.
        TopMost = true; BringToFront(); Activate(); TopMost = false;
    }

    /// <summary>
    /// Tries for about one second, ten attempts 100 ms apart, in case the first instance has not
    /// yet created the event. Returns false if it never appears.
    /// </summary>
    static bool RequestRestore()
    {
        for (int i = 0; i < 10; i++)
        {
            EventWaitHandle signal;
            if (EventWaitHandle.TryOpenExisting(restoreEventName, out signal))
                using (signal) return signal.Set();
            Thread.Sleep(100);
        }
        return false;
    }

    void SendToTray()
    {
        if (bridge == null) return;
        tray.Visible = true;
        Hide();
    }

    /// <summary>
    /// Validates the form, ensures the local key, starts or keeps the bridge and, with save true,
    /// persists everything. Every failure path sets status text and returns false.
    /// </summary>
    bool Apply(bool save)
    {
        Uri uri;
        var value = site.Text.Trim();
        string origin = "";
        // An empty site is allowed and leaves the origin empty, for local apps only.
        if (value.Length > 0)
        {
            if (!value.Contains("://")) value = "https://" + value;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0) { status.Text = "Adresa webu musí být HTTPS a nesmí obsahovat přihlašovací údaje."; return false; }
            origin = uri.GetLeftPart(UriPartial.Authority);
        }
        if (queue.SelectedItem == null) { status.Text = "Vyberte tiskárnu ve Windows."; return false; }
        string[] origins;
        try { origins = BuildAllowedOrigins(origin, allowedOrigins.Text); }
        catch (InvalidDataException ex) { status.Text = ex.Message; return false; }
        // Sorted case-insensitively so that reordering the extra origins does not count as a
        // change and restart the bridge.
        var originsKey = string.Join("\n", origins.OrderBy(delegate(string item) { return item; }, StringComparer.OrdinalIgnoreCase));
        string selectedQueue = (string)queue.SelectedItem;
        // The queue may have been removed since the list was loaded; refreshing shows the
        // missing-printer status.
        if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(selectedQueue, StringComparer.OrdinalIgnoreCase))
        {
            RefreshPrinters(selectedQueue);
            return false;
        }
        string selectedPaper = paper.SelectedIndex == 1 ? "80mm" : "58mm";
        try
        {
            Directory.CreateDirectory(dataFolder);
            var keyPath = Path.Combine(dataFolder, "raw-print-key");
            // The key is created once and reused. Its contents must decode to 32 bytes, and any
            // other file content ends in the generic error below.
            if (!File.Exists(keyPath)) File.WriteAllText(keyPath, PrintBridge.NewKey());
            var key = File.ReadAllText(keyPath).Trim();
            if (Convert.FromBase64String(key).Length != 32) throw new InvalidDataException("Neplatný lokální klíč tiskárny.");
            // The port is fixed, so the old bridge is disposed before a new one is built with the
            // changed origins, queue or paper.
            if (bridge != null && (activeOriginsKey != originsKey || activeQueue != selectedQueue || activePaper != selectedPaper))
            {
                bridge.Dispose();
                bridge = null;
            }
            if (bridge == null)
            {
                bridge = new PrintBridge(origins, selectedQueue, key, selectedPaper, 18758);
                activeOriginsKey = originsKey;
                activeQueue = selectedQueue;
                activePaper = selectedPaper;
            }
            // The primary site can change while the origin set stays the same, so it is taken
            // even when the bridge is kept.
            activeOrigin = origin;
            if (save)
            {
                // Installs first so that the Run value written by SaveStartup points at the
                // per-user copy.
                var installed = InstallForCurrentUser();
                File.WriteAllLines(configPath, new[] { origin, selectedQueue, selectedPaper });
                File.WriteAllLines(allowedOriginsPath, origins.Where(delegate(string item) { return !string.Equals(item, origin, StringComparison.OrdinalIgnoreCase); }).ToArray());
                SaveStartup(installed);
            }
            // Shows the normalized origin, so the auto-apply check in Shown compares like with
            // like on later starts.
            site.Text = origin;
            status.Text = "RestoPrint běží. Fronta: " + selectedQueue + ".";
            return true;
        }
        catch (HttpListenerException)
        {
            status.Text = "Místní port je obsazený nebo nedostupný. Zavřete staré okno Spustit-RestoPrint a zkuste znovu.";
        }
        catch (Exception ex)
        {
            status.Text = "Nastavení se nepodařilo. " + ex.Message;
        }
        return false;
    }

    /// <summary>
    /// Returns the primary origin, if any, followed by the distinct extra origins in input order.
    /// Duplicates are compared case-insensitively. One invalid line rejects the whole set through
    /// InvalidDataException.
    /// </summary>
    static string[] BuildAllowedOrigins(string primary, string additionalText)
    {
        var origins = new System.Collections.Generic.List<string>();
        if (primary.Length > 0) origins.Add(primary);
        foreach (var part in additionalText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var value = part.Trim();
            if (value.Length == 0) continue;
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0)
                throw new InvalidDataException("Další origin musí být přesná HTTPS adresa bez cesty, parametrů a přihlašovacích údajů.");
            var trusted = uri.GetLeftPart(UriPartial.Authority);
            if (!origins.Contains(trusted, StringComparer.OrdinalIgnoreCase)) origins.Add(trusted);
        }
        return origins.ToArray();
    }

    async Task CheckUpdate(Button button)
    {
        button.Enabled = false;
        status.Text = "Kontroluji aktualizaci…";
        string update = null;
        try
        {
            var current = typeof(PrinterWindow).Assembly.GetName().Version;
            // The download runs on the thread pool. It returns a folder containing the new
            // RestoPrint.exe, or null when nothing newer exists.
            update = await Task.Run(delegate { return RestoPrintUpdate.Download(dataFolder, current); });
            if (update == null) { status.Text = "RestoPrint je aktuální."; return; }
            var version = FileVersionInfo.GetVersionInfo(Path.Combine(update, "RestoPrint.exe")).FileVersion;
            if (MessageBox.Show(this, "Je dostupný RestoPrint " + version + ". Nainstalovat a znovu spustit?", "Aktualizace RestoPrint", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            { status.Text = "Aktualizace nebyla nainstalována."; return; }
            var updater = Path.Combine(update, "RestoPrint-update.exe");
            // The current executable is copied into the update folder and started with this
            // process id. This process then closes.
            File.Copy(Application.ExecutablePath, updater);
            using (var process = Process.Start(new ProcessStartInfo(updater, "--apply-update " + Process.GetCurrentProcess().Id) { UseShellExecute = false }))
            { if (process == null) throw new InvalidOperationException("Aktualizátor se nepodařilo spustit."); }
            // Cleared once the updater is running so that the finally block leaves its folder
            // alone. After a decline or failure, the folder is cleaned.
            update = null;
            exit = true;
            Close();
        }
        catch (Exception ex) { status.Text = "Aktualizace se nepodařila. " + ex.Message; }
        finally { if (update != null) RestoPrintUpdate.Clean(update); if (!IsDisposed) button.Enabled = true; }
    }

    void CopyPairingCode()
    {
        if (string.IsNullOrWhiteSpace(site.Text))
        {
            status.Text = "Pro webové párování zadejte výše HTTPS adresu. Místní aplikace adresu nepotřebují.";
            return;
        }
        // Apply(true) saves first, so the origin named in the message and the bridge issuing the
        // code match the form.
        if (!Apply(true)) return;
        try
        {
            Clipboard.SetText(bridge.PairCode());
            status.Text = "Kód je zkopírovaný na dvě minuty. V prohlížeči s pokladnou " + activeOrigin + " otevřete Nastavení tiskárny a klikněte na Propojit RestoPrint.";
        }
        catch (Exception ex)
        {
            status.Text = "Kód se nepodařilo zkopírovat. " + ex.Message;
        }
    }

    void PairWithBrowser()
    {
        if (string.IsNullOrWhiteSpace(site.Text))
        {
            status.Text = "Pro webové párování zadejte výše HTTPS adresu. Místní aplikace adresu nepotřebují.";
            return;
        }
        if (!Apply(true)) return;
        try
        {
            // The code travels in the URL fragment, which browsers do not send to the server. The
            // URL opens in the default browser through the shell.
            Process.Start(new ProcessStartInfo(activeOrigin + "/index.html#restoPrintPair=" + bridge.PairCode()) { UseShellExecute = true });
            status.Text = "Potvrďte připojení v otevřeném prohlížeči. Pokud je pokladna v jiném prohlížeči, použijte Kopírovat párovací kód.";
        }
        catch (Exception ex)
        {
            status.Text = "Prohlížeč se nepodařilo otevřít. " + ex.Message;
        }
    }

    /// <summary>
    /// Returns the path of the per-user copy. Nothing is copied when already running from it or
    /// when its bytes are identical.
    /// </summary>
    static string InstallForCurrentUser()
    {
        const string fileName = "RestoPrint.exe";
        string target = Path.Combine(dataFolder, fileName);
        if (string.Equals(Application.ExecutablePath, target, StringComparison.OrdinalIgnoreCase)) return target;
        if (File.Exists(target) && File.ReadAllBytes(Application.ExecutablePath).SequenceEqual(File.ReadAllBytes(target))) return target;
        // The copy goes first to a uniquely named temp file in the same folder and is then
        // replaced or moved into place. The finally block removes the temp file if that step
        // failed.
        string replacement = Path.Combine(dataFolder, "RestoPrint-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.Copy(Application.ExecutablePath, replacement);
            if (File.Exists(target)) File.Replace(replacement, target, null);
            else File.Move(replacement, target);
            return target;
        }
        finally { if (File.Exists(replacement)) File.Delete(replacement); }
    }
    void SaveStartup(string installed)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(runPath))
        {
            // Deleting uses throwOnMissingValue false, so unchecking works even when no entry
            // exists.
            if (!startup.Checked) key.DeleteValue(runName, false);
            else key.SetValue(runName, "\"" + installed + "\" --tray");
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Applying an update runs before the mutex is taken and then exits.
        if (args.Length == 2 && args[0] == "--apply-update") { RestoPrintUpdate.Apply(dataFolder, args[1]); return; }
        // Cleans up after an update, then continues with a normal start.
        if (args.Length == 4 && args[0] == "--clean-update") RestoPrintUpdate.CleanAfterRestart(dataFolder, args[1], args[2]);
        bool firstInstance;
        using (new Mutex(true, @"Local\TorsaVex.RestoPrint", out firstInstance))
        {
            bool inTray = args.Contains("--tray");
            // A second instance started with --tray exits quietly. Otherwise it asks the first to
            // show and explains when that fails.
            if (!firstInstance)
            {
                if (!inTray && !RequestRestore()) MessageBox.Show("Běží starší nebo nedostupná instance RestoPrintu. Zkuste okno otevřít z hlavního panelu nebo skrytých ikon u hodin. Pokud vyměňujete verzi, ukončete RestoPrint a spusťte nový soubor.", "RestoPrint");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // AutoReset means each Set from another instance is consumed by a single WaitOne.
            using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset, restoreEventName))
            using (var window = new PrinterWindow(args.FirstOrDefault(delegate(string arg) { return arg.StartsWith("https://", StringComparison.OrdinalIgnoreCase); }), inTray))
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                // Polling on a WinForms timer runs RestoreWindow on the UI thread without blocking
                // it.
                timer.Tick += delegate { if (signal.WaitOne(0)) window.RestoreWindow(); };
                timer.Start();
                Application.Run(window);
            }
        }
    }
}
