/*
 * Form fields for a setup post: server URL, data folder option and path, log-on account, client
 * credentials, and password-update flags, plus LogOnAsFollowingMtAuth, ClientUsernameMtAuth and
 * SendAsFollowingUser.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    public class SetupPostViewModel
    {
        public string ServerUrl { get; set; }

        public string DataFolderOption { get; set; }

        public string DataFolder { get; set; }

        public string LogOnAs { get; set; }

        public string ClientUsername { get; set; }

        public string ClientPassword { get; set; }

        public bool UpdateClientPassword { get; set; }

        public bool UpdatePassword { get; set; }

        public bool LogOnAsFollowingMtAuth { get; set; }
        
        public string ClientUsernameMtAuth { get; set; }
        
        public bool SendAsFollowingUser { get; set; }
    }
}
