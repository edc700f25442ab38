/*
 * Serves server setup data under ui-api/setup: it returns the stored deployment content, checks
 * whether a client account name is valid, and downloads that content as a tracker settings JSON
 * file. Every action asserts ReadServerSetup on the caller's token before doing any work. Account
 * checks branch on the configured authentication type. ManicTime accounts are looked up in the
 * user database, and anything else is treated as a Windows DOMAIN\name account validated against
 * this machine or a domain.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly ILogger<SetupController> _logger;

        public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, ILogger<SetupController> logger)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _logger = logger;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public DeploymentFileDto Get()
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadServerSetup);

            var content = _globalAppSettings.GetSnapshot().GetDeploymentContent();

            DeploymentFileDtoHelper.Prepare(content, true);

            return content;
        }

        [Authorize]
        [HttpGet]
        [Route("checkUser")]
        public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadServerSetup);

            try
            {
                if (string.IsNullOrEmpty(clientUsername))
                    return ClientValidStatus.Invalid;

                var appSettings = _globalAppSettings.GetSnapshot();

                if (appSettings.AuthenticationType() == "ManicTime")
                {
                    var users = await _userDatabase.GetAsync(
                        UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);

                    if (users.Length == 0)
                        return ClientValidStatus.Invalid;

                    // A user with a null LockSecret counts as unlocked, and if every match has one
                    // the result is Locked. More than one unlocked match makes SingleOrDefault
                    // throw, which the catch below turns into Invalid.
                    var user = users.SingleOrDefault(a => a.LockSecret == null);

                    return user != null ? ClientValidStatus.MatchesUser : ClientValidStatus.Locked;
                }

                // Other names must split into exactly two parts: DOMAIN\name gives domain DOMAIN
                // and user name, while a bare name or one with two backslashes is Invalid.
                var parts = clientUsername.Split('\\');

                if (parts.Length != 2)
                {
                    return ClientValidStatus.Invalid;
                }

                // Unless the caller is supplying a new password, the submitted one is replaced by
                // the password stored in the deployment content. A missing content or Server
                // section yields null.
                if (!updateClientPassword)
                {
                    var settings = _globalAppSettings.GetSnapshot().GetDeploymentContent();

                    DeploymentFileDtoHelper.Prepare(settings, false);

                    clientPassword = settings?.Server?.Password;
                }

                var isValid = CheckWindowsUser(parts[0], parts[1], clientPassword);

                return isValid ? ClientValidStatus.MatchesUser : ClientValidStatus.Invalid;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking user {user}", clientUsername);
                return ClientValidStatus.Invalid;
            }
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        public object Post(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadServerSetup);

            // The content type and attachment header make the browser save the JSON response as
            // ManicTimeTrackerSettings.json.
            Response.ContentType = MediaTypes.ApplicationJson;

            Response.Headers.Append("Content-Disposition", new StringValues("attachment; filename=ManicTimeTrackerSettings.json"));

            var content = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();

            // A missing Server section is created and attached to content, so the URL default
            // below appears in the downloaded file.
            var server = content.Server ?? (content.Server = new ClientSettingsServerDto());

            if (server.Url == null)
            {
                // Defaults the URL to the scheme and host, including any port, through which this
                // request reached the server.
                server.Url = $"{Request.Scheme}://{Request.Host}";
            }

            content._override = "forbid";
            
            // Output is indented, uses camelCase names and omits null properties, so unset
            // settings do not appear in the file at all.
            return Json(content, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }

        [SupportedOSPlatform("windows")]
        private bool CheckWindowsUser(string domain, string username, string password)
        {
            // A domain equal to this computer's name, compared ignoring case, selects local
            // machine accounts; any other value is treated as a domain name.
            ContextType principalContextType = domain.EqualsIgnoringCase(Environment.MachineName)
                ? ContextType.Machine
                : ContextType.Domain;

            try
            {
                using (PrincipalContext context = new PrincipalContext(principalContextType, domain))
                {
                    return context.ValidateCredentials(username, password);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking Windows user {user}", username);
                return false;
            }
        }
    }
}
