/*
 * Data contracts that DataContractJsonSerializer fills from the latest-release JSON: the release
 * tag and name, and its assets, each with a file name, a download count and a direct download URL.
 * JSON members not declared here are ignored.
 */
using System.Runtime.Serialization;

namespace Updater
{
    [DataContract]
    public class LatestRelease
    {

        [DataMember(Name = "assets")]
        public Asset[] Assets { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "tag_name")]
        public string TagName { get; set; }

    }

    [DataContract]
    public class Asset
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "download_count")]
        public int DownloadCount { get; set; }
        
        [DataMember(Name = "browser_download_url")]
        public string BrowserDownloadUrl { get; set; }
    }
}
