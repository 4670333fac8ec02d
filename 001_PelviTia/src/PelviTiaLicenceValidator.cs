/*
 * Binds the shared licence validator to PelviTia and keeps the licence text in the options entry
 * under the plug-in Id, wrapped in a Licences element. When nothing has been saved, reading gives
 * an empty string.
 */
using System.Xml;
using Solrotia.MIPPluginCommons.Licence;
using VideoOS.Platform;

namespace PelviTia
{
    /// <summary>
    /// Licence validator of PelviTia; the licences are kept in the plug-in's options.
    /// </summary>
    public class PelviTiaLicenceValidator : LicenceValidator
    {
        public PelviTiaLicenceValidator()
            : base(typeof(PelviTiaDefinition), new PelviTiaFingerprintUtil(), PelviTiaDefinition.PelviTiaPluginId, "PelviTia")
        {
        }

        public override string RetrieveLicenceConfiguration()
        {
            XmlNode licences = Configuration.Instance.GetOptionsConfiguration(PelviTiaDefinition.PelviTiaPluginId, false);
            return licences == null ? "" : licences.InnerText;
        }

        public override void SaveLicenceConfiguration(string licenseNode)
        {
            // The new document only creates the element; the element is saved without being added
            // to that document.
            XmlElement licences = new XmlDocument().CreateElement("Licences");
            licences.InnerText = licenseNode;
            Configuration.Instance.SaveOptionsConfiguration(PelviTiaDefinition.PelviTiaPluginId, false, licences);
        }
    }
}
