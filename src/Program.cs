/*
 * Console updater that replaces an installer-based or portable copy of the app in its own folder
 * with the latest release. Update(args) picks the .NET major version and the install type. The
 * second overload then fetches the release listing and version.json, requires their version
 * numbers to agree, reports analytics, downloads the asset and stops the running app. It then
 * checks the MD5 checksum and either runs the installer silently or extracts the zip over the
 * install folder. Each fallible step returns a Result, and any failure makes Update return false,
 * after which Main relaunches the existing executable if it is present.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Updater
{
    class Program
    {
        /// <summary>
        /// Used for the version.json request and for analytics; the release lookup and the download
        /// each build their own client with extra headers.
        /// </summary>
        private static readonly HttpClient _httpClient;

        private static readonly string DEFAULT_DOWNLOAD_URL = ConfigurationManager.AppSettings["DefaultDownloadUrl"] ?? "https://downloads.example/FanControl.Releases/master/FanControl.zip";
        private static readonly string LATEST_RELEASE_URL = ConfigurationManager.AppSettings["LatestReleaseUrl"] ?? "https://api.downloads.example/repos/fancontrol.releases/releases/latest";
        private static readonly string VERSION_URL = ConfigurationManager.AppSettings["VersionUrl"] ?? "https://downloads.example/FanControl.Releases/master/version.json";
        private const string TEMP_INSTALLER_FILE = "temp_fancontrol_installer.exe";

        /// <summary>
        /// This is the folder that holds the updater assembly. Update makes it the current
        /// directory, so relative paths such as the temporary installer file and the executable
        /// check in Main resolve there.
        /// </summary>
        private static string WORKING_DIR;

        static Program()
        {
            WORKING_DIR = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _httpClient = new HttpClient();
            // Sends Cache-Control: no-cache on every request of the shared client, asking caches
            // on the way not to answer with a stored copy of version.json.
            _httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        }

        static async Task Main(string[] args)
        {
            Console.WriteLine("Fan Control Updater");
            Console.WriteLine("");

            // False means no new version was started, so the old executable is relaunched after a
            // five-second pause; on success Update has already started the new one.
            bool updateSuccess = await Update(args);

            if (!updateSuccess && File.Exists("FanControl.exe"))
            {
                Console.WriteLine("Restarting Fan Control...");
                await Task.Delay(5000);
                StartFanControl();
            }
        }

        private static async Task<bool> Update(string[] args)
        {
            // Must run first, because every later relative file operation and Main's existence
            // check depend on the current directory being the updater's folder.
            Directory.SetCurrentDirectory(WORKING_DIR);
            var currentDirectory = new DirectoryInfo(Directory.GetCurrentDirectory());
            Console.WriteLine("Updater target directory: " + currentDirectory.FullName);

            // The value after -v picks the .NET build, and a missing flag or a non-numeric value
            // falls back to 4. For example, -v 7 becomes 8 below, -v 9 is capped to 8, and -v 6
            // passes through unchanged.
            var dotnetMajorVersion = ExtractArgumentOption(args, new[] { "-v", }, out var dotnetVersion) && int.TryParse(dotnetVersion, out var versionNumber)
                ? versionNumber
                : 4;

            if (dotnetMajorVersion == 7)
            {
                Console.WriteLine("Requested .NET 7 version is deprecated. Updating to .NET 8 version.");
                dotnetMajorVersion = 8;
            }
            else if (dotnetMajorVersion > 8)
            {
                dotnetMajorVersion = 8;
            }

            // The -i flag needs no value; without it, an uninstaller matching unins*.exe in the
            // folder marks an installer-based install.
            var useInstaller = ExtractArgumentOption(args, new[] { "-i", }, out _)
                || currentDirectory.EnumerateFiles("unins*.exe").Any();

            return await Update(currentDirectory, dotnetMajorVersion, useInstaller);
        }
        private static async Task<bool> Update(DirectoryInfo workingDir, int dotnetMajorVersion, bool useInstaller)
        {
            var typeDefinition = useInstaller ? "installer" : "portable";
            Console.WriteLine("Detected " + typeDefinition + " version");
            var latestReleaseResult = await GetLatestReleaseAsync();
            if (!latestReleaseResult.IsSuccess)
            {
                OnException(latestReleaseResult.Exception, "Fetching latest release");
                return false;
            }

            // GetDownloadUrl falls back to the default zip URL when no asset matches. A zip URL
            // while installer mode is requested therefore means no installer exists for this .NET
            // version, and the code switches to the portable .NET 4 build, whose checksum is
            // looked up next.
            var downloadUrl = GetDownloadUrl(dotnetMajorVersion, useInstaller, latestReleaseResult.Content);

            if (downloadUrl.EndsWith("zip") && useInstaller)
            {
                Console.WriteLine(string.Format("Could not find a fan control installer with .NET version {0}", dotnetMajorVersion));
                Console.WriteLine("Reverting to default portable version");
                useInstaller = false;
                dotnetMajorVersion = 4;
            }

            var infoResult = await GetRemoteVersionNumberAndHash(dotnetMajorVersion, useInstaller);
            if (!infoResult.IsSuccess)
            {
                OnException(infoResult.Exception, "Version number");
                return false;
            }
            // Requires version.json and the release listing to agree. A Number of 215 matches tag
            // v215 or V215 once the tag is lowercased and its leading v is stripped; any mismatch
            // aborts before downloading.
            if (infoResult.Content.Item1.ToString().ToLowerInvariant() != latestReleaseResult.Content.TagName.ToLowerInvariant().TrimStart('v'))
            {
                OnError(string.Format("Version.json ({0}) info doesn't match latest release ({1})", infoResult.Content.Item1, latestReleaseResult.Content.TagName), "Release ");
                return false;
            }
            var (remoteVersion, expectedHash) = infoResult.Content;


            // Send ga
            var ga = new GoogleAnalytics(_httpClient);
            // The returned Result is ignored, so an analytics failure never stops the update.
            await ga.Send(remoteVersion, dotnetMajorVersion, useInstaller);

            Console.WriteLine(string.Format("Downloading Fan Control v{0}... from {1}", remoteVersion, downloadUrl));
            var downloadResult = await TryDownload(downloadUrl);
            if (!downloadResult.IsSuccess)
            {
                OnException(downloadResult.Exception, "Download failed");
                return false;
            }

            // Stops the running app before any file is written, and its return value is ignored.
            // From here on, a failed checksum or extract returns false, so Main relaunches the
            // existing executable.
            CloseFanControlIfOpened();

            // The portable archive is extracted into a temporary folder first, and over the install only once its checksum is valid
            var archive = new MemoryStream();
            var extractDir = new DirectoryInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            // The installer is written to TEMP_INSTALLER_FILE in the working folder so that it can
            // be hashed and then executed from there.
            if (useInstaller && downloadUrl.EndsWith(".exe"))
            {
                // We don't extract, we download the temp file
                using (FileStream file = File.Create(TEMP_INSTALLER_FILE))
                {
                    await downloadResult.Content.CopyToAsync(file);
                }
            }
            // We rely on it being called "FanControl.zip", this means that the default must always be this name
            else
            {
                Console.WriteLine("Extracting archive...");
                // The download is buffered in memory because it is read twice: once into the
                // temporary folder for the checksum, and again over the install folder after
                // validation. Each pass gets a fresh MemoryStream from ToArray, since ZipArchive
                // disposes the stream it is given.
                await downloadResult.Content.CopyToAsync(archive);
                var extractResult = Extract(new MemoryStream(archive.ToArray()), extractDir);
                if (!extractResult.IsSuccess)
                {
                    Console.WriteLine(string.Format("Extract failed: {0}", extractResult.Exception));
                    return false;
                }
            }

            // The checksum covers one file. For portable builds it is the .dll when the .NET major
            // version is 7 or higher and the .exe otherwise, so after the .NET 4 fallback the .exe
            // is hashed; for installers it is the downloaded installer itself.
            string filePath;
            if (!useInstaller)
            {
                // Portable version
                filePath = Path.Combine(extractDir.FullName, dotnetMajorVersion >= 7 ? "FanControl.dll" : "FanControl.exe");
            }
            else
            {
                filePath = TEMP_INSTALLER_FILE;
            }

            Console.WriteLine("Validating checksums...");
            // Hashed before the temporary folder is deleted, because for portable builds filePath
            // points inside it.
            var hashString = GetHashString(filePath);
            if (!useInstaller)
            {
                extractDir.Delete(true);
            }
            // GetHashString already yields lowercase hex without separators, so only the expected
            // value needs lowercasing.
            if (hashString != expectedHash.ToLowerInvariant())
            {
                Console.WriteLine("ERROR: Checksum validation failed.");
                Console.WriteLine($"ERROR: Actual: {hashString} | Expected: {expectedHash}");
                return false;
            }

            if (useInstaller)
            {
                Console.WriteLine("Running the installer...");
                // /SILENT is passed to the installer unchanged, and the updater blocks until the
                // installer process exits.
                var process = Process.Start(TEMP_INSTALLER_FILE, "/SILENT");
                process.WaitForExit();

                // Fix for the race condition for File.Delete() when the installer wasn't quite done closing but the exit code was received
                await Task.Delay(500);
                File.Delete(TEMP_INSTALLER_FILE);

                // The exit code is read after the temporary file is deleted, and any nonzero code
                // counts as failure.
                if (process.ExitCode != 0)
                {
                    Console.WriteLine($"Installer failed and exited with code {process.ExitCode}");
                    return false;
                }
            }
            else
            {
                // Reached only when the checksum matched. File.Create overwrites each file the
                // archive contains, and files absent from the archive are left as they are.
                var extractResult = Extract(new MemoryStream(archive.ToArray()), workingDir);
                if (!extractResult.IsSuccess)
                {
                    Console.WriteLine(string.Format("Extract failed: {0}", extractResult.Exception));
                    return false;
                }
            }

            Console.WriteLine(string.Format("Success! Fan Control V{0} will start...", remoteVersion));
            await Task.Delay(TimeSpan.FromSeconds(1));
            StartFanControl(workingDir.FullName);
            return true;
        }

        private static void StartFanControl(string workingDir = null)
        {
            // Goes through cmd start /B with no console window, so the app is not tied to this
            // process's window; -w is passed to the executable unchanged.
            Process.Start(new ProcessStartInfo("cmd", $@"/C start /B FanControl.exe -w")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WorkingDirectory = workingDir ?? Directory.GetCurrentDirectory()
            });
        }
        private static async Task<Result<(int,string)>> GetRemoteVersionNumberAndHash(int dotnetMajorVersion, bool installer)
        {
            try
            {
                var text = await _httpClient.GetStringAsync(VERSION_URL);
                var json = new JavaScriptSerializer();
                var versionInfoJson = json.Deserialize<Dictionary<string, object>>(text);

                // JavaScriptSerializer yields an int for a whole number that fits in Int32 and a
                // Dictionary<string, object> for a nested object, and these type tests rely on
                // that. A missing key or another type fails with KeyNotFoundException.
                if (!versionInfoJson.TryGetValue("Number", out object versionNumber) || !(versionNumber is int))
                {
                    return Result.Fail<(int,string)>(new KeyNotFoundException("Could not retrieve the version number"));
                }
                if (!versionInfoJson.TryGetValue("Checksums", out object checksums) || !(checksums is Dictionary<string, object> checksumDic))
                {
                    return Result.Fail<(int,string)>(new KeyNotFoundException("Could not retrieve the checksums"));
                }

                // Builds the checksum key suffix: 4_8_Installer for a .NET 4 installer, or 8_0 for
                // a .NET 8 portable build.
                var dotnetVersionString = dotnetMajorVersion == 4 ? "4_8" : $"{dotnetMajorVersion}_0";
                var installerString = installer ? "_Installer" : "";
                if (!checksumDic.TryGetValue($"FanControl_{dotnetVersionString}{installerString}", out var hash) || !(hash is string hashString))
                {
                    return Result.Fail<(int, string)>(new KeyNotFoundException($"Could not retrieve the FanControl checksum for dotnet version {dotnetMajorVersion}"));
                }

                return Result.Success((((int)versionNumber), hashString));
            }
            catch (Exception ex)
            {
                // Network, parsing and other errors are returned instead of thrown, so Update only
                // has to check IsSuccess.
                return Result.Fail<(int, string)>(ex);
            }
        }

        private static string GetDownloadUrl(int dotnetMajorVersion, bool installer, LatestRelease content)
        {
            var dotnetSearchString = $"net_{dotnetMajorVersion}";
            string ext = installer ? "exe" : "zip";

            // The extension test lowercases the asset name but the net_N test does not, so that
            // part must appear in lowercase; when several assets match, the first in the listing
            // wins.
            var asset = content.Assets.Where(x => x.Name.ToLower().EndsWith(ext)).FirstOrDefault(x => x.Name.Contains(dotnetSearchString));
            return asset?.BrowserDownloadUrl ?? DEFAULT_DOWNLOAD_URL;
        }

        private static async Task<Result<LatestRelease>> GetLatestReleaseAsync()
        {
            try
            {
                // A separate client, so the User-Agent header is added only here and not to the
                // shared client.
                using (HttpClient client = new HttpClient())
                {
                    AddUserAgent(client.DefaultRequestHeaders);
                    var json = await client.GetStringAsync(LATEST_RELEASE_URL);
                    return Result.Success(Deserialize<LatestRelease>(json));
                }
            }
            catch (Exception ex)
            {
                return Result.Fail<LatestRelease>(ex);
            }
        }
        private static T Deserialize<T>(string str)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(str)))
            {
                // Keys are mapped by the DataMember names, so tag_name fills TagName. A body that
                // does not parse throws, and GetLatestReleaseAsync turns that into a failed
                // Result.
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
        }

        private static async Task<Result<Stream>> TryDownload(string url)
        {
            try
            {
                return Result.Success(await Download(url));
            }
            catch (Exception ex)
            {
                return Result.Fail<Stream>(ex);
            }
        }

        /// <summary>
        /// Prints the exception's message, then recursively each inner exception's message under
        /// the same context heading, so the deepest cause appears last.
        /// </summary>
        private static void OnException(Exception exception, string context)
        {
            OnError(exception.Message, context);
            if (exception.InnerException != null)
            {
                OnException(exception.InnerException, context);
            }
        }

        private static void OnError(string message, string context)
        {
            Console.WriteLine(context + ":");
            Console.WriteLine(message);
        }

        private static async Task<Stream> Download(string url)
        {
            HttpClient client = new HttpClient();
            var headers = client.DefaultRequestHeaders;
            headers.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml,application/xml");
            headers.TryAddWithoutValidation("Accept-Encoding", "gzip, deflate");
            AddUserAgent(headers);
            headers.TryAddWithoutValidation("Accept-Charset", "ISO-8859-1");

            // The stream is returned unread; the caller copies it into a file or into memory.
            return await client.GetStreamAsync(url);
        }

        private static void AddUserAgent(HttpRequestHeaders headers)
        {
            headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (Windows NT 6.2; WOW64; rv:19.0) Gecko/20100101 Firefox/19.0");
        }

        private static bool CloseFanControlIfOpened()
        {
            // Only the first process with this name is stopped. After Kill, it waits up to ten
            // seconds, and the return value tells whether the process exited in time.
            var process = Process.GetProcessesByName("FanControl").FirstOrDefault();
            if (process != null)
            {
                Console.WriteLine("A Fan Control instance is opened. Trying to kill...");
                process.Kill();

                bool processKilled = process.WaitForExit(10 * 1000);
                if (processKilled)
                {
                    Console.WriteLine("Process was killed.");
                    return processKilled;
                }
                else
                {
                    Console.WriteLine("Couldn't kill the process");
                    return processKilled;
                }
            }

            return false;
        }

        private static Result Extract(Stream zipStream, DirectoryInfo destination)
        {
            try
            {
                if (!destination.Exists)
                {
                    destination.Create();
                }

                // The root gets a trailing separator so that the prefix test below cannot accept a
                // sibling folder, e.g. C:\app2\x, which starts with C:\app.
                var destinationRoot = Path.GetFullPath(destination.FullName);
                if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    destinationRoot += Path.DirectorySeparatorChar;
                }

                using (var archive = new ZipArchive(zipStream))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        var path = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
                        // An entry whose name climbs out of the root, such as ..\file.txt,
                        // resolves outside it and throws IOException. The catch turns that into a
                        // failed Result, but entries written before it stay on disk.
                        if (!path.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException(string.Format("Archive entry {0} is outside the target directory", entry.FullName));
                        }
                        var parentDirectory = Path.GetDirectoryName(path);
                        if (!Directory.Exists(parentDirectory))
                        {
                            Directory.CreateDirectory(parentDirectory);
                        }
                        // A directory entry: its folder is made above
                        if (entry.Name.Length == 0)
                        {
                            continue;
                        }
                        using (FileStream fileStream = File.Create(path))
                        {
                            using (Stream entryStream = entry.Open())
                            {
                                entryStream.CopyTo(fileStream);
                            }
                        }
                    }
                }
                return Result.Success();
            }
            catch (Exception ex)
            {
                return Result.Fail(ex);
            }
        }

        private static string GetHashString(string filePath)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    // BitConverter gives dashed uppercase hex, e.g. 0A-1B; removing the dashes and
                    // lowercasing yields 0a1b, the form the expected hash is compared in.
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLower();
                }
            }
        }

        /// <summary>
        /// Given a list of args, extracts the argument value and returns in the out parameter. If not found, will return false.
        /// </summary>
        private static bool ExtractArgumentOption(string[] args, string[] aliases, out string option)
        {
            // Arguments and aliases are compared case-insensitively, and the first alias found
            // wins.
            option = null;
            var lowerArgs = args.Select(x => x.ToLowerInvariant()).ToArray();
            foreach (var alias in aliases)
            {
                var index = Array.IndexOf(lowerArgs, alias.ToLowerInvariant());
                if (index > -1)
                {
                    // The value is the argument after the alias, returned in its original case, or
                    // null when the alias is last; it is returned even if it is another flag such
                    // as -i.
                    option = args.Skip(index + 1).FirstOrDefault();
                    return true;
                }
            }

            return false;
        }
    }
}
