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
            Assert.Equal(new[] { typeof(IxrivoSaltoItemUpdater), typeof(IxrivoSaltoStateUpdater), typeof(QueryResponder) },
                definition.BackgroundPlugins.Select(x => x.GetType()));
            Assert.IsType<PelviTiaActionManager>(definition.ActionManager);

            int mark = TestHost.LogMark;
            definition.BackgroundPlugins.ForEach(x => x.Init());
            Assert.True(TestHost.WaitForLog(mark, "Query responder started!", 30));
            Assert.True(TestHost.WaitForLog(mark, "Now starting...", 30));

            // The query responder answers on the bus once started, here with no cardholders: no database.
            using (var users = TestHost.Receive("Ixrivo.Salto.ResponseUsers"))
            {
                TestHost.Bus.TransmitMessage(new Message("Ixrivo.Salto.RequestUsers"), null, null, null);
                Assert.Empty(SaltoDbUserArray(users.Next(60)));
            }

            mark = TestHost.LogMark;
            definition.BackgroundPlugins.ForEach(x => x.Close());
            Assert.True(TestHost.WaitForLog(mark, "IxrivoSALTO Itemupdater background thread] Now stopping...", 40));
            Assert.True(TestHost.WaitForLog(mark, "IxrivoSALTO State Updater background thread] Now stopping...", 40));
            definition.Close();
            Assert.Empty(definition.BackgroundPlugins);
        }

        private static Data.SaltoDbUser[] SaltoDbUserArray(Message message)
        {
            Assert.NotNull(message);
            return Assert.IsType<Data.SaltoDbUser[]>(message.Data);
        }

        [Fact]
        public void LicenceThreadRefusesWithoutValidLicence()
        {
            PelviTiaDefinition definition = new PelviTiaDefinition();
            definition.Init();
            var updater = definition.BackgroundPlugins.OfType<IxrivoSaltoItemUpdater>().Single();
            int mark = TestHost.LogMark;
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
                    updater.Close();
                }
            }
        }
    }
}
