/*
 * Checks, stores and describes signed plugin licences that are tied to a fingerprint built from
 * caller-supplied parts. A licence string is parsed into Base64Licence, and its signature is
 * verified against a certificate embedded in the plugin definition's assembly. FingerprintUtil
 * then matches its fingerprint against the same parts, and its expiry is compared with the current
 * local time. Stored licences live in one configuration string of fingerprint:licence entries
 * separated by ';', which is read and written through the virtual RetrieveLicenceConfiguration and
 * SaveLicenceConfiguration. Here those return an empty string and do nothing, so a subclass
 * supplies the storage. Saving also broadcasts a licence-changed message to the current site's
 * server.
 */
using System.IO;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Management;
using System.Security.Cryptography;
using Solrotia.MIPPluginCommons.Messaging;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using VideoOS.Platform;
using VideoOS.Platform.License;
using VideoOS.Platform.Messaging;
using System.Windows.Forms;
using System.Text;
using Newtonsoft.Json.Linq;
using Message = VideoOS.Platform.Messaging.Message;

namespace Solrotia.MIPPluginCommons.Licence {
    public class LicenceValidator {
        private volatile MessageCommunication _messageCommunication;
        public Guid PluginId { get; set; }

        public Type PluginDefinition { get; set; }
        public string LicenceName { get; set; }

        public FingerprintUtil FingerprintUtil { get; }
        internal int MyGraceCount = 3;

        public LicenceValidator(Type pluginDefinitionType, FingerprintUtil fingerprintUtil, Guid pluginId, string licenceName) {
            this.PluginId = pluginId;
            this.LicenceName = licenceName;
            this.PluginDefinition = pluginDefinitionType;
            FingerprintUtil = fingerprintUtil;
        }

        public void Destroy() {

        }

        /// <summary>
        /// The same parts must be passed here and to ContainsLicence, LoadLicence and
        /// ValidateLicence, since each call regenerates the fingerprint from them and compares the
        /// results as strings.
        /// </summary>
        public string GenerateFingerprint(params object[] parts) {
            return FingerprintUtil.TryGenerateFingerprint(parts);
        }

        /// <summary>
        /// Builds the platform's LicenseInformation from the licence string. Counter comes from
        /// NumLicences and is counted by verifications, CustomData keeps the full base64 text, and
        /// Expire is parsed by DateTime.Parse from the licence's ASCII expiry bytes, which throws
        /// if those bytes are not a date.
        /// </summary>
        public LicenseInformation LicenseInformationFromBase64(string base64) {
            if (base64 == null || base64.Length < 92) { // 92 is 5 grace and we want to accept all lics with more than 5 grace time
                throw new InvalidLicenceException();
            }
            Base64Licence bs64licence = new Base64Licence(base64);
            return new LicenseInformation() {
                PluginId = PluginId,
                Counter = bs64licence.NumLicences,
                CounterMethod = LicenseInformation.CounterMethodEnum.Verifications,
                CustomData = base64,
                LicenseType = LicenceName,
                Expire = DateTime.Parse(Encoding.ASCII.GetString(bs64licence.ExpiryDate)),
                Name = LicenceName,
                TrialMode = false
            };
        }

