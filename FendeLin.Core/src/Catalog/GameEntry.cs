/*
 * Holds one catalogue game as read from JSON. Each property is bound to a lower-camel-case JSON
 * name, so a key missing from the JSON leaves the default shown here: an empty string for most
 * text, and null for Icon, Description, Gallery and Tags.
 */
using System.Text.Json.Serialization;

namespace FendeLin.Core.Catalog
{
    /// <summary>One game of the catalogue; Availability is "maintenance", "soon" or anything else for available.</summary>
    public sealed class GameEntry
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("icon")]
        public string? Icon { get; set; }

        [JsonPropertyName("availability")]
        public string Availability { get; set; } = "";

        [JsonPropertyName("baseUrl")]
        public string BaseUrl { get; set; } = "";

        /// <summary>
        /// ManifestService.LoadAsync throws InvalidOperationException for a blank URL such as this
        /// default.
        /// </summary>
        [JsonPropertyName("manifestUrl")]
        public string ManifestUrl { get; set; } = "";

        [JsonPropertyName("launchExe")]
        public string LaunchExe { get; set; } = "";

        [JsonPropertyName("configExe")]
        public string ConfigExe { get; set; } = "";

        /// <summary>
        /// The tests expect InstallPaths.GameRoot to use the Id instead when this is blank, and to
        /// trim and sanitise it otherwise.
        /// </summary>
        [JsonPropertyName("installFolder")]
        public string InstallFolder { get; set; } = "";

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("hero")]
        public string Hero { get; set; } = "";

        [JsonPropertyName("gallery")]
        public List<string>? Gallery { get; set; }

        [JsonPropertyName("tags")]
        public List<string>? Tags { get; set; }

        [JsonPropertyName("website")]
        public string Website { get; set; } = "";

        [JsonPropertyName("discord")]
        public string Discord { get; set; } = "";
    }
}
