using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace StreamableDownloader.Tests
{
    /// <summary>
    /// The Streamable stand-in, started once on a free port with an account and files that it writes.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string User = "user1";
        public const string Password = "secret";

        // Newest first. The titles show Run's name rules: none, .flv kept, forbidden characters, no extension, a title used twice.
        public static readonly string[] Titles = { "", "a/b: c?", "intro.flv", "clip", "clip" };

        private readonly Session stub;

        public StandIn()
        {
            string data = Directory.CreateTempSubdirectory().FullName;
            var videos = Titles.Select((title, i) => new Dictionary<string, object>
            {
                ["title"] = title, ["file"] = $"video{i}.bin", ["date_added"] = $"2026-0{9 - i}-01T00:00:00Z",
                ["width"] = 1280, ["height"] = 720, ["framerate"] = 30, ["duration"] = 3725.4 * i, ["bitrate"] = 800000, ["audio_channels"] = i
            }).ToArray();
            // Video i holds 1536 × (i + 1) bytes, each byte (b × (i + 3)) truncated to a byte, so
            // sizes and contents differ per video.
            Contents = Titles.Select((title, i) => Enumerable.Range(0, 1536 * (i + 1)).Select(b => (byte)(b * (i + 3))).ToArray()).ToArray();
            for (int i = 0; i < Titles.Length; i++)
            {
                File.WriteAllBytes(Path.Combine(data, $"video{i}.bin"), Contents[i]);
            }

            var account = new { user_name = User, email = "user1@example.com", password = Password, videos };
            File.WriteAllText(Path.Combine(data, "accounts.json"), JsonSerializer.Serialize(new[] { account }));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port, which is released again for the stub to
            // bind.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            stub = new Session("dotnet", new Dictionary<string, string>(), Path.Combine(AppContext.BaseDirectory, "Streamable.dll"), data, port.ToString());
            string started = stub.WaitFor("certificate: ");
            // 13 is the length of "certificate: ", so the rest of the line is the PEM file path.
            Certificate = started.Substring(started.IndexOf("certificate: ") + 13);
            Api = $"https://localhost:{port}";
            Environment = new Dictionary<string, string> { ["STREAMABLE_API"] = Api, ["SSL_CERT_FILE"] = Certificate };
        }

        public byte[][] Contents { get; }

        public string Api { get; }

        public string Certificate { get; }

        public Dictionary<string, string> Environment { get; }

        public void Dispose()
        {
            stub.Dispose();
        }
    }
}
