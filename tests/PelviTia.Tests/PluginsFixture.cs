using System;
using System.Threading;
using PelviTia.Background;
using VideoOS.Platform.Messaging;
using Xunit;

namespace PelviTia.Tests
{
    /// <summary>
    /// The plug-ins started once, as the host does, for the tests that talk to them through the bus.
    /// </summary>
    public sealed class PluginsFixture : IDisposable
    {
        private readonly PelviTiaDefinition _definition = new PelviTiaDefinition();

        public PluginsFixture()
        {
            TestHost.Start();
            int mark = TestHost.LogMark;
            _definition.Init();
            _definition.BackgroundPlugins.ForEach(x => x.Init());
            if (!TestHost.WaitForLog(mark, "Query responder started!", 30) || !TestHost.WaitForLog(mark, "Now starting...", 30))
            {
                throw new TimeoutException("The plug-ins did not start");
            }
        }

        /// <summary>
        /// Holds the licence flag, which the licence thread clears, until the condition holds or the deadline passes.
        /// </summary>
        public static bool HoldLicenceUntil(Func<bool> done, int seconds)
        {
            return TestHost.WaitFor(() => { IxrivoSaltoItemUpdater.SaltoLicenceValid = true; return done(); }, seconds);
        }

        /// <summary>Sends a request behind the licence gate, again each second, until the answer comes.</summary>
        public Message Licensed(Message request, string responseId, int seconds = 30)
        {
            using (var response = TestHost.Receive(responseId))
            {
                Message answer = null;
                HoldLicenceUntil(() =>
                {
                    TestHost.Bus.TransmitMessage(request, null, null, null);
                    return (answer = response.Next(1)) != null;
                }, seconds);
                return answer;
            }
        }

        /// <summary>The plug-in's database context, on the configured connection string or another.</summary>
        public static Data.SaltoDbContext Database(string connectionString = null)
        {
            return new Data.SaltoDbContext(new System.Data.SqlClient.SqlConnection(connectionString ?? Admin.Utility.SQL_CONNECTION_STRING()), true);
        }

        /// <summary>Sends a request and waits for its answer.</summary>
        public Message Ask(Message request, string responseId, int seconds = 30)
        {
            using (var response = TestHost.Receive(responseId))
            {
                TestHost.Bus.TransmitMessage(request, null, null, null);
                return response.Next(seconds);
            }
        }

        public void Dispose()
        {
            IxrivoSaltoItemUpdater.SaltoLicenceValid = false;
            _definition.BackgroundPlugins.ForEach(x => x.Close());
            _definition.Close();
            Thread.Sleep(1000);
        }
    }

    [CollectionDefinition("Plug-ins")]
    public class PluginsCollection : ICollectionFixture<PluginsFixture>
    {
    }
}
