/*
 * Runs the built BackEnd.dll as its own process in a fresh temp folder, with a settings XML, an
 * attachment and a cached OAuth token, and points GMAIL_API_URI at a local HttpListener. The
 * listener takes one request, reads the message from it, answers with the status the test picks,
 * and hands back the method and path, the Authorization header and the parsed MimeMessage. The
 * tests check the recipients, Bcc and attachment, and the exit codes: 1 after a send the listener
 * answers with 200, and 0 for bad arguments, a missing tag or a 400 reply.
 */
using MimeKit;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace BackEnd.Tests {
    public class SendTests {
        const string Plain = "<stat><id>client</id><from_mail>s@x.org</from_mail><from_name>Sender</from_name><to_mail>a@x.org; b@x.org</to_mail>"
            + "<to_name>Customer</to_name><cco></cco><asunto>Invoice</asunto><msg>See attached.</msg><adjunto></adjunto></stat>";

        // Runs the program with a fresh token against a listener that answers a send with the given status.
        static (int code, string output, (string request, string auth, MimeMessage message) sent) Run(string settings, int status, params string[] args) {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, @"C:\MySQL\FE\stat.xml"), settings);
            File.WriteAllText(Path.Combine(folder, "a.txt"), "attached");
            var store = Directory.CreateDirectory(Path.Combine(folder, "google-filedatastore/Google.Apis.Auth")).FullName;
            File.WriteAllText(Path.Combine(store, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-s@x.org"), "{\"access_token\":\"stored\",\"expires_in\":3600,"
                + "\"scope\":\"https://www.googleapis.com/auth/gmail.send\",\"IssuedUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
            // Binding port 0 makes the OS pick a free port. The probe is then stopped so the
            // HttpListener can claim that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            // Only the first request is accepted, so a second send from the program would get no
            // answer.
            var received = listener.GetContextAsync().ContinueWith(task => {
                var request = task.Result.Request;
                // The body is read as gzip because the Google client compresses request bodies.
                // The raw field holds the whole MIME message in base64.
                var raw = JsonDocument.Parse(new GZipStream(request.InputStream, CompressionMode.Decompress)).RootElement.GetProperty("raw");
                var message = MimeMessage.Load(new MemoryStream(Convert.FromBase64String(raw.GetString())));
                task.Result.Response.StatusCode = status;
                task.Result.Response.Close();
                return (request.HttpMethod + " " + request.Url.AbsolutePath, request.Headers["Authorization"], message);
            });
            var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "BackEnd.dll"), .. args]) {
                WorkingDirectory = folder, RedirectStandardOutput = true
            };
            // With XDG_DATA_HOME set to folder, the program's per-user data folder on Unix
            // resolves inside folder, where the token store was created.
            start.Environment["XDG_DATA_HOME"] = folder;
            start.Environment["GMAIL_API_URI"] = address;
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // If no request arrives within 2 seconds after exit, every part of sent is null, which
            // FailuresExitZero uses to show nothing was sent.
            var sent = received.Wait(2000) ? received.Result : default;
            listener.Close();
            return (process.ExitCode, output, sent);
        }

        [Fact]
        public void SendsToEveryRecipientWithBccAndAttachment() {
            var (code, _, (request, auth, message)) = Run(Plain.Replace("<cco>", "<cco>c@x.org").Replace("<adjunto>", "<adjunto>a.txt"), 200, "secret");
            Assert.Equal((1, "POST /gmail/v1/users/me/messages/send", "Bearer stored"), (code, request, auth));
            Assert.Equal("\"Sender\" <s@x.org>|\"Customer\" <a@x.org>, \"Customer\" <b@x.org>|\"c@x.org\" <c@x.org>|Invoice|See attached.",
                string.Join("|", message.From, message.To, message.Bcc, message.Subject, message.TextBody));
            var attachment = (TextPart)Assert.Single(message.Attachments);
            Assert.Equal("a.txt attached", attachment.FileName + " " + attachment.Text);
        }

        [Fact]
        public void EmptyCcoAndAdjuntoSendNoBccAndNoAttachment() {
            var message = Run(Plain, 200, "secret").sent.message;
            Assert.Empty(message.Bcc);
            Assert.Empty(message.Attachments);
        }

        [Fact]
        public void FailuresExitZero() {
            var noArgument = Run(Plain, 200);
            // With no argument, the program prints "Invalid args" and makes no request.
            Assert.Equal((0, "Invalid args\n", null), (noArgument.code, noArgument.output, noArgument.sent.request));
            var missingTag = Run(Plain.Replace("<msg>See attached.</msg>", ""), 200, "secret");
            Assert.Equal((0, null), (missingTag.code, missingTag.sent.request));
            // Removing the msg element makes the program fail with a NullReferenceException in its
            // output, yet it still exits 0 without sending.
            Assert.Contains("NullReferenceException", missingTag.output);
            Assert.Equal(0, Run(Plain, 400, "secret").code);
        }
    }
}
