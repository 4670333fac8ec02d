// The host's part, and no more: loads the configuration file, creates the plug-in definition, starts
// its background plug-ins and stops them when a line is entered or standard input ends.
using System;
using System.IO;
using PelviTia;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace PelviTiaExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuration.xml");
            Configuration.Instance.Load(path);

            // Like a client, show the licence state the plug-in sends.
            MessageCommunicationManager.Get(EnvironmentManager.Instance.CurrentSite.ServerId).RegisterCommunicationFilter(
                (message, destination, sender) =>
                {
                    EnvironmentManager.Instance.Log(false, "Example host", "Received " + message.MessageId + ": " + message.Data);
                    return null;
                },
                new CommunicationIdFilter("Ixrivo.Salto.LicenceInvalid"));

            PelviTiaDefinition definition = new PelviTiaDefinition();
            definition.Init();
            foreach (var plugin in definition.BackgroundPlugins)
            {
                EnvironmentManager.Instance.Log(false, "Example host", "Starting " + plugin.Name + " (" + plugin.GetType().Name + ")");
                plugin.Init();
            }

            Console.ReadLine();

            foreach (var plugin in definition.BackgroundPlugins)
            {
                EnvironmentManager.Instance.Log(false, "Example host", "Stopping " + plugin.GetType().Name);
                plugin.Close();
            }
            definition.Close();
        }
    }
}
