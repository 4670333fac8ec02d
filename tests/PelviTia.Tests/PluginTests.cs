/*
 * Starts a full plug-in definition and checks its lifecycle. Init builds the background plug-ins
 * and the action manager. Each background plug-in is then started with its own Init, and the tests
 * wait for the start-up log lines. Close on each plug-in, then on the definition, stops them. The
 * log mark taken before each phase makes the waits consider only lines written after it.
 */
using System.Linq;
using PelviTia.Background;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using Xunit;

namespace PelviTia.Tests
{
    public class PluginTests
    {
        public PluginTests()
        {
            TestHost.Start();
        }

        [Fact]
        public void PluginDefinitionStartsItsBackgroundPluginsAndStopsThem()
        {
            PelviTiaDefinition definition = new PelviTiaDefinition();
            definition.Init();
            // The order matters for this assertion: item updater, state updater, query responder.
            Assert.Equal(new[] { typeof(IxrivoSaltoItemUpdater), typeof(IxrivoSaltoStateUpdater), typeof(QueryResponder) },
                definition.BackgroundPlugins.Select(x => x.GetType()));
            Assert.IsType<PelviTiaActionManager>(definition.ActionManager);

            // Only log lines after this mark count, so start-up lines from earlier tests cannot
            // satisfy the waits.
            int mark = TestHost.LogMark;
            definition.BackgroundPlugins.ForEach(x => x.Init());
            Assert.True(TestHost.WaitForLog(mark, "Query responder started!", 30));
            Assert.True(TestHost.WaitForLog(mark, "Now starting...", 30));

            // The query responder answers on the bus once started.
            using (var users = TestHost.Receive("Ixrivo.Salto.ResponseUsers"))
            {
                // The subscription is opened before the send so the reply cannot arrive unseen;
                // the using block ends it.
                TestHost.Bus.TransmitMessage(new Message("Ixrivo.Salto.RequestUsers"), null, null, null);
                Message answer = users.Next(60);
                Assert.NotNull(answer);
                Assert.IsType<Data.SaltoDbUser[]>(answer.Data);
            }

            mark = TestHost.LogMark;
            definition.BackgroundPlugins.ForEach(x => x.Close());
            Assert.True(TestHost.WaitForLog(mark, "IxrivoSALTO Itemupdater background thread] Now stopping...", 40));
            Assert.True(TestHost.WaitForLog(mark, "IxrivoSALTO State Updater background thread] Now stopping...", 40));
            definition.Close();
            // Closing the definition empties its plug-in list.
            Assert.Empty(definition.BackgroundPlugins);
        }

        [Fact]
        public void LicenceThreadRefusesWithoutValidLicence()
        {
            PelviTiaDefinition definition = new PelviTiaDefinition();
            definition.Init();
            // Only the item updater is started, since the licence refusal checked below comes from
            // it.
            var updater = definition.BackgroundPlugins.OfType<IxrivoSaltoItemUpdater>().Single();
            int mark = TestHost.LogMark;
            // Subscribes before Init because the refusal is sent from the thread that Init starts.
            using (var invalid = TestHost.Receive("Ixrivo.Salto.LicenceInvalid"))
            {
                updater.Init();
                try
                {
                    Message message = invalid.Next(30);
                    Assert.NotNull(message);
                    Assert.Equal("No valid licence available for SALTO!", message.Data);
                    Assert.True(TestHost.WaitForLog(mark, "Invalid licence", 1));
                    Assert.False(IxrivoSaltoItemUpdater.SaltoLicenceValid);
                }
                finally
                {
                    // Stops the thread even when an assertion fails.
                    updater.Close();
                }
            }
        }
    }
}
