/*
 * End-to-end tests of the updater. Each test writes a release layout under its own temporary root,
 * starts a ReleaseServer on a free port and runs the copied Updater.exe. It then checks the
 * updater's stdout, the files left in app/, the analytics events the server received and the
 * arguments a restarted FanControl.exe wrote. The order matters: Write the release files, Serve,
 * optionally change _server.Answers, Run, then Restarted. Dispose stops the server and deletes the
 * root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Stubs;
using Xunit;

namespace Updater.Tests
{
    // Each test runs the built Updater.exe with mono, as users run it, in a folder of its own (app/), with stubs/ on PATH,
    // against a ReleaseServer on a port of its own serving release 250 laid out in release/.
    public class UpdaterTests : IDisposable
    {
        // A FanControl.exe that shows how it was restarted.
        private const string Script = "#!/bin/sh\necho \"$@\" > arguments.txt\n";
        /// <summary>
        /// The 4.8 zip's download path, with V250 matching the release number Serve uses. Tests
        /// replace or remove this answer to make the download or the extraction fail.
        /// </summary>
        private const string Asset48 = "/releases/download/V250/FanControl_net_4_8.zip";
        private static readonly string Built = Path.GetDirectoryName(typeof(UpdaterTests).Assembly.Location);
        private static readonly string Stubs = FindStubs();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh random folder
        /// under the temp path.
        /// </summary>
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private string App => Path.Combine(_root, "app");
        private ReleaseServer _server;
        private int _port;

        public void Dispose()
        {
            _server?.Stop();
            // An IOException while deleting, such as from a file still in use, is swallowed so
            // cleanup cannot fail a test.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private static string FindStubs()
        {
            var folder = new DirectoryInfo(Built);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent;
            return Path.Combine(folder.FullName, "stubs");
        }

        private void Write(string path, string content)
        {
            // Creates the parent folders first, so a nested path such as
            // release/FanControl_net_4_8/Plugins/Plugin.dll can be written into a fresh root.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, path)));
            File.WriteAllText(Path.Combine(_root, path), content);
        }

        private void Serve()
        {
            // Binding port 0 lets the OS pick a free port. The listener is stopped straight away
            // so the ReleaseServer's HttpListener can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // ReleaseServer reads release/ in its constructor, so release files must be written
            // before Serve. Any change after that has to go through _server.Answers.
            _server = new ReleaseServer(_port, 250, Path.Combine(_root, "release"));
            _server.Start();
        }

        private string Run(string args)
        {
            Directory.CreateDirectory(App);
            // File.Copy throws when the target already exists, so Run can be called only once per
            // test.
            File.Copy(Path.Combine(Built, "Updater.exe"), Path.Combine(App, "Updater.exe"));
            File.WriteAllText(Path.Combine(App, "Updater.exe.config"), File.ReadAllText(Path.Combine(Stubs, "Updater.exe.config")).Replace("127.0.0.1:5081", "127.0.0.1:" + _port));
            var start = new ProcessStartInfo("mono", "Updater.exe " + args) { WorkingDirectory = App, UseShellExecute = false, RedirectStandardOutput = true };
            // Putting stubs/ first on PATH makes programs the updater starts by name resolve there
            // before the system's.
            start.EnvironmentVariables["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(start))
            {
                // Reading all of stdout before WaitForExit keeps the child from blocking on a full
                // pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // The arguments that the restarted FanControl.exe got in app/.
        private string Restarted()
        {
            var file = new FileInfo(Path.Combine(App, "arguments.txt"));
            // The restarted program writes its arguments after the updater may already have
            // exited, so this polls up to 100 times at 100 ms, about ten seconds. It also waits
            // for a non-empty file, because the file can exist before echo has written to it.
            for (var i = 0; i < 100 && !(file.Exists && file.Length > 0); i++, file.Refresh()) Thread.Sleep(100);
            return File.ReadAllText(file.FullName).Trim();
        }

        [Fact]
        public void PortableUpdateExtractsReportsAndRestarts()
        {
            Write("release/FanControl_net_4_8/FanControl.exe", Script);
            // The sub-folder is zipped into FanControl_net_4_8.zip with its Plugins folder, so
            // this checks that nested entries are extracted.
            Write("release/FanControl_net_4_8/Plugins/Plugin.dll", "plugin");
            Serve();
            var output = Run("");
            Assert.Contains("/FanControl_net_4_8.zip", output);
            Assert.Contains("Success! Fan Control V250 will start...", output);
            Assert.Equal(Script, File.ReadAllText(Path.Combine(App, "FanControl.exe")));
            Assert.Equal("plugin", File.ReadAllText(Path.Combine(App, "Plugins", "Plugin.dll")));
            // Exactly one analytics event must arrive, reporting version 250, .NET 4 and a
            // portable install.
            Assert.Contains("\"params\":{\"version\":\"250\",\"dotnet_version\":\"4\",\"installer\":\"False\"}", Assert.Single(_server.Events));
            Assert.Equal("-w", Restarted());
        }

        [Theory]
        [InlineData("-v 7", true)]
        [InlineData("-v 9", false)]
        public void DotnetSevenAndAboveEightTakeTheNet8Zip(string args, bool deprecated)
        {
            Write("release/FanControl_net_4_8/FanControl.exe", Script);
            // Nothing in the latest-release answer checks request headers, whereas the GitHub API
            // refuses requests that carry no User-Agent.
            Write("release/FanControl_net_8_0/FanControl.dll", "net 8 build");
            Serve();
            var output = Run(args);
            Assert.Equal(deprecated, output.Contains("Requested .NET 7 version is deprecated. Updating to .NET 8 version."));
            Assert.Contains("/FanControl_net_8_0.zip", output);
            Assert.Equal("net 8 build", File.ReadAllText(Path.Combine(App, "FanControl.dll")));
            Assert.Contains("Success!", output);
        }

        [Fact]
        public void InstallerBesideTheProgramIsRunSilentlyAndDeleted()
        {
            Directory.CreateDirectory(Path.Combine(_root, "release"));
            File.Copy(Path.Combine(Built, "FanControl.exe"), Path.Combine(_root, "release", "FanControl_net_4_8_Installer.exe"));
            // Run is given no -i argument, so this empty unins000.exe in app/ is what this test
            // relies on to have the installer asset chosen.
            Write("app/unins000.exe", "");
            Serve();
            var output = Run("");
            Assert.Contains("/FanControl_net_4_8_Installer.exe", output);
            Assert.Contains("FanControl installer stand-in: installed silently", output);
            Assert.False(File.Exists(Path.Combine(App, "temp_fancontrol_installer.exe")));
            Assert.Contains("Success!", output);
        }

        [Fact]
        public void MissingInstallerRevertsToTheDefaultPortableZip()
        {
            Write("release/FanControl_net_4_8/FanControl.exe", Script);
            Serve();
            // This asks for the .NET 6 installer, which the release lacks. DefaultZipPath, which
            // ReleaseServer maps to the 4.8 zip, is what should be fetched instead.
            var output = Run("-i -v 6");
            Assert.Contains("Reverting to default portable version", output);
            Assert.Contains("/FanControl.Releases/master/FanControl.zip", output);
            Assert.Equal(Script, File.ReadAllText(Path.Combine(App, "FanControl.exe")));
            Assert.Contains("Success!", output);
        }

        [Fact]
        public void RunningFanControlIsEnded()
        {
            Write("release/FanControl_net_4_8/FanControl.exe", Script);
            Serve();
            // A copy of sleep named FanControl stands in for a running program. It lives in _root
            // rather than app/ and would run for 60 seconds unless the updater ends it.
            File.Copy("/bin/sleep", Path.Combine(_root, "FanControl"));
            using (var running = Process.Start(Path.Combine(_root, "FanControl"), "60"))
            {
                Run("");
                Assert.True(running.WaitForExit(5000));
            }
        }

        [Theory]
        [InlineData(ReleaseServer.LatestPath, null, "Fetching latest release:", false)]
        [InlineData(ReleaseServer.VersionPath, "{\"Checksums\":{}}", "Could not retrieve the version number", false)]
        [InlineData(ReleaseServer.VersionPath, "{\"Number\":250}", "Could not retrieve the checksums", false)]
        [InlineData(ReleaseServer.VersionPath, "{\"Number\":250,\"Checksums\":{}}", "Could not retrieve the FanControl checksum", false)]
        [InlineData(ReleaseServer.VersionPath, "{\"Number\":249,\"Checksums\":{\"FanControl_4_8\":\"0\"}}", "doesn't match latest release", false)]
        [InlineData(ReleaseServer.VersionPath, "{\"Number\":250,\"Checksums\":{\"FanControl_4_8\":\"0\"}}", "ERROR: Checksum validation failed.", true)]
        [InlineData(Asset48, null, "Download failed:", true)]
        public void FailureStopsTheUpdateAndRestartsTheProgram(string path, string answer, string message, bool downloading)
        {
            // The installed FanControl.exe, which a failed update leaves as it is.
            var installed = Script + "# V249\n";
            Write("release/FanControl_net_4_8/FanControl.exe", Script);
            Write("app/FanControl.exe", installed);
            Serve();
            if (answer == null) _server.Answers.Remove(path); else _server.Answers[path] = () => Encoding.UTF8.GetBytes(answer);
            var output = Run("");
            Assert.Contains(message, output);
            Assert.Equal(downloading, output.Contains("Downloading Fan Control"));
            Assert.DoesNotContain("Success!", output);
            Assert.Contains("Restarting Fan Control...", output);
            Assert.Equal(installed, File.ReadAllText(Path.Combine(App, "FanControl.exe")));
            Assert.Equal("-w", Restarted());
        }

        [Fact]
        public void ArchiveEntryOutsideTheFolderIsNotExtracted()
        {
            Write("release/FanControl_net_4_8/FanControl.exe", Script);
            Serve();
            // The zip holds one entry whose path climbs out of the target folder.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("../outside.txt").Open()))
            {
                writer.Write("outside");
            }
            // The method group is only called when a request arrives, after the using block has
            // disposed the archive and written the zip's central directory; MemoryStream.ToArray
            // still works on a disposed stream.
            _server.Answers[Asset48] = zip.ToArray;
            var output = Run("");
            Assert.Contains("Extract failed", output);
            Assert.DoesNotContain("Success!", output);
            // Such an entry, extracted relative to app/, would land in _root as outside.txt.
            Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
        }
    }
}
