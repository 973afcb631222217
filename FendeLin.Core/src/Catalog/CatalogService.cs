/*
 * Downloads a catalog document over HTTP and deserializes it into a CatalogRoot holding a news
 * link, a support link and a game list. Responses that are empty, that start like HTML, or that
 * fail to parse are turned into InvalidOperationException messages carrying the URL and a
 * 200-character preview of the body.
 */
using System.Net.Http;
using System.Text.Json;

namespace FendeLin.Core.Catalog
{
    /// <summary>
    /// Absent JSON keys keep these initializers, so a sparse catalog still yields empty strings and
    /// an empty list rather than nulls.
    /// </summary>
    public sealed class CatalogRoot
    {
        [System.Text.Json.Serialization.JsonPropertyName("newsUrl")]
        public string NewsUrl { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("supportUrl")]
        public string SupportUrl { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("games")]
        public List<GameEntry> Games { get; set; } = new();
    }

    public sealed class CatalogService
    {
        private readonly HttpClient _http;

        public CatalogService(HttpClient http)
        {
            _http = http;
        }

        public async Task<CatalogRoot> LoadAsync(string url, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new InvalidOperationException("CatalogUrl is empty.");

            // Download as string, strip BOM/whitespace that can break JSON start.
            string json = await _http.GetStringAsync(url, ct);
            json = json.TrimStart('\uFEFF', '\u200B', '\0', ' ', '\t', '\r', '\n');

            // A leading '<' after trimming is rejected before parsing, so the error shows the page
            // start instead of a bare parser message.
            if (json.StartsWith("<"))
            {
                // A 5,000-character page is cut to its first 200 characters.
                var preview = json.Length > 200 ? json.Substring(0, 200) : json;
                throw new InvalidOperationException(
                    $"CatalogUrl did not return JSON. It looks like HTML.\n" +
                    $"URL: {url}\nFirst bytes: {preview}");
            }

            // A body made only of the trimmed characters is "" by now and fails here.
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidOperationException("CatalogUrl returned empty response.\nURL: " + url);

            try
            {
                // Case-insensitive matching lets keys such as "Games" bind alongside the attribute
                // names.
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var root = JsonSerializer.Deserialize<CatalogRoot>(json, opts);
                // Deserialize returns null when the document is the JSON literal null.
                if (root == null)
                    throw new InvalidOperationException("Catalog JSON deserialized to null.");
                return root;
            }
            catch (JsonException je)
            {
                // Only JsonException is wrapped, with the original kept as the inner exception;
                // the null-result exception above passes through unchanged.
                var preview = json.Length > 200 ? json.Substring(0, 200) : json;
                throw new InvalidOperationException(
                    $"Failed to parse catalog JSON.\nURL: {url}\nFirst bytes: {preview}\n{je.Message}", je);
            }
        }
    }
}
