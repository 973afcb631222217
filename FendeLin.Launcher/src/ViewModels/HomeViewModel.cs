/*
 * Holds the home page news text, fetched as a plain string from NewsUrl through the injected
 * HttpClient.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace FendeLin.Launcher.ViewModels
{
    public sealed class HomeViewModel : VmBase
    {
        private readonly HttpClient _http;
        private string _newsText = "Loading news...";

        public string NewsUrl { get; set; } = "";
        public string SupportUrl { get; set; } = "";

        public HomeViewModel(HttpClient http)
        {
            _http = http;
        }

        public string NewsText
        {
            get => _newsText;
            set { _newsText = value; On(nameof(NewsText)); }
        }

        /// <summary>
        /// Never throws: an empty URL, any failure and cancellation all end up as text in NewsText.
        /// </summary>
        public async Task LoadNewsAsync(CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(NewsUrl))
            {
                NewsText = "No newsUrl in catalog.";
                return;
            }

            try
            {
                NewsText = await _http.GetStringAsync(NewsUrl, ct);
            }
            catch (Exception ex)
            {
                NewsText = "Failed to load news.\n" + ex.Message;
            }
        }
    }
}
