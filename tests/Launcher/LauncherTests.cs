/*
 * Tests the launcher end to end by serving an update over local HTTP and checking what it leaves
 * behind. Each test fills _served with the bytes to return for each path. RunLauncher then starts
 * the copied Launcher.dll under dotnet with the update URL. The assertions check the exit code and
 * the files left in the install and temp folders. The update zip holds an executable shell script
 * that writes started.marker, so WaitForMarker can see that the launcher started it.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Alvatro.Tests.Launcher
{
    // Runs the built launcher from a temp folder against an HttpListener on 127.0.0.1.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own root, and the
        /// install and tmp folders under it are removed together in Dispose.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("alvatro-launcher-").FullName;
        private readonly string _installDir;
        private readonly string _tempDir;
        private readonly Dictionary<string, byte[]> _served = new Dictionary<string, byte[]>();
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _baseUrl;

        public LauncherTests()
        {
            _installDir = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
            _tempDir = Directory.CreateDirectory(Path.Combine(_root, "tmp")).FullName;
            foreach (string name in new[] { "Launcher.dll", "Launcher.runtimeconfig.json", "Launcher.deps.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(_installDir, name));
            }

            // Binding port 0 makes the OS pick a free port, which is read and released so
            // HttpListener can bind that port by number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _baseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch
                {
                    // GetContextAsync throws once Dispose stops the listener, and this return ends
                    // the serving loop.
                    return;
                }
                // Keys have no leading slash, so /update.zip looks up "update.zip"; any path a
                // test did not set, such as an unset checksum file, gets 404.
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                if (_served.TryGetValue(path, out byte[] body))
                {
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        private static byte[] MakeUpdateZip()
        {
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            {
                ZipArchiveEntry exe = zip.CreateEntry("Alvatro.exe");
                // The upper 16 bits of ExternalAttributes hold the Unix mode, here a regular file
                // with rwxr-xr-x, so the extracted script stays runnable.
                exe.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using (var writer = new StreamWriter(exe.Open()))
                {
                    writer.Write("#!/bin/sh\necho started > started.marker\n");
                }
                using (var writer = new StreamWriter(zip.CreateEntry("Data/readme.txt").Open()))
                {
                    writer.Write("new data");
                }
            }
            // The bytes are taken only after the archive is disposed, because ZipArchive writes
            // its central directory on dispose.
            return memory.ToArray();
        }

        private int RunLauncher()
        {
            var start = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(_installDir, "Launcher.dll"), _baseUrl + "update.zip" },
                WorkingDirectory = _installDir,
            };
            // On Unix, .NET's Path.GetTempPath reads TMPDIR, so the launcher's alvatro_updater.zip
            // lands in _tempDir, where the tests look for it.
            start.Environment["TMPDIR"] = _tempDir;
            using Process process = Process.Start(start);
            process.WaitForExit(60000);
            return process.ExitCode;
        }

        private bool WaitForMarker()
        {
            string marker = Path.Combine(_installDir, "started.marker");
            // Polls up to 50 times at 100 ms, about 5 seconds, because the script may write the
            // marker after the launcher has exited.
            for (int i = 0; i < 50 && !File.Exists(marker); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(marker);
        }

        [Fact]
        public void UpdateIsCheckedUnpackedAndStarted()
        {
            byte[] zip = MakeUpdateZip();
            _served["update.zip"] = zip;
            // The checksum is uppercase hex plus a newline, and the test expects the launcher to
            // accept it as matching.
            _served["update.zip.sha256"] = Encoding.ASCII.GetBytes(Convert.ToHexString(SHA256.HashData(zip)) + "\n");

            Assert.Equal(0, RunLauncher());
            Assert.Equal("new data", File.ReadAllText(Path.Combine(_installDir, "Data", "readme.txt")));
            Assert.False(File.Exists(Path.Combine(_tempDir, "alvatro_updater.zip")));
            Assert.True(WaitForMarker());
        }

        [Fact]
        public void BadChecksumStopsTheUpdate()
        {
            _served["update.zip"] = MakeUpdateZip();
            // A checksum that differs from the zip's hash must make the launcher exit 1 without
            // unpacking and still remove the downloaded zip.
            _served["update.zip.sha256"] = Encoding.ASCII.GetBytes(new string('0', 64));

            Assert.Equal(1, RunLauncher());
            Assert.False(File.Exists(Path.Combine(_installDir, "Alvatro.exe")));
            Assert.False(File.Exists(Path.Combine(_tempDir, "alvatro_updater.zip")));
        }

        [Fact]
        public void MissingChecksumGoesOnUnchecked()
        {
            // With no .sha256 entry, Serve answers 404 for it, and the launcher is expected to
            // install and start anyway.
            _served["update.zip"] = MakeUpdateZip();

            Assert.Equal(0, RunLauncher());
            Assert.True(WaitForMarker());
        }

        [Fact]
        public void FailedDownloadStartsNothing()
        {
            // Nothing is served, so the request for update.zip itself gets 404.
            Assert.Equal(1, RunLauncher());
            Assert.False(File.Exists(Path.Combine(_installDir, "Alvatro.exe")));
        }

        public void Dispose()
        {
            // The listener is stopped before the folders are deleted, which ends Serve.
            _listener.Stop();
            Directory.Delete(_root, true);
        }
    }
}
