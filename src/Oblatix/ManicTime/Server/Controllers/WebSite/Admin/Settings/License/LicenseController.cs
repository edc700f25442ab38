/*
 * Serves the admin license page under ui-api/license: one read returns the stored license, one
 * check validates a name and key pair, and one post saves a new key or resets to trial. Every
 * action first checks the caller's token for ManageUsers. The read side goes through
 * LicenseResolver, the check through LicenseDataProvider, and the save through LicenseWriter.
 * Check replies with a LicenseCheckResult, where a null ErrorMessage means the key passed and the
 * date and quantity fields are filled.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult
{
    public string? ErrorMessage { get; }
    public DateTime? FreeUpgradeExpirationDate { get; }
    public int? Quantity { get; }

    public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
    {
        ErrorMessage = errorMessage;
        FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
        Quantity = quantity;
    }

    /// <summary>
    /// Returned by Check when the caller lacks ManageUsers, so all three fields are null, the same
    /// as on success with no date or quantity.
    /// </summary>
    public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
    public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
    public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
    public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);
}

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly LicenseDataProvider _licenseDataProvider;
    private readonly LicenseResolver _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// The three license services come from the container with GetRequiredService, so building the
    /// controller throws InvalidOperationException if any of them is not registered.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        // Unauthorized callers get a null body here rather than an error status.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ManageUsers) == false)
            return null;

        var license = _licenseReader.GetLicense();
        if (license == null)
            return null;

        // A Kind equal to its default value is read as a trial, so only the quantity is reported
        // and the name, key and dates are left null.
        if (license.SubscriptionProduct.Kind == default)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = license.FixedQuantity.PageCount
            };
        }

        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.SubscriptionProduct.Name,
            LicenseKey = license.SubscriptionProduct.Code,
            FreeUpgradeExpirationDate = license.FixedQuantity.StartDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.FixedQuantity.PageCount,
            LicenseKeyHash = license.FixedQuantity.Title
        };
    }

    [Authorize]
    [HttpGet]
    [Route("check")]
    public LicenseCheckResult Check(string? licenseName, string? licenseKey)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ManageUsers) == false)
            return LicenseCheckResult.Null;

        try
        {
            // Both inputs are trimmed before validation, so pasted keys with surrounding spaces
            // still match, and a null input passes through as null.
            SearchCriteria? data = _licenseDataProvider.GetValidatedKeyData(licenseName?.Trim(), licenseKey?.Trim());

            // Check for validity
            if (data == null)
                return LicenseCheckResult.InvalidLicenseKey;

            if (data.IsEnabled)
                return LicenseCheckResult.Expired;

            // A successful check has a null ErrorMessage and carries the same date conversion and
            // page count that Get reports for a stored license.
            return new LicenseCheckResult(null, data.StartDate?.ToDateTime(TimeOnly.MinValue), data.PageCount);
        }
        catch (SHA1EncryptionNotSupportedException)
        {
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        // Unlike the GET actions, which return null when unauthorized, this uses AssertAuthorized.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageUsers);

        LicenseKey product;
        switch (viewModel.LicenseType)
        {
            case "license":
                // The null-forgiving operators only silence the compiler, so a missing name or key
                // reaches LicenseKey.Create as null.
                product = LicenseKey.Create(viewModel.LicenseName!, viewModel.LicenseKey!);
                break;
            case "trial":
                product = LicenseKey.Empty;
                break;
            default:
                // An unrecognized LicenseType returns without saving anything, and the request
                // still completes normally.
                return;
        }

        await _licenseWriter.SaveAsync(product, cancellationToken);
    }
}

public class LicensePostViewModel
{
    public string LicenseType { get; set; } = null!;
    public string? LicenseName { get; set; }
    public string? LicenseKey { get; set; } = null!;
}

public class LicenseViewModel
{
    public string LicenseType { get; set; } = null!;
    public string? LicenseName { get; set; }
    public string? LicenseKey { get; set; }
    public DateTime? FreeUpgradeExpirationDate { get; set; }
    public int? Quantity { get; set; }
    public string? LicenseKeyHash { get; set; }
}
