// Stand-in, not the real service: the releases API, the download host and the analytics endpoint that the
// updater calls, in one local server. It serves release NUMBER made from FOLDER on http://127.0.0.1:PORT/:
// each file in FOLDER is an asset as it is, each sub-folder an asset zipped under its name plus ".zip".
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public class ReleaseServer
    {
        public const string LatestPath = "/repos/fancontrol.releases/releases/latest";
        public const string VersionPath = "/FanControl.Releases/master/version.json";
        public const string DefaultZipPath = "/FanControl.Releases/master/FanControl.zip";

        // Every GET answer by path, computed from FOLDER and NUMBER and given on the one
        // listening thread; a test may replace or remove one.
        public readonly Dictionary<string, Func<byte[]>> Answers = new Dictionary<string, Func<byte[]>>();
        // The bodies of the analytics events received.
        public readonly List<string> Events = new List<string>();
        private readonly HttpListener _listener = new HttpListener();

        public ReleaseServer(int port, int number, string folder)
        {
            var baseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(baseUrl + "/");
            var assets = Directory.GetFiles(folder).ToDictionary(Path.GetFileName, File.ReadAllBytes);
            foreach (var directory in Directory.GetDirectories(folder))
            {
                assets[Path.GetFileName(directory) + ".zip"] = Zip(directory);
            }

            var served = assets.Keys.ToDictionary(name => name, name => 0);
            var checksums = new Dictionary<string, string>();
            foreach (var asset in assets)
            {
                // Each asset is sent here directly with status 200, whereas GitHub answers a
                // browser_download_url with a redirect to a storage host.
                Answers[$"/releases/download/V{number}/{asset.Key}"] = () => { served[asset.Key]++; return asset.Value; };
                var match = Regex.Match(asset.Key, @"^FanControl_net_(\d+)_(\d+)(\.zip|_Installer\.exe)$");
                if (!match.Success)
                {
                    continue;
                }
                var key = $"FanControl_{match.Groups[1]}_{match.Groups[2]}";
                if (match.Groups[3].Value == ".zip")
                {
                    var checkedFile = Path.Combine(folder, Path.GetFileNameWithoutExtension(asset.Key), int.Parse(match.Groups[1].Value) < 7 ? "FanControl.exe" : "FanControl.dll");
                    if (File.Exists(checkedFile))
                    {
                        checksums[key] = Md5(File.ReadAllBytes(checkedFile));
                    }
                }
                else
                {
                    checksums[key + "_Installer"] = Md5(asset.Value);
                }
            }

            // This answer carries only name, tag_name and, per asset, name, download_count and
            // browser_download_url, far fewer fields than GitHub's latest-release answer. Its
            // download_count counts only the times this server has served that asset since it was
            // built.
            Answers[LatestPath] = () => Json(new
            {
                name = "V" + number,
                tag_name = "V" + number,
                assets = assets.Keys.Select(name => new { name, download_count = served[name], browser_download_url = $"{baseUrl}/releases/download/V{number}/{name}" })
            });
            Answers[VersionPath] = () => Json(new { Number = number, Checksums = checksums });
            if (Answers.TryGetValue($"/releases/download/V{number}/FanControl_net_4_8.zip", out var defaultZip))
            {
                Answers[DefaultZipPath] = defaultZip;
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try { Answer(_listener.GetContext()); } catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            if (context.Request.HttpMethod == "POST" && path == "/mp/collect")
            {
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                Events.Add(body);
                Console.WriteLine("Analytics event: " + body);
                context.Response.StatusCode = 204;
            }
            else if (context.Request.HttpMethod == "GET" && Answers.TryGetValue(path, out var answer))
            {
                var bytes = answer();
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }

        private static byte[] Json(object value)
        {
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
        }

        private static string Md5(byte[] bytes)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private static byte[] Zip(string directory)
        {
            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // An entry for each sub-folder too, as many zip tools write.
                foreach (var subfolder in Directory.GetDirectories(directory, "*", SearchOption.AllDirectories))
                {
                    archive.CreateEntry(subfolder.Substring(directory.Length + 1).Replace('\\', '/') + "/");
                }
                foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                {
                    var bytes = File.ReadAllBytes(file);
                    using (var entry = archive.CreateEntry(file.Substring(directory.Length + 1).Replace('\\', '/')).Open())
                    {
                        entry.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            return stream.ToArray();
        }

        static void Main(string[] args)
        {
            var server = new ReleaseServer(int.Parse(args[0]), int.Parse(args[1]), args[2]);
            server.Start();
            Console.WriteLine($"Serving release V{args[1]} from {args[2]} on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
