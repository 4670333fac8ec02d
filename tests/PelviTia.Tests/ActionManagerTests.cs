/*
 * Checks the rule actions the plug-in offers: their ids, the item kinds each one applies to, and
 * that executing every one of them without a valid licence sends no command message and logs the
 * licence error.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.RuleAction;
using Xunit;

namespace PelviTia.Tests
{
    public class ActionManagerTests
    {
        public ActionManagerTests()
        {
            // xUnit builds a new instance of the class for each test, so the host is started
            // before every test.
            TestHost.Start();
        }

        [Fact]
        public void ActionsAreDefinedForDoorsAndZonesWithDistinctIds()
        {
            Collection<ActionDefinition> actions = new PelviTiaActionManager().GetActionDefinitions();
            // Five distinct ids are expected among the definitions.
            Assert.Equal(5, actions.Select(x => x.Id).Distinct().Count());
            Assert.Equal(new[] { PelviTiaDefinition.PelviTiaKind }, actions.Single(x => x.Name == "Open door").ActionItemKind.ItemKinds);
            Assert.Equal(new[] { PelviTiaDefinition.LockdownItemKind, PelviTiaDefinition.EvacuationItemKind },
                actions.Single(x => x.Name == "End lockdown/evacuation").ActionItemKind.ItemKinds);
        }

        [Fact]
        public void ExecuteActionSendsNothingWithoutValidLicence()
        {
            PelviTiaActionManager manager = new PelviTiaActionManager();
            // Relies on the configuration already holding at least one door item and one
            // evacuation zone item; First throws otherwise.
            Item door = Configuration.Instance.GetItemConfigurations(PelviTiaDefinition.PelviTiaPluginId, null, PelviTiaDefinition.PelviTiaKind).First();
            Item zone = Configuration.Instance.GetItemConfigurations(PelviTiaDefinition.PelviTiaPluginId, null, PelviTiaDefinition.EvacuationItemKind).First();
            BaseEvent source = new BaseEvent { EventHeader = new EventHeader { Source = new EventSource { FQID = door.FQID } } };
            // Taken before executing so that the log check below can look at the lines written
            // after this point.
            int mark = TestHost.LogMark;
            using (var open = TestHost.Receive("Ixrivo.Salto.OpenDoor"))
            using (var evacuate = TestHost.Receive("Ixrivo.Salto.LockdownOpen"))
            using (var trigger = TestHost.Receive(VideoOS.Platform.Messaging.MessageId.Control.TriggerCommand))
            {
                foreach (ActionDefinition action in manager.GetActionDefinitions())
                {
                    // Actions whose name contains door get the door's FQID and the rest get the
                    // zone's, while the source event points at the door either way.
                    manager.ExecuteAction(action.Id, new Collection<FQID> { action.Name.Contains("door") ? door.FQID : zone.FQID }, source);
                }
                // The test never sets the licence flag, so none of the three receivers may get a
                // message.
                Assert.Empty(open.Messages);
                Assert.Empty(evacuate.Messages);
                Assert.Empty(trigger.Messages);
            }
            Assert.True(TestHost.WaitForLog(mark, "Invalid licence", 1));
        }
    }
}