        /// <summary>
        /// Validates a licence string passed in directly rather than a stored one. It returns false
        /// once the expiry is in the past, whatever the licence type. An InvalidLicenceException
        /// from parsing, signature or fingerprint checks is shown in a message box and reported as
        /// false, while other exception types reach the caller.
        /// </summary>
        public bool ValidateLicence(string base64LicenceString, object[] parts) {
            try {
                Base64Licence bs64licence = new Base64Licence(base64LicenceString);
                ValidateSignature(bs64licence);
                FingerprintUtil.MatchFingerprint(bs64licence.Fingerprint, parts);
                if (bs64licence.ExpiryDateDateTime < DateTime.Now) {
                    return false;
                }
                return true;
            } catch (InvalidLicenceException ex) {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Validates the stored licence for these parts and returns false when none is found.
        /// Unlike the string overload, an InvalidLicenceException from the signature or fingerprint
        /// check is not caught here. An expired licence only yields false when its type is Grace,
        /// so an expired Software or Support licence still returns true.
        /// </summary>
        public bool ValidateLicence(params object[] parts) {
            Base64Licence bs64licence = LoadLicence(parts);
            if (bs64licence == null) {
                return false;
            }
            ValidateSignature(bs64licence);
            FingerprintUtil.MatchFingerprint(bs64licence.Fingerprint, parts);
            if (bs64licence.ExpiryDateDateTime < DateTime.Now && bs64licence.LicenceType == LicenceType.Grace) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The certificate resource name is the plugin definition type's namespace followed by
        /// Definition.LicenceResourceClassPath, so the certificate must be embedded in the same
        /// assembly as that type.
        /// </summary>
        public void ValidateSignature(Base64Licence base64licence) {
            Assembly asArchivalDefinition = Assembly.GetAssembly(this.PluginDefinition);
            string resourceClassPath = PluginDefinition.Namespace + Definition.LicenceResourceClassPath;
            X509Certificate2 certificate = null;
            using (Stream stream = asArchivalDefinition.GetManifestResourceStream(resourceClassPath)) {
                byte[] certificateData = new byte[stream.Length];
                stream.Read(certificateData, 0, (int)stream.Length);
                certificate = new X509Certificate2(certificateData);
            }
            if (certificate == null) {
                throw new InvalidLicenceException();
            }
            // The cast requires the certificate to hold an RSA key; any other key type makes it
            // throw InvalidCastException.
            RSACryptoServiceProvider publicKey = (RSACryptoServiceProvider)certificate.PublicKey.Key;
            SHA512Managed sha512Managed = new SHA512Managed();
            // DataHash is hashed again with SHA-512 and the signature is checked against that
            // digest, so the signer must have signed the SHA-512 of exactly these DataHash bytes.
            byte[] shaHash = sha512Managed.ComputeHash(base64licence.DataHash);
            bool valid = publicKey.VerifyHash(shaHash, CryptoConfig.MapNameToOID("SHA512"), base64licence.Signature);
            if (!valid) {
                throw new InvalidLicenceException("Signature verification failed!");
            }
        }

        /// <summary>
        /// A null string returns false without touching storage; anything else is parsed and
        /// handled by the Base64Licence overload.
        /// </summary>
        public bool SaveLicence(string base64LicenceString) {
            if (base64LicenceString == null) {
                return false;
            }
            Base64Licence bs64licence = new Base64Licence(base64LicenceString);
            return SaveLicence(bs64licence);
        }

        /// <summary>
        /// The signature is verified first, so an invalid licence throws InvalidLicenceException
        /// before anything is stored or broadcast.
        /// </summary>
        public bool SaveLicence(Base64Licence base64Licence) {
            ValidateSignature(base64Licence);
            List<string> licenceNodeStrings = new List<string>(RetrieveLicenceConfiguration().Split(';'));
            string nodeStringToRemove = licenceNodeStrings.Where((kvs) => kvs.Split(':')[0] == base64Licence.FingerprintAsString).FirstOrDefault();
            if (nodeStringToRemove == null) {
                licenceNodeStrings.Add(String.Join(":", base64Licence.FingerprintAsString,base64Licence.ToString()));
            }
            else {
                int indexToRemove = licenceNodeStrings.IndexOf(nodeStringToRemove);
                licenceNodeStrings[indexToRemove] = String.Join(":", base64Licence.FingerprintAsString, base64Licence.ToString());
            }
            // The entry given to storage has the form fingerprint:licence, which is the format
            // ContainsLicence and LoadLicence search for.
            string nodeString = String.Join(":", base64Licence.FingerprintAsString, base64Licence.ToString());
            SaveLicenceConfiguration(nodeString);
            // Message communication is started, used for one transmission and stopped. Any
            // exception here is only logged, so the method still returns true once the
            // configuration has been saved.
            try {
                MessageCommunicationManager.Start(EnvironmentManager.Instance.CurrentSite.ServerId);
                _messageCommunication = MessageCommunicationManager.Get(EnvironmentManager.Instance.CurrentSite.ServerId);
                _messageCommunication.TransmitMessage(new Message("TalraLin.PluginLicenceChangedIndication", new PluginLicenceChangedData() {
                    Licence = base64Licence.ToString(),
                    PluginId = PluginId.ToString()
                }), null, null, null);
                MessageCommunicationManager.Stop(EnvironmentManager.Instance.CurrentSite.ServerId);
            }
            catch (System.Exception) {
                EnvironmentManager.Instance.Log(true, "Licence Validation", "Could not validate licence due to message communication exception!");
            }
            return true;
        }

        /// <summary>
        /// Subclasses override this to return the persisted ';'-separated fingerprint:licence
        /// string; the base returns an empty string, so nothing counts as stored.
        /// </summary>
        public virtual string RetrieveLicenceConfiguration() {
            return "";
        }
        public virtual void SaveLicenceConfiguration(string licenseNode) {

        }

        /// <summary>
        /// Returns false when TryGenerateFingerprint yields null for these parts.
        /// </summary>
        public bool ContainsLicence(params object[] parts) {
            string fingerprint = FingerprintUtil.TryGenerateFingerprint(parts);
            if (fingerprint == null) { return false; }
            return ContainsLicence(fingerprint);
        }

        /// <summary>
        /// This is a substring search over the whole string; the trailing colon ties the match to
        /// an entry's key. For example, stored "abc:LIC1;def:LIC2" with fingerprint "def" matches
        /// at "def:".
        /// </summary>
        public bool ContainsLicence(string fingerprint) {
            string licences = RetrieveLicenceConfiguration();
            if (licences == null) {
                return false;
            }
            return licences.Contains(fingerprint + ":");
        }

        /// <summary>
        /// Returns null when nothing is stored or the fingerprint is absent. A failure while
        /// parsing is logged and also yields null, because bs64licence is still unset at that
        /// point.
        /// </summary>
        public Base64Licence LoadLicence(params object[] parts) {
            Base64Licence bs64licence = null;
            try {
                string licences = RetrieveLicenceConfiguration();
                if (licences == null) { return null; }
                string fingerprint = FingerprintUtil.TryGenerateFingerprint(parts);
                if (fingerprint == null || !ContainsLicence(fingerprint)) {
                    return null;
                }
                // Takes the first entry containing the fingerprint, and the part after its first
                // ':' is the licence; for example, "def:LIC2" gives "LIC2".
                string keyValue = licences.Split(';').Where((s) => s.Contains(fingerprint)).FirstOrDefault();
                if (keyValue == null) {
                    return null;
                }
                bs64licence = new Base64Licence(keyValue.Split(':')[1]);
            }
            catch (InvalidLicenceException) {
                EnvironmentManager.Instance.Log(true, "Licence Validation", "Invalid licence supplied!");
            }
            catch (System.Exception) {
                EnvironmentManager.Instance.Log(true, "Licence Validation", "Failed to retrieve licence!");
            }
            return bs64licence;
        }

        /// <summary>
        /// Used to generate a licence request code
        /// </summary>
        /// <param name="parts">different parts of the fingerprint</param>
        /// <returns>A licence request code that needs to be given to the vendor to generate a licence</returns>
        public string GenerateLicenceRequestCode(params object[] parts) {
            // The request code is a JSON object with PluginId and Fingerprint properties, or null
            // when no fingerprint can be generated.
            string fingerprint = FingerprintUtil.TryGenerateFingerprint(parts);
            if (fingerprint == null) {
                return null;
            }
            JObject json = new JObject();
            json.Add("PluginId", PluginId);
            json.Add("Fingerprint", fingerprint);
            return json.ToString();
        }
    }

    public enum LicensableState {
        Unlicensed,
        Licensed
    }

    public enum EnumLicensingType {
        Site,
        PerItem,
        SiteWithItemCount
    }

    /// <summary>
    /// Unavailable is explicitly -1, so Grace, Software and Support take 0, 1 and 2; Grace is the
    /// only type the parts-based ValidateLicence rejects once expired.
    /// </summary>
    public enum LicenceType {
        Unavailable = -1,
        Grace,
        Software,
        Support
    }

}
