/*
 * Chooses the WebCat API key from the current license. It returns null when there is no license or
 * it has expired, and the document-database key for the default license type. For any other type
 * it returns the base64 MD5 hash of the install id.
 */
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;

internal class HashedWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseResolver _licenseResolver;
    private readonly DocumentDbApiKeyGenerator _apiKeyGenerator;
    private readonly HashAlgorithm _hashAlgorithm = MD5.Create();

    public HashedWebCatApiKeyProvider(IServiceProvider services)
    {
        _licenseResolver = services.GetRequiredService<LicenseResolver>();
        _apiKeyGenerator = services.GetRequiredService<DocumentDbApiKeyGenerator>();
    }

    public async Task<string?> GetApiKeyAsync()
    {
        var licenseInfo = _licenseResolver.GetLicense();

        if (licenseInfo == null || licenseInfo.Status.IsExpired)
        {
            return null;
        }

        if (licenseInfo.License.Type == default)
        {
            // The database-derived key can itself be null when no matching document exists.
            return await _apiKeyGenerator.GetDailyKeyAsync();
        }

        return Convert.ToBase64String(_hashAlgorithm.ComputeHash(System.Text.Encoding.UTF8.GetBytes(licenseInfo.License.ApplicationInstallId)));
    }
}
