/// <summary>
/// Registers the file license provider and the license status service with Autofac as single
/// instances, with the service exposed as LicenseDataProvider. For a given installation id and
/// license key, the service takes the current date from a global settings snapshot rather than the
/// system clock. It then loads the license configuration from a fixed path and looks up the license
/// for the key. It splits the license signature into a key body, an expiry date and an optional
/// seat count. It returns null unless the key body matches a hash of the installation id; otherwise
/// it builds a SearchCriteria from these parts. Each lookup replaces the provider's static current
/// record.
/// </summary>
internal class LicensingModule : Autofac.Module
{
    protected override void Load(Autofac.ContainerBuilder builder)
    {
        Autofac.RegistrationExtensions.RegisterType<FileLicenseProvider>(builder).SingleInstance();
        Autofac.RegistrationExtensions.RegisterType<LicenseStatusService>(builder).As<LicenseDataProvider>().SingleInstance();
    }
}
internal class LicenseStatusService : LicenseDataProvider
{
    private readonly FileLicenseProvider _licenseProvider;
    private readonly Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings _settings;
    /// <summary>
    /// Resolved once per service instance, so every status check loads the same configuration path.
    /// </summary>
    private readonly string _configPath = ResourceStrings.GetString(11182);
    public LicenseStatusService(FileLicenseProvider licenseProvider, Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings settings)
    {
        _licenseProvider = licenseProvider;
        _settings = settings;
    }
    public SearchCriteria GetLicenseStatus(string installationId, string licenseKey)
    {
        // The date is a setting, so the expiry comparison below follows whatever date the settings
        // snapshot holds.
        System.DateOnly today = Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettingsSnapshotExtensions.Get<System.DateOnly>(_settings.GetSnapshot((System.Func<System.ValueTuple<Oblatix.ManicTime.Shared.AppSettings.IDynamicSettingsSource, System.Collections.Generic.IReadOnlyDictionary<Oblatix.ManicTime.Shared.AppSettings.SettingsScope, Oblatix.ManicTime.Shared.DynamicSettings>>[], System.Collections.Generic.IReadOnlyDictionary<Oblatix.ManicTime.Shared.AppSettings.SettingsScope, Oblatix.ManicTime.Shared.DynamicSettings>[]>)null, ResourceArrays.GetInt(0) != 0), ResourceStrings.GetString(10227));
        // Activates the configuration before the lookup because FindLicense relies on the static
        // record that ActivateAndFind sets.
        ManagedLicense license = _licenseProvider.ActivateAndFind(_configPath, licenseKey);
        if ((license == null ? 0 : 1) == 0)
        {
            return null;
        }
        LicenseStatusService.LicenseKeyParts parts = new LicenseStatusService.LicenseKeyParts(license.Signature);
        // The installation hash is left-padded to the same width as the key-body substring. A
        // shorter hash still compares against the full body, while a longer one is not trimmed and
        // so cannot match.
        bool matches = parts.KeyBody == CryptoXmlHelper.ComputeInstallationHash(installationId).PadLeft(ResourceArrays.GetInt(20), (char)ResourceArrays.GetInt(21));
        if ((!matches ? 0 : 1) == 0)
        {
            return null;
        }
        // Expired is true only when the expiry date is strictly before today. A license expiring
        // on today's date still reports as not expired.
        return new SearchCriteria((parts.ExpiryDate < today), new System.Nullable<System.DateOnly>(parts.ExpiryDate), parts.SeatCount, Oblatix.ManicTime.Server.Licensing.LicenseKeyHashGenerator.GenerateHash(licenseKey));
    }
    /// <summary>
    /// Splits a license signature into fixed-position segments whose offsets and lengths come from
    /// ResourceArrays. A signature shorter than those segments makes Substring throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private class LicenseKeyParts
    {
        private readonly string _keyBody;
        private readonly System.DateOnly _expiryDate;
        private readonly System.Nullable<int> _seatCount;
        public string KeyBody
        {
            get
            {
                return _keyBody;
            }
        }
        public System.DateOnly ExpiryDate
        {
            get
            {
                return _expiryDate;
            }
        }
        public System.Nullable<int> SeatCount
        {
            get
            {
                return _seatCount;
            }
        }
        public LicenseKeyParts(string signature)
        {
            _keyBody = signature.Substring(ResourceArrays.GetInt(0), ResourceArrays.GetInt(20));
            // Expiry is a fixed base date plus a day count decoded from the segment that starts
            // where the key-body width ends.
            _expiryDate = new System.DateOnly(ResourceArrays.GetInt(22), ResourceArrays.GetInt(2), ResourceArrays.GetInt(2)).AddDays(DecodeDays(signature.Substring(ResourceArrays.GetInt(20), ResourceArrays.GetInt(20))));
            System.Nullable<int> seats;
            // Only signatures of exactly one length carry a seat segment. Any other length leaves
            // the seat count null rather than failing.
            if (signature.Length != ResourceArrays.GetInt(23))
            {
                System.Nullable<int> none;
                none = default(System.Nullable<int>);
                seats = none;
            }
            else
            {
                seats = new System.Nullable<int>(DecodeSeats(signature.Substring(ResourceArrays.GetInt(24), ResourceArrays.GetInt(19))));
            }
            _seatCount = seats;
        }
        /// <summary>
        /// Reads three bytes of the converted text as digits of a positional number whose base is
        /// ResourceArrays.GetInt(3), with the first byte most significant.
        /// </summary>
        private static int DecodeDays(string text)
        {
            byte[] bytes = ByteConverter.ConvertToBytes(text);
            return bytes[ResourceArrays.GetInt(0)] * ResourceArrays.GetInt(3) * ResourceArrays.GetInt(3) + bytes[ResourceArrays.GetInt(2)] * ResourceArrays.GetInt(3) + bytes[ResourceArrays.GetInt(18)];
        }
        /// <summary>
        /// Same scheme as DecodeDays but with four digit bytes, so the first byte is weighted by
        /// the base cubed.
        /// </summary>
        private static int DecodeSeats(string text)
        {
            byte[] bytes = ByteConverter.ConvertToBytes(text);
            return bytes[ResourceArrays.GetInt(0)] * ResourceArrays.GetInt(3) * ResourceArrays.GetInt(3) * ResourceArrays.GetInt(3) + bytes[ResourceArrays.GetInt(2)] * ResourceArrays.GetInt(3) * ResourceArrays.GetInt(3) + bytes[ResourceArrays.GetInt(18)] * ResourceArrays.GetInt(3) + bytes[ResourceArrays.GetInt(20)];
        }
    }
}
