using System;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

// Mono's PrinterSettings.InstalledPrinters is not safe to call from two threads at once, and the window
// and bridge tests both reach it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Through a PrintBridge on its own port with the RestoThermal queue that stubs/setup.sh adds to CUPS.
public class BridgeTests
{
    /// <summary>
    /// The bridge under test allows only this origin and this key, and each refusal test changes
    /// one of them.
    /// </summary>
    const string origin = "https://pokladna.example.cz", key = "klic";
    /// <summary>
    /// Sent as the print body and expected back byte for byte from the CUPS spool file.
    /// </summary>
    static readonly byte[] raster = { 0x1B, 0x40, 0x1D, 0x76, 0x30, 0, 1, 0, 2, 0, 0xFF, 0x81, 0x0A, 0x1D, 0x56, 0x42, 0 };

    static PrintBridge Bridge(string queue, int port)
    {
        return new PrintBridge(new[] { origin }, queue, key, "80mm", port);
    }

    /// <summary>
    /// Returns the HTTP status. A null from, withKey, type or body leaves that header or the body
    /// out, so a test can send a request with no Origin or no key.
    /// </summary>
    internal static int Call(int port, string method, string path, string from, string withKey, string type, byte[] body, out string reply, out WebHeaderCollection headers)
    {
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
        request.Method = method;
        if (from != null) request.Headers["Origin"] = from;
        if (withKey != null) request.Headers["X-Resto-Print-Key"] = withKey;
        if (type != null) request.ContentType = type;
        if (body != null) using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
        HttpWebResponse response;
        // GetResponse throws on 4xx and 5xx statuses, so the response carried by the exception is
        // read instead. A failure with no response, such as a refused connection, still throws.
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
        using (response)
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            reply = reader.ReadToEnd();
            headers = response.Headers;
            return (int)response.StatusCode;
        }
    }

    static int Call(int port, string method, string path, string from, string withKey, string type, byte[] body, out string reply)
    {
        WebHeaderCollection headers;
        return Call(port, method, path, from, withKey, type, body, out reply, out headers);
    }

    [Fact]
    public void PairingGivesKeyAndPaperOnce()
    {
        using (var bridge = Bridge("RestoThermal", 18761))
        {
            var code = Encoding.ASCII.GetBytes(bridge.PairCode());
            string reply;
            Assert.Equal(200, Call(18761, "POST", "/pair", origin, null, "text/plain", code, out reply));
            Assert.Equal("{\"key\":\"klic\",\"paper\":\"80mm\"}", reply);
            // Posting the same code again is refused, so a code pairs only once.
            Assert.Equal(403, Call(18761, "POST", "/pair", origin, null, "text/plain", code, out reply));
        }
    }

    [Fact]
    public void StatusNamesQueueOr404()
    {
        string reply;
        using (Bridge("RestoThermal", 18762))
            Assert.Equal(200, Call(18762, "GET", "/printer", null, key, null, null, out reply));
        Assert.Equal("{\"queue\":\"RestoThermal\",\"paper\":\"80mm\"}", reply);
        // The second bridge reuses port 18762, which works only because disposing the first one
        // released it. An unknown queue name answers 404.
        using (Bridge("NoSuchQueue", 18762))
            Assert.Equal(404, Call(18762, "GET", "/printer", null, key, null, null, out reply));
    }

    [Fact]
    public void PrintPutsTheBytesInOneCupsJob()
    {
        using (Bridge("RestoThermal", 18763))
        {
            string reply;
            Assert.Equal(200, Call(18763, "POST", "/print", origin, key, "application/octet-stream", raster, out reply));
            Assert.StartsWith("{\"job\":", reply);
            // The reply is {"job":N}, and Substring(7) skips the seven characters before the
            // number, so {"job":12} gives 12.
            int job = int.Parse(reply.Substring(7).TrimEnd('}'));
            // CUPS names the spool file after the job padded to five digits, so job 12 is read
            // from d00012-001.
            Assert.Equal(raster, File.ReadAllBytes("/var/spool/cups/d" + job.ToString("D5") + "-001"));
        }
    }

    [Fact]
    public void RefusesWhatItMustNotPrint()
    {
        using (Bridge("RestoThermal", 18764))
        {
            string reply;
            WebHeaderCollection headers;
            // Each request changes one thing from a valid print: a foreign origin, a wrong key,
            // GET, a text content type, then a body that is not raster data.
            Assert.Equal(403, Call(18764, "POST", "/print", "https://jiny.example.cz", key, "application/octet-stream", raster, out reply));
            Assert.Equal(403, Call(18764, "POST", "/print", origin, "spatny", "application/octet-stream", raster, out reply));
            Assert.Equal(405, Call(18764, "GET", "/print", origin, key, null, null, out reply));
            Assert.Equal(415, Call(18764, "POST", "/print", origin, key, "text/plain", raster, out reply));
            Assert.Equal(400, Call(18764, "POST", "/print", origin, key, "application/octet-stream", Encoding.ASCII.GetBytes("text"), out reply));
            // The preflight carries no key and still gets 204, with CORS headers naming the one
            // allowed origin, the method and the headers.
            Assert.Equal(204, Call(18764, "OPTIONS", "/print", origin, null, null, null, out reply, out headers));
            Assert.Equal(origin, headers["Access-Control-Allow-Origin"]);
            Assert.Equal("POST", headers["Access-Control-Allow-Methods"]);
            Assert.Equal("Content-Type, X-Resto-Print-Key", headers["Access-Control-Allow-Headers"]);
        }
    }
}
