using Newtonsoft.Json;

namespace CSharpUtils.JsonResponses
{
    //reply of the update service's check-update request
    public class CheckUpdateRootObject
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        //absolute URL, or a path on the service's host
        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; }

        //SHA-256 of the component in hex; not checked when empty
        [JsonProperty("checksum")]
        public string Checksum { get; set; }
    }
}
