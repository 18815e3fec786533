/*
 * Sends one analytics event, named update, to the Google Analytics Measurement Protocol collect
 * endpoint. Send serializes the version, the .NET major version and the installer flag as strings
 * and posts them with the HttpClient given to the constructor. Any thrown exception becomes a
 * failed Result, so callers never see it.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Updater
{
    class GoogleAnalytics
    {
        private const string MEASUREMENT_ID = "YOUR_MEASUREMENT_ID";
        private const string API_SECRET = "YOUR_API_SECRET";
        /// <summary>
        /// Read once per process from the AnalyticsUrl app setting; the built-in endpoint is used
        /// only when that key is absent.
        /// </summary>
        private static readonly string HTTPS_URL_BASE = ConfigurationManager.AppSettings["AnalyticsUrl"] ?? "https://www.google-analytics.com/mp/collect";
        private readonly HttpClient _client;

        public GoogleAnalytics(HttpClient client)
        {
            _client = client;
        }

        public async Task<Result> Send(int versionNumber, int dotnetMajorVersion, bool installer)
        {
            GetEnvUrlString();
            string apiUrl = HTTPS_URL_BASE + "?measurement_id=" + MEASUREMENT_ID + "&" + "api_secret=" + API_SECRET;
            // The anonymous members become the JSON keys verbatim: @params escapes the C# keyword
            // so the key is emitted as params, and client_id is this class's namespace, so every
            // install reports the same id.
            var body = new JavaScriptSerializer().Serialize(
                new
                {
                    client_id = this.GetType().Namespace,
                    events = new[]
                    {
                        new
                        {
                            name = "update",
                            @params = new
                            {
                                version = versionNumber.ToString(),
                                dotnet_version = dotnetMajorVersion.ToString(),
                                installer = installer.ToString()
                            }
                        }
                    }
                });
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            {
                try
                {
                    // The response is not inspected, so an HTTP error status still yields Success;
                    // only an exception, such as a network failure, reaches the catch.
                    await _client.PostAsync(apiUrl, content);
                    return Result.Success();

                }
                catch
                {
                    return Result.Fail();
                }
            }
        }
        private static string GetEnvUrlString()
        {
            return "mp";
        }
    }
}
