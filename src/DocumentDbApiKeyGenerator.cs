using Oblatix.ManicTime.Shared.DocumentDb;
using System.Security.Cryptography;

#nullable enable

internal class DocumentDbApiKeyGenerator
{
    private readonly DocumentDatabase _documentDatabase;

    private string? _apiKey;
    /// <summary>
    /// Set after the first lookup, even when that lookup found nothing, so later calls return the
    /// cached value without querying the database.
    /// </summary>
    private bool _isComputed;

    private string _salt;

    public DocumentDbApiKeyGenerator(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;

        CreateSalt();
    }

    private void CreateSalt()
    {
        _salt = "MTUI";
    }

    public async Task<string?> GetDailyKeyAsync()
    {
        if (_isComputed)
        {
            return _apiKey;
        }

        var lastUpdated = (await _documentDatabase.GetMetadataAsync(searchPattern: "Personal/DayView/*", DocumentQuery.All).ToArrayAsync().ConfigureAwait(false)).MinBy(a => a.UpdatedUtcTime);

        if (lastUpdated == null)
        {
            _apiKey = null;
        }
        else
        {
            var date = DateOnly.FromDateTime(lastUpdated.UpdatedUtcTime);

            var days = BitConverter.GetBytes(date.DayNumber);

            _apiKey = CreateApiKey(days);
        }

        _isComputed = true;

        return _apiKey;
    }

    private string CreateApiKey(byte[] days)
    {
        using var hash = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(_salt));
        {
            var hashValue = hash.ComputeHash(days);

            // The key is base64 of the raw day-number bytes, then a dot, then base64 of the HMAC
            // of those same bytes.
            return Convert.ToBase64String(days) + "." + Convert.ToBase64String(hashValue);
        }
    }
}
