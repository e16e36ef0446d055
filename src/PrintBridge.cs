/*
 * A loopback HTTP server lets web pages from listed origins pair with it once and then send raw
 * raster print jobs to one printer queue. The constructor starts the listener and a background
 * loop that passes each request to Reply. Reply checks the path, origin and method, then checks
 * either the one-time pairing code or the shared key. PairCode stores a short-lived code under the
 * pairing lock, and one /pair request can exchange it for the key and paper setting. Dispose
 * closes the listener, which makes GetContext throw so the loop exits.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public sealed class PrintBridge : IDisposable {
    private readonly HashSet<string> origins;
    private readonly string queue, key, paper;
    private readonly HttpListener listener = new HttpListener();
    private readonly object pairing = new object();
    private string code;
    private DateTime expires;
    public PrintBridge(IEnumerable<string> origins, string queue, string key, string paper, int port) {
        // Origin matching ignores case.
        this.origins = new HashSet<string>(origins, StringComparer.OrdinalIgnoreCase);
        this.queue = queue;
        this.key = key;
        this.paper = paper;
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        // A body that arrives slower than this is dropped by the listener. Mono's listener has no
        // TimeoutManager and throws NotImplementedException, so there it runs without one.
        try { listener.TimeoutManager.EntityBody = TimeSpan.FromSeconds(10); }
        catch (NotImplementedException) { }
        try {
            listener.Start();
        } catch {
            // A constructor that throws returns no object to dispose, so the listener is closed
            // here before rethrowing.
            listener.Close();
            throw;
        }
        // Requests are served one at a time on a thread-pool thread.
        Task.Run(Listen);
    }
    /// <summary>
    /// Thirty-two random bytes encode to 44 Base64 characters, ending in one '='.
    /// </summary>
    public static string NewKey() {
        var bytes = new byte[32];
        using (var random = RandomNumberGenerator.Create()) {
            random.GetBytes(bytes);
        }
        return Convert.ToBase64String(bytes);
    }
    public string PairCode() {
        lock (pairing) {
            // Removing the padding and swapping '+' and '/' gives a URL-safe 43-character code,
            // which fits the 64-byte limit that /pair reads. Each call replaces any earlier code.
            code = NewKey().TrimEnd('=').Replace('+', '-').Replace('/', '_');
            expires = DateTime.UtcNow.AddMinutes(2);
            return code;
        }
    }
    private void Listen() {
        while (listener.IsListening) {
            HttpListenerContext context;
            try {
                context = listener.GetContext();
            } catch (HttpListenerException) { break; } catch (ObjectDisposedException) { break; }
            try {
                try {
                    Reply(context);
                } catch {
                    // The status can't be changed once headers have gone out, and in that case the
                    // error is ignored.
                    try { context.Response.StatusCode = 503; }
                    catch (InvalidOperationException) { }
                }
            } finally {
                // Closing throws when the client has already gone, and the loop must still serve
                // the next request.
                try { context.Response.Close(); }
                catch (HttpListenerException) { }
            }
        }
    }
    private static byte[] Read(HttpListenerRequest request, int maximum) {
        // An unknown length reports -1 and is rejected along with empty or oversized bodies. A
        // null return makes the caller answer 403 or 400.
        if (request.ContentLength64 < 1 || request.ContentLength64 > maximum) { return null; }
        byte[] body = new byte[(int) request.ContentLength64];
        int offset = 0;
        while (offset < body.Length) {
            int size = request.InputStream.Read(body, offset, body.Length - offset);
            // If the stream ends before the declared length arrives, the body is treated as
            // invalid.
            if (size == 0) { return null; }
            offset += size;
        }
        return body;
    }
    private void Reply(HttpListenerContext context) {
        var request = context.Request;
        var response = context.Response;
        string origin = request.Headers["Origin"];
        bool pair = request.RawUrl == "/pair", status = request.RawUrl == "/printer";
        bool originPresent = !String.IsNullOrEmpty(origin), trustedOrigin = originPresent && origins.Contains(origin);
        // Requests with no Origin header, such as non-browser local clients, may reach /printer
        // and /print but still need the key. Pairing and preflight require a listed origin.
        if (!(pair || status || request.RawUrl == "/print") || (pair && !trustedOrigin)
            || (originPresent && !trustedOrigin) || (request.HttpMethod == "OPTIONS" && !trustedOrigin)) {
            response.StatusCode = 403;
            return;
        }
        if (trustedOrigin) {
            response.Headers.Add("Access-Control-Allow-Origin", origin);
            response.Headers.Add("Vary", "Origin");
        }
        response.Headers.Add("Cache-Control", "no-store");
        if (request.HttpMethod == "OPTIONS") {
            response.Headers.Add("Access-Control-Allow-Methods", status ? "GET" : "POST");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, X-Resto-Print-Key");
            response.StatusCode = 204;
            return;
        }
        // /printer accepts only GET, and /pair and /print accept only POST.
        if (request.HttpMethod != (status ? "GET" : "POST")) {
            response.StatusCode = 405;
            return;
        }
        string reply;
        if (pair) {
            byte[] requested = Read(request, 64);
            string claimed = requested == null ? "" : Encoding.ASCII.GetString(requested);
            lock (pairing) {
                // Clearing the code under the lock makes it single-use, even with a concurrent
                // PairCode call. A code is refused two minutes after it was issued.
                if (code == null || DateTime.UtcNow >= expires || claimed != code) {
                    response.StatusCode = 403;
                    return;
                }
                code = null;
            }
            // Only this response carries the shared key.
            reply = "{\"key\":\"" + key + "\",\"paper\":\"" + paper + "\"}";
        } else {
            if (request.Headers["X-Resto-Print-Key"] != key) {
                response.StatusCode = 403;
                return;
            }
            if (status) {
                // The status answer is 404 when the configured queue isn't an installed printer.
                if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(queue, StringComparer.OrdinalIgnoreCase)) {
                    response.StatusCode = 404;
                    return;
                }
                reply = new JavaScriptSerializer().Serialize(new {
                    queue = queue, paper = paper
                });
                WriteJson(response, reply);
                return;
            }
            if (request.ContentType != "application/octet-stream") {
                response.StatusCode = 415;
                return;
            }
            // Print bodies are capped at 2 MiB (2097152 bytes).
            var printing = Read(request, 2097152);
            if (printing == null || !RestoRawPrint.IsRaster(printing)) {
                response.StatusCode = 400;
                return;
            }
            // The job number returned by RestoRawPrint.Send is sent back to the caller.
            reply = "{\"job\":" + RestoRawPrint.Send(queue, printing) + "}";
        }
        WriteJson(response, reply);
    }
    private static void WriteJson(HttpListenerResponse response, string json) {
        byte[] body = Encoding.UTF8.GetBytes(json);
        response.ContentType = "application/json";
        // The length is set before writing so the response is sent with Content-Length rather than
        // chunked.
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
    public void Dispose() {
        listener.Close();
    }
}
