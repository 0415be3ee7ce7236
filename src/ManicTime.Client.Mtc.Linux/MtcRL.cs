/*
 * Implements ILR for the Linux mtc tool with every overload returning null, so lookups through it
 * yield no license, no license type and no license string. Program registers one instance as the
 * ILR service.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Licensing;

namespace ManicTime.Client.Mtc.Linux
{
    public class MtcRL : ILR
    {
        public License Get()
        {
            return null;
        }

        public License Get(IGlobalAppSettingsSnapshot snapshot)
        {
            return null;
        }

        public LicenseType? GetLicenseType()
        {
            return null;
        }

        public LicenseType? GetLicenseType(IGlobalAppSettingsSnapshot snapshot)
        {
            return null;
        }

        public string GetLicenseString()
        {
            return null;
        }

        public string GetLicenseString(IGlobalAppSettingsSnapshot snapshot)
        {
            return null;
        }
    }
}
