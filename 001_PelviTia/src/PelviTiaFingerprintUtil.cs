/*
 * Produces a licence fingerprint from the licence request type and the MilestoneSLC value.
 */
using Solrotia.MIPPluginCommons.Licence;

namespace PelviTia
{
    public class PelviTiaFingerprintUtil : FingerprintUtil
    {
        public override string GenerateFingerprint(object[] parts)
        {
            string mslc = MilestoneSLC();
            // Encodes each part, joins them with a colon, then encodes the joined string again.
            return Base64(Base64(PelviTiaDefinition.LicenceRequestType) + ":" + Base64(mslc));
        }
    }
}
