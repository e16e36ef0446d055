/*
 * Builds the settings window by reflection and calls its private methods for origin parsing and
 * saving. The static constructor points user data and the registry at a temporary folder before
 * any test runs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The window's jobs under Mono and Xvfb, its private members reached by reflection.
public class WindowTests
{
    static readonly string data = Path.Combine(Path.GetTempPath(), "restoprint-" + Guid.NewGuid().ToString("N"));
    static readonly Type window;

    static WindowTests()
    {
        // Mono reads XDG_DATA_HOME for LocalApplicationData and MONO_REGISTRY_PATH for the registry,
        // so no test touches a real user's settings.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(data, "registry"));
        window = typeof(PrintBridge).Assembly.GetType("PrinterWindow");
    }

    static object Invoke(object target, string name, params object[] args)
    {
        // Finds a non-public method by name, with a null target for a static one. The inner
        // exception is rethrown, so Assert.Throws sees InvalidDataException rather than the
        // reflection wrapper.
        try { return window.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    static T Field<T>(object target, string name)
    {
        return (T)window.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    static string Encoded(string text)
    {
        // Base64url without padding, so "ab" becomes YWI= and then YWI.
        return Convert.ToBase64String(Encoding.ASCII.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    [Fact]
    public void SiteComesFromTheDownloadName()
    {
        // A copy suffix such as " (2)" after the encoded name still yields the site. An origin
        // with a path, or one using plain http, yields null.
        Assert.Equal("https://pokladna.example.cz", Invoke(null, "DownloadOrigin", "/home/pokladna/Stažené/RestoPrint-" + Encoded("https://pokladna.example.cz") + " (2).exe"));
        Assert.Null(Invoke(null, "DownloadOrigin", "/tmp/RestoPrint-" + Encoded("https://pokladna.example.cz/admin") + ".exe"));
        Assert.Null(Invoke(null, "DownloadOrigin", "/tmp/RestoPrint-" + Encoded("http://pokladna.example.cz") + ".exe"));
    }

    [Fact]
    public void ExtraOriginsAreExactHttpsOrigins()
    {
        // The site and the extra lines merge into one list in which case, a trailing slash,
        // surrounding spaces and blank lines make no difference, so these entries give two
        // origins.
        Assert.Equal(new[] { "https://a.example.cz", "https://b.example.cz" }, Invoke(null, "BuildAllowedOrigins", "https://a.example.cz", "https://B.example.cz\r\n\r\n https://b.example.cz/\nhttps://A.example.cz"));
        // A path, plain http or a user name in any extra origin makes the whole list invalid.
        Assert.Throws<InvalidDataException>(() => Invoke(null, "BuildAllowedOrigins", "", "https://b.example.cz/cesta"));
        Assert.Throws<InvalidDataException>(() => Invoke(null, "BuildAllowedOrigins", "", "http://b.example.cz"));
        Assert.Throws<InvalidDataException>(() => Invoke(null, "BuildAllowedOrigins", "", "https://jmeno@b.example.cz"));
    }

    [Fact]
    public void SaveWritesTheSettingsAndStartsTheBridge()
    {
        using (var form = (Form)Activator.CreateInstance(window, null, false))
        {
            Field<TextBox>(form, "site").Text = "pokladna.example.cz";
            Field<TextBox>(form, "allowedOrigins").Text = "https://druha.example.cz";
            Field<ComboBox>(form, "queue").SelectedItem = "RestoThermal";
            Assert.True((bool)Invoke(form, "Apply", true), Field<Label>(form, "status").Text);
            var folder = Path.Combine(data, "RestoExpress");
            // No paper was chosen, so the third settings line is 58mm.
            Assert.Equal(new[] { "https://pokladna.example.cz", "RestoThermal", "58mm" }, File.ReadAllLines(Path.Combine(folder, "printer-settings")));
            Assert.Equal(new[] { "https://druha.example.cz" }, File.ReadAllLines(Path.Combine(folder, "allowed-origins.txt")));
            string reply;
            // Saving also starts a bridge on port 18758 that accepts the extra origin with the key
            // the window wrote.
            Assert.Equal(200, BridgeTests.Call(18758, "GET", "/printer", "https://druha.example.cz", File.ReadAllText(Path.Combine(folder, "raw-print-key")), null, null, out reply, out _));
        }
    }
}
