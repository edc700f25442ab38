namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// The API key of automatic category assignment, or null when there is none.
/// </summary>
public interface IWebCatApiKeyProvider
{
    Task<string?> GetApiKeyAsync();
}
