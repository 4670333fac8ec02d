using System.Xml;
using VideoOS.Platform;

namespace PelviTia.Admin
{
    public static class Utility
    {
        /// <summary>
        /// The server settings options: &lt;ServerSettings&gt; with ServerHost, ServerPort and SqlConnectionString.
        /// </summary>
        public static XmlNode ServerSettings()
        {
            return Configuration.Instance.GetOptionsConfiguration(PelviTiaDefinition.PelviTiaServerSettings, false);
        }

        /// <returns>The SQL connection string of the server settings, or "" when none is saved</returns>
        public static string SQL_CONNECTION_STRING()
        {
            return ServerSettings()?.SelectSingleNode("SqlConnectionString")?.InnerText ?? "";
        }
    }
}
