/*
 * Serves screenshot settings on the ui-api/screenshotsSettings route for reading and saving. Each
 * action first asserts that the caller holds the EditScreenshots operation. Reads use a fresh
 * global settings snapshot, while saves take the authentication type from the injected snapshot.
 * When authentication is OpenIdConnect, reads return only the enabled flag and saves change
 * nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots
{
    [Authorize]
    [Route("ui-api/screenshotsSettings")]
    public class ScreenshotsSettingsController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly GlobalAppSettings _globalAppSettings;

        public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor, IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _appSettingsSnapshot = appSettingsSnapshot;
            _globalAppSettings = globalAppSettings;
        }

        [HttpGet]
        [Route("")]
        public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
        {
            var appSettings = _globalAppSettings.GetSnapshot();
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshots);

            var settings = appSettings.GetScreenshotsSettings();

            // Under any authentication type other than OpenIdConnect, the KeepDays limit and
            // directory are returned too; otherwise Dir and KeepDays stay null in the view model.
            if (appSettings.AuthenticationType() != "OpenIdConnect")
            {
                return new ScreenshotsSettingsViewModel
                {
                    Enabled = settings.Enabled,
                    KeepDays = settings.KeepDays,
                    Dir = settings.Dir
                };
            }

            return new ScreenshotsSettingsViewModel
            {
                Enabled = settings.Enabled
            };
        }

        [HttpPost]
        [Route("")]
        public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshots);

            // With OpenIdConnect the request still completes normally, but no updater is opened,
            // so nothing is stored.
            if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {
                if (screenshotsEnabled)
                {
                    using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync())
                    {
                        // Enabling replaces the whole settings object. When isPathDefault is true,
                        // the path argument is ignored and null is passed in its place.
                        // daysLimitValue goes through unchanged, including null.
                        updater.SetScreenshotsSettings(
                            new ScreenshotsSettings(true, isPathDefault ? null : path, null, daysLimitValue, true));
                        await updater.CommitAsync();
                    }
                }
                else
                {
                    using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync())
                    {
                        // Disabling sets only the enabled flag instead of building a new settings
                        // object, so the path and day limit sent with the request are not used.
                        updater.SetScreenshotsEnabled(false);
                        await updater.CommitAsync();
                    }
                }
            }
        }
    }
}
