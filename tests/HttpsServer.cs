/*
 * Generates a one-day RSA certificate with the openssl command-line tool, turns it into a
 * password-protected PKCS#12 file and loads it. It then accepts TLS connections on a loopback port
 * the OS picks. Each connection is answered on its own task: the request head is read until the
 * blank line, the path is taken from the request line, and the reply is 302 for a Redirects entry,
 * 200 with the file's bytes if it exists under Folder, or 404. The certificate check is set
 * process-wide through ServicePointManager, so the constructor installs it and Dispose clears it;
 * a second server would replace the first one's check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Maincrampf.Tests {
    /// <summary>
    /// Serves a folder over HTTPS on 127.0.0.1 with a new self-signed certificate that only this
    /// test process trusts, and answers the paths in Redirects with 302 and their Location.
    /// </summary>
    internal sealed class HttpsServer : IDisposable {
        /// <summary>
        /// Address ends in a slash so callers can append relative paths such as
        /// "pack/release.json".
        /// </summary>
        public readonly string Folder, Address;
        /// <summary>
        /// Keys are request paths after unescaping and without the leading slash, for example
        /// "moved/release.json"; values go into the Location header exactly as given.
        /// </summary>
        public readonly Dictionary<string, string> Redirects = new Dictionary<string, string>();
        /// <summary>
        /// Port 0 makes the OS choose a free port; the real port can only be read from
        /// LocalEndpoint after Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 certificate;

        public HttpsServer(string folder) {
            Folder = folder;
            Directory.CreateDirectory(folder);
            string key = Path.Combine(folder, "key.pem"), cert = Path.Combine(folder, "cert.pem"), pfx = Path.Combine(folder, "cert.pfx");
            // -nodes leaves the key unencrypted so the pkcs12 step can read it without a
            // passphrase; the CN matches the host used in Address.
            Openssl("req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout \"" + key + "\" -out \"" + cert + "\"");
            // Selects SHA1/3DES PKCS#12 algorithms instead of openssl's defaults; the password
            // "test" must match the one passed to X509Certificate2 below.
            Openssl("pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:test -inkey \"" + key + "\" -in \"" + cert + "\" -out \"" + pfx + "\"");
            certificate = new X509Certificate2(pfx, "test");
            // Compares thumbprints, so this exact certificate passes whatever the chain errors
            // are, and any other certificate is refused for every request in the process.
            ServicePointManager.ServerCertificateValidationCallback = (sender, presented, chain, errors) => presented != null && presented.GetCertHashString() == certificate.GetCertHashString();
            listener.Start();
            Address = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            // Serve runs in the background, unawaited, until Dispose stops the listener.
            Task.Run(Serve);
        }

        static void Openssl(string arguments) {
            // Only stderr is redirected, and it is read to the end before WaitForExit so that a
            // full pipe cannot block openssl.
            using (Process process = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true })) {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new IOException("openssl " + arguments + ": " + error);
            }
        }

        async Task Serve() {
            while (true) {
                TcpClient client;
                // Stop in Dispose makes the pending accept throw one of these two exceptions,
                // which ends the loop.
                try { client = await listener.AcceptTcpClientAsync(); } catch (ObjectDisposedException) { return; } catch (SocketException) { return; }
                // Not awaited, so a slow client does not delay the next accept.
                var ignored = Task.Run(() => Answer(client));
            }
        }

        void Answer(TcpClient client) {
            using (client)
            using (var stream = new SslStream(client.GetStream())) {
                try {
                    stream.AuthenticateAsServer(certificate);
                    var head = new StringBuilder();
                    // Reads one byte at a time so it stops exactly after "\r\n\r\n"; a client that
                    // closes earlier gets no reply.
                    while (!head.ToString().EndsWith("\r\n\r\n")) { int next = stream.ReadByte(); if (next < 0) return; head.Append((char)next); }
                    // The second space-separated token is the request target: "GET
                    // /pack/release.json HTTP/1.1" gives "pack/release.json", which is both a
                    // Redirects key and a path relative to Folder.
                    string path = Uri.UnescapeDataString(head.ToString().Split(' ')[1].TrimStart('/'));
                    string file = Path.Combine(Folder, path), location;
                    byte[] body = new byte[0];
                    string status = "404 Not Found", extra = "";
                    // Redirects are checked before files, so a redirected path is never served
                    // even if a file with that name exists.
                    if (Redirects.TryGetValue(path, out location)) { status = "302 Found"; extra = "Location: " + location + "\r\n"; }
                    else if (File.Exists(file)) { status = "200 OK"; body = File.ReadAllBytes(file); }
                    // Content-Length plus Connection: close tell the client where the body ends;
                    // the stream is disposed right after the body is written.
                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + extra + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(header, 0, header.Length);
                    stream.Write(body, 0, body.Length);
                } catch (IOException) { }
            }
        }

        /// <summary>
        /// Stop ends Serve's loop, and clearing the callback gives later code in the process the
        /// default certificate checks again.
        /// </summary>
        public void Dispose() {
            listener.Stop();
            ServicePointManager.ServerCertificateValidationCallback = null;
        }
    }
}
