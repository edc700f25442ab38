/*
 * Screenshot settings as sent to the client: enabled flag, storage directory and an optional
 * KeepDays count.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots
{
    public class ScreenshotsSettingsViewModel
    {
        public bool Enabled { get; set; }

        public string Dir { get; set; }

        public int? KeepDays { get; set; }
    }
}
