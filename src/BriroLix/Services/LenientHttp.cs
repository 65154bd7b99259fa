/*
 * Fetches a URL body as a string. It first tries HttpClient over HTTP/1.0. If that throws a
 * transport error or yields a blank body, it writes a raw GET over a TCP or TLS socket and reads
 * until the peer closes. The raw path splits the headers at the first CRLFCRLF, rejects status
 * lines that are not 2xx, and de-chunks the body when the headers mention chunked encoding. Both
 * paths return null on a non-success status, and redirects are not followed, so a 3xx also yields
 * null.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BriroLix.Services
{
    /// <summary>
    /// HTTP GET that tolerates HTTP/1.0 Connection-close responses (no Content-Length,
    /// no Transfer-Encoding). BCL drops these as "incomplete"; we read the raw socket.
    /// </summary>
    public static class LenientHttp
    {
        /// <summary>
        /// The timeout covers the whole HttpClient request; a timeout surfaces as
        /// TaskCanceledException, which the exception filter below does not catch, so it propagates
        /// instead of falling back to the raw socket.
        /// </summary>
        public static async Task<string> GetStringAsync(
            string url, TimeSpan timeout, CancellationToken ct = default)
        {
            // first try the standard client (handles 99% of servers & all CL responses)
            try
            {
                using var handler = new HttpClientHandler();

                // Do not follow redirects
                handler.AllowAutoRedirect = false;

                using var http = new HttpClient(handler) { Timeout = timeout };

                using var req = new HttpRequestMessage(HttpMethod.Get, url);

                // Force HTTP/1.0 for old ONVIF firmware
                req.Version = System.Net.HttpVersion.Version10;

                // Connection: close asks the server to end the body by closing the socket,
                // matching the HTTP/1.0 request.
                req.Headers.ConnectionClose = true;
                req.Headers.ExpectContinue = false;

                // ResponseContentRead buffers the whole body inside SendAsync, so a body the
                // client judges incomplete throws here and is caught below.
                using var resp = await http.SendAsync(req,
                    HttpCompletionOption.ResponseContentRead, ct);

                if (!resp.IsSuccessStatusCode) return null;

                var content = await resp.Content.ReadAsStringAsync(ct);
                // A blank or whitespace-only body is treated like a failure and retried over the
                // raw socket.
                if (!string.IsNullOrWhiteSpace(content)) return content;
            }
            catch (Exception ex) when (
                ex is HttpRequestException or IOException or InvalidOperationException)
            {
                // fall through to raw socket
            }

            // ── raw socket fallback ── for "incomplete" responses ──
            return await GetLenientRawAsync(url, timeout, ct);
        }

        private static async Task<string> GetLenientRawAsync(
            string url, TimeSpan timeout, CancellationToken ct)
        {
            var uri = new Uri(url);
            // The linked source cancels on either the caller's token or the timeout, and its token
            // is passed to the connect, write and read calls.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);

            using var client = new System.Net.Sockets.TcpClient();
            await client.ConnectAsync(uri.Host, GetPort(uri), cts.Token);

            Stream stream = client.GetStream();

            // upgrade to TLS if needed
            if (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                var ssl = new SslStream(stream, false);
                await ssl.AuthenticateAsClientAsync(uri.Host);
                stream = ssl;
            }

            var request = $"GET {GetPathAndQuery(uri)} HTTP/1.0\r\n" +
                          $"Host: {uri.Host}\r\n" +
                          "Connection: close\r\n" +
                          "\r\n";

            var reqBytes = Encoding.ASCII.GetBytes(request);
            await stream.WriteAsync(reqBytes, 0, reqBytes.Length, cts.Token);
            await stream.FlushAsync(cts.Token);

            // read everything until the socket closes — this is the key:
            // without Content-Length or chunked, TCP close IS the end-of-stream signal
            using var ms = new MemoryStream();
            var buf = new byte[8192];
            int read;
            // ReadAsync returning 0 means the peer closed the connection; the whole response,
            // headers included, is buffered in memory first.
            while ((read = await stream.ReadAsync(buf, 0, buf.Length, cts.Token)) > 0)
                ms.Write(buf, 0, read);

            var all = ms.ToArray();

            // skip HTTP status line + headers (terminated by \r\n\r\n)
            var sep = Encoding.ASCII.GetBytes("\r\n\r\n");
            // Example: for HTTP/1.0 200 OK, headers, a blank line, then body, this is the index of
            // the first CR of the blank line, and bodyStart skips the four separator bytes.
            int headerEnd = IndexOf(all, sep);
            if (headerEnd < 0) return null; // couldn't find header termination

            int bodyStart = headerEnd + sep.Length;

            var headerStr = SafeAscii(all, 0, headerEnd);
            // an error status gives null, as on the standard path
            var status = headerStr.Split(' ', 3);
            // Splitting with a limit of 3 turns HTTP/1.0 200 OK into the version, 200 and the
            // rest, so any status code starting with 2 passes.
            if (status.Length < 2 || !status[1].StartsWith('2')) return null;

            // check for chunked transfer-encoding in headers
            if (headerStr.IndexOf("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase) >= 0 &&
                headerStr.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Both words are searched anywhere in the header block, so this branch runs
                // whenever some header contains Transfer-Encoding: and any header text contains
                // chunked.
                return DechunkToString(all, bodyStart, all.Length - bodyStart);
            }

            // The body is decoded as UTF-8 whatever charset the headers state.
            return Encoding.UTF8.GetString(all, bodyStart, all.Length - bodyStart);
        }

        // ── helpers ──

        private static int GetPort(Uri uri)
        {
            // IsDefaultPort is true when the URI has no explicit port or states its scheme's
            // default, so http maps to 80 and https to 443.
            if (uri.IsDefaultPort)
                return uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? 443 : 80;
            return uri.Port;
        }

        private static string GetPathAndQuery(Uri uri)
        {
            var pq = uri.PathAndQuery;
            return string.IsNullOrEmpty(pq) ? "/" : pq;
        }

        /// <summary>
        /// Naive byte search returning the first index where seq starts, or -1, including when data
        /// is shorter than seq.
        /// </summary>
        private static int IndexOf(byte[] data, byte[] seq)
        {
            for (int i = 0; i <= data.Length - seq.Length; i++)
            {
                int j = 0;
                for (; j < seq.Length; j++)
                    if (data[i + j] != seq[j]) break;
                if (j == seq.Length) return i;
            }
            return -1;
        }

        private static string SafeAscii(byte[] data, int offset, int count)
        {
            return Encoding.ASCII.GetString(data, offset, count);
        }

        /// <summary>
        /// Decodes chunked encoding: each chunk is a hex size line, CRLF, that many bytes, then
        /// CRLF, and a zero size ends the body, with trailers ignored; example: 5, CRLF, hello,
        /// CRLF, 0, CRLF, CRLF yields hello.
        /// </summary>
        private static string DechunkToString(byte[] data, int offset, int count)
        {
            int pos = offset;
            int end = offset + count;
            using var ms = new MemoryStream();
            while (pos < end)
            {
                // read chunk size line (hex)
                int lineEnd = -1;
                for (int i = pos; i + 1 < end; i++)
                    if (data[i] == '\r' && data[i + 1] == '\n') { lineEnd = i; break; }

                // A size line without CRLF, or one that is not plain hex such as one carrying
                // ;name=value extensions, stops decoding and returns what was gathered so far.
                if (lineEnd < 0 || !int.TryParse(
                    SafeAscii(data, pos, lineEnd - pos).Trim(),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var chunkSize))
                    break;

                pos = lineEnd + 2; // skip CRLF
                if (chunkSize == 0) break; // final chunk

                // A truncated last chunk copies only the bytes present, and the missing CRLF after
                // it ends the loop.
                var toCopy = Math.Min(chunkSize, end - pos);
                if (toCopy <= 0) break;
                ms.Write(data, pos, toCopy);
                pos += toCopy;

                // skip trailing CRLF after chunk data
                if (pos + 1 < end && data[pos] == '\r' && data[pos + 1] == '\n')
                    pos += 2;
                else break;
            }

            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
