using System;
using System.Text;
using VideoOS.Platform;

namespace Solrotia.MIPPluginCommons.Licence {
    /// <summary>
    /// Makes the fingerprint of the system a licence is bound to.
    /// </summary>
    public abstract class FingerprintUtil {
        public abstract string GenerateFingerprint(object[] parts);

        /// <returns>The fingerprint, or null when it cannot be made</returns>
        public string TryGenerateFingerprint(object[] parts) {
            try {
                return GenerateFingerprint(parts);
            }
            catch (Exception) {
                return null;
            }
        }

        public void MatchFingerprint(byte[] fingerprint, object[] parts) {
            string expected = TryGenerateFingerprint(parts);
            if (expected == null || fingerprint == null || expected != Encoding.UTF8.GetString(fingerprint)) {
                throw new InvalidLicenceException("Licence fingerprint does not match this system!");
            }
        }

        /// <summary>
        /// The system licence code of the video management system.
        /// </summary>
        public string MilestoneSLC() {
            return Configuration.Instance.SystemLicenceCode;
        }

        public static string Base64(string value) {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }
    }
}
