/*
 * Tests the licence validator: the request code it generates, its refusal of bad licence text,
 * lookup of a stored licence by the system fingerprint, and reading licence fields from base64
 * text. Every licence here comes from TestHost.WronglySignedLicence, so parsing succeeds while
 * every signature check fails. This lets the tests reach each step before the signature check and
 * then see that check refuse. The stored configuration is reset in a finally block so later tests
 * find no licence.
 */
using System;
using Newtonsoft.Json.Linq;
using Solrotia.MIPPluginCommons.Licence;
using VideoOS.Platform;
using VideoOS.Platform.License;
using Xunit;

namespace PelviTia.Tests
{
    public class LicenceLibraryTests
    {
        public LicenceLibraryTests()
        {
            TestHost.Start();
        }

        /// <summary>
        /// Builds the fingerprint the validator is expected to produce: base64 of the base64
        /// request type, a colon, and the base64 system licence code.
        /// </summary>
        private static string Fingerprint()
        {
            return FingerprintUtil.Base64(FingerprintUtil.Base64(PelviTiaDefinition.LicenceRequestType) + ":" +
                                          FingerprintUtil.Base64(Configuration.Instance.SystemLicenceCode));
        }

        [Fact]
        public void RequestCodeNamesThePluginAndTheSystemFingerprint()
        {
            JObject code = JObject.Parse(new PelviTiaLicenceValidator().GenerateLicenceRequestCode());
            Assert.Equal(PelviTiaDefinition.PelviTiaPluginId, (Guid)code["PluginId"]);
            Assert.Equal(Fingerprint(), (string)code["Fingerprint"]);
        }

        [Fact]
        public void SaveRefusesMalformedAndWronglySignedLicences()
        {
            PelviTiaLicenceValidator validator = new PelviTiaLicenceValidator();
            string licence = TestHost.WronglySignedLicence(LicenceType.Software, 10, "2099-01-01", Fingerprint());

            // Null is refused with false rather than an exception, unlike the malformed inputs
            // below.
            Assert.False(validator.SaveLicence((string)null));
            Assert.Throws<InvalidLicenceException>(() => validator.SaveLicence("not base64!"));
            // The first 40 characters of otherwise well-formed licence text: text that is cut
            // short fails to parse.
            Assert.Throws<InvalidLicenceException>(() => validator.SaveLicence(licence.Substring(0, 40)));
            var refused = Assert.Throws<InvalidLicenceException>(() => validator.SaveLicence(licence));
            Assert.Equal("Signature verification failed!", refused.Message);
            // After all these refusals nothing was stored, so the validator finds, loads and
            // validates nothing.
            Assert.False(validator.ContainsLicence());
            Assert.Null(validator.LoadLicence());
            Assert.False(validator.ValidateLicence());
        }

        [Fact]
        public void StoredLicenceIsFoundByFingerprintButItsSignatureStillFails()
        {
            PelviTiaLicenceValidator validator = new PelviTiaLicenceValidator();
            string licence = TestHost.WronglySignedLicence(LicenceType.Grace, 4, "2099-02-03", Fingerprint());
            try
            {
                // The stored form is fingerprint, colon, licence. Writing it directly skips the
                // signature check that SaveLicence performs.
                validator.SaveLicenceConfiguration(Fingerprint() + ":" + licence);
                Assert.True(validator.ContainsLicence());
                Base64Licence loaded = validator.LoadLicence();
                Assert.Equal(LicenceType.Grace, loaded.LicenceType);
                Assert.Equal(4, loaded.NumLicences);
                Assert.Equal(new DateTime(2099, 2, 3), loaded.ExpiryDateDateTime);
                // ToString returns exactly the base64 text that was loaded.
                Assert.Equal(licence, loaded.ToString());
                Assert.Throws<InvalidLicenceException>(() => validator.ValidateLicence());

                // A prefix that does not match the current fingerprint hides the stored licence.
                validator.SaveLicenceConfiguration("other:" + licence);
                Assert.False(validator.ContainsLicence());
                Assert.Null(validator.LoadLicence());
            }
            finally
            {
                // Clears the stored licence even when an assertion failed, so other tests start
                // without one.
                validator.SaveLicenceConfiguration("");
            }
        }

        [Fact]
        public void LicenceInformationComesFromTheLicenceText()
        {
            PelviTiaLicenceValidator validator = new PelviTiaLicenceValidator();
            string licence = TestHost.WronglySignedLicence(LicenceType.Software, 12, "2030-06-30", Fingerprint());
            LicenseInformation information = validator.LicenseInformationFromBase64(licence);
            Assert.Equal(PelviTiaDefinition.PelviTiaPluginId, information.PluginId);
            Assert.Equal(12, information.Counter);
            Assert.Equal(new DateTime(2030, 6, 30), information.Expire);
            // CustomData keeps the whole licence text.
            Assert.Equal(licence, information.CustomData);
            // A Software licence is not in trial mode.
            Assert.False(information.TrialMode);

            Assert.Throws<InvalidLicenceException>(() => validator.LicenseInformationFromBase64(null));
            Assert.Throws<InvalidLicenceException>(() => validator.LicenseInformationFromBase64(licence.Substring(0, 91)));
        }
    }
}
