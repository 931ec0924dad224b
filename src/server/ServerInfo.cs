using Newtonsoft.Json;

namespace ElementalKingdoms.server
{
    /// <summary>
    /// A game server from the master login's list, keyed like its current entry.
    /// </summary>
    public class ServerInfo
    {
        [JsonProperty("GS_ID")]
        public int Id { get; set; }
        [JsonProperty("GS_NAME")]
        public string Name { get; set; }
        /// <summary>The base URL, ending in '/'.</summary>
        [JsonProperty("GS_IP")]
        public string Ip { get; set; }
    }
}
