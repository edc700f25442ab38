/*
 * Supplies the WebCat API key from global app settings and rereads it lazily. A settings change
 * only marks the cached value stale, and the next GetApiKeyAsync call reads a fresh snapshot. One
 * lock guards both the cache and the flag, so a change notification and a read cannot interleave.
 * Dispose ends the settings subscription.
 */
#nullable enable
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider
{
    public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
        private readonly IDisposable _appSettingsSubscription;

        public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
        {
            _appSettings = appSettings;
            _logger = logger;

            _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
        }

        private string? _apiKey;
        private readonly object _syncRoot = new();
        /// <summary>
        /// Starts true, so the first call always reads the settings.
        /// </summary>
        private bool _refreshApiKey = true;

        public Task<string?> GetApiKeyAsync()
        {
            lock (_syncRoot)
            {
                if (_refreshApiKey)
                {
                    var prev = _apiKey;

                    _apiKey = _appSettings.GetSnapshot(null, false).Get<string?>("automaticCategoryAssignment.apiKey");

                    // Logs only when the value differs from the previous read, so refreshes that
                    // return the same key stay quiet. Null and empty are both reported as not set.
                    if (_apiKey != prev)
                    {
                        _logger.LogInformation(string.IsNullOrEmpty(_apiKey) ? "WebCat API key is not set" : "WebCat API key has been set");
                    }

                    _refreshApiKey = false;
                }

                return Task.FromResult(_apiKey);
            }
        }

        public void Dispose()
        {
            _appSettingsSubscription.Dispose();
        }

        private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot a)
        {
            lock (_syncRoot)
            {
                _refreshApiKey = true;
            }
        }
    }
}
