/*
 * Declares five rule actions and, when one fires, checks a licence before turning each selected
 * item into messages posted on the platform message bus. The action definitions are static and
 * built once, then gathered into one collection that GetActionDefinitions returns. ExecuteAction
 * stops with a log entry if the licence fails to validate, fails to load, is an expired grace
 * licence, or covers fewer doors than are configured. Otherwise it posts a door or zone message
 * for each item, where zone messages carry external door ids resolved by getDoorIds, and then a
 * trigger-command message.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Solrotia.MIPPluginCommons.Licence;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.RuleAction;

namespace PelviTia
{
    public class PelviTiaActionManager : ActionManager
    {
        /// <summary>
        /// Offered only for items of the door kind. Its Id is what ExecuteAction compares the
        /// incoming actionId against to choose the message name.
        /// </summary>
        private static ActionDefinition openDoor = new ActionDefinition()
        {
            ActionItemKind = new ActionElement()
            {
                ItemKinds = new Collection<Guid>(){PelviTiaDefinition.PelviTiaKind},
                DefaultText = "Door"
            },

            DescriptionText = "Open SALTO door {0}",
            Id = new Guid("dc79f90f-f32e-448a-9419-3948eecbdf47"),
            Name = "Open door",
            SelectionText = "Open SALTO door"

        };

        private static ActionDefinition closeDoor = new ActionDefinition()
        {
            ActionItemKind = new ActionElement()
            {
                ItemKinds = new Collection<Guid>() { PelviTiaDefinition.PelviTiaKind },
                DefaultText = "Door"
            },

            DescriptionText = "Close SALTO door {0}",
            Id = new Guid("50d9ac6c-509b-4000-a7af-be142bdddc9f"),
            Name = "Close door",
            SelectionText = "Close SALTO door"

        };

        /// <summary>
        /// Targets evacuation zone items rather than doors. ExecuteAction expands the zone into its
        /// doors' external ids through getDoorIds.
        /// </summary>
        private static ActionDefinition evacuate = new ActionDefinition()
        {
            ActionItemKind = new ActionElement()
            {
                ItemKinds = new Collection<Guid>() { PelviTiaDefinition.EvacuationItemKind },
                DefaultText = "Evacuation Zone"
            },

            DescriptionText = "Engage evacuation for zone {0}",
            Id = new Guid("752c424b-98f5-4215-b1c4-45600059bb89"),
            Name = "Evacuate zone",
            SelectionText = "Evacuate zone"

        };

        private static ActionDefinition lockdown = new ActionDefinition()
        {
            ActionItemKind = new ActionElement()
            {
                ItemKinds = new Collection<Guid>() { PelviTiaDefinition.LockdownItemKind },
                DefaultText = "Lockdown Zone"
            },

            DescriptionText = "Engage lockdown for zone {0}",
            Id = new Guid("629003dd-e3ea-4144-a537-1ce7296b4dda"),
            Name = "Lockdown zone",
            SelectionText = "Lockdown zone"

        };

        /// <summary>
        /// Lists both the lockdown and the evacuation zone kinds, so this single action can end
        /// either mode.
        /// </summary>
        private static ActionDefinition endemergency = new ActionDefinition()
        {
            ActionItemKind = new ActionElement()
            {
                ItemKinds = new Collection<Guid>() { PelviTiaDefinition.LockdownItemKind, PelviTiaDefinition.EvacuationItemKind },
                DefaultText = "End emergency mode"
            },

            DescriptionText = "End emergency mode for zone {0}",
            Id = new Guid("bea21fc1-065d-4cee-8a91-e65e38208cd0"),
            Name = "End lockdown/evacuation",
            SelectionText = "End lockdown/evacuation"

        };

        private static Collection<ActionDefinition> _actions = new Collection<ActionDefinition>();

        /// <summary>
        /// Static field initializers run before this body, so every definition already exists when
        /// it is added. The order here is the order rule editors receive from GetActionDefinitions.
        /// </summary>
        static PelviTiaActionManager()
        {
            _actions.Add(openDoor);
            _actions.Add(closeDoor);
            _actions.Add(evacuate);
            _actions.Add(lockdown);
            _actions.Add(endemergency);
        }

        /// <summary>
        /// Reads the zone's "LockdownDoors" property as a semicolon-separated list of door object
        /// ids, dropping empty entries, so "a;;b;" yields two ids. It then keeps the configured
        /// door items whose ObjectId string is in that list and returns their "ExtDoorID" values.
        /// Matching uses Guid.ToString, the lowercase hyphenated form, so stored ids in another
        /// format never match. Listed ids with no door, and doors without ExtDoorID, are silently
        /// left out. The result follows configuration order, not list order.
        /// </summary>
        private string[] getDoorIds(FQID objectId)
        {
            Item item = Configuration.Instance.GetItemConfiguration(PelviTiaDefinition.PelviTiaPluginId, objectId.Kind, objectId.ObjectId);

            string[] doorObjectIds = item.Properties["LockdownDoors"].Split(new char[] { ';' },StringSplitOptions.RemoveEmptyEntries);

            string[] doorExternalId = Configuration.Instance.GetItemConfigurations(PelviTiaDefinition.PelviTiaPluginId, null, PelviTiaDefinition.PelviTiaKind)
                .Where(y=> doorObjectIds.Contains(y.FQID.ObjectId.ToString())).ToList()
                .Where(y => y.Properties.ContainsKey("ExtDoorID")).Select(y => y.Properties["ExtDoorID"]).ToArray();

            return doorExternalId;
        }

        public override void ExecuteAction(Guid actionId, Collection<FQID> actionItems, BaseEvent sourceEvent)
        {
            // Counts every configured door item of this plugin, whatever this action targets. The
            // licence must cover at least this many doors.
            int saltoCount = Configuration.Instance.GetItemConfigurations(PelviTiaDefinition.PelviTiaPluginId, null, PelviTiaDefinition.PelviTiaKind).Count;


            PelviTiaLicenceValidator validate = new PelviTiaLicenceValidator();
            // All licence checks run on every execution, before any item is handled. Any failure
            // returns without posting anything for any item.
            if (!validate.ValidateLicence())
            {
                EnvironmentManager.Instance.Log(false, "Ixrivo Intrusion background thread", "Invalid licence");
                return;
            }
            else
            {
                Base64Licence licence = validate.LoadLicence();

                if (licence == null)
                {
                    EnvironmentManager.Instance.Log(false, "Ixrivo Intrusion background thread", "No active licences for intrusion");
                    return;
                }

                // Only grace licences are rejected once past their expiry date, compared in local
                // time.
                if (licence.ExpiryDateDateTime < DateTime.Now && licence.LicenceType == LicenceType.Grace)
                {
                    EnvironmentManager.Instance.Log(false, "Ixrivo Intrusion background thread", "Licences expired");
                    return;
                }

                // Example: with 12 configured doors and NumLicences of 10, the action is refused.
                // With 12 and 12 it proceeds.
                if (licence.NumLicences < saltoCount)
                {
                    EnvironmentManager.Instance.Log(false, "Ixrivo Intrusion background thread", "Insufficient active licences for intrusion");
                    return;
                }
            }

            // Each item is handled on its own. After the matching branch, a trigger-command
            // message is posted for the item with the chosen name. If actionId matches none of the
            // five definitions, that trigger message still goes out with an empty name.
            foreach (FQID item in actionItems)
            {
                string message = "";
                string supportInfo = "(Rule triggered)";

                if (actionId == openDoor.Id)
                {
                    message = "Ixrivo.Salto.OpenDoor";
                    // For door actions, the payload is the message name followed by supportInfo.
                    // The source passed on is the triggering event's source FQID, or null when no
                    // source event was given.
                    EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message(message, item, new string[] { message, supportInfo }), item,sourceEvent?.EventHeader.Source.FQID);
                }

                else if (actionId == closeDoor.Id)
                {
                    message = "Ixrivo.Salto.CloseDoor";
                    EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message(message, item, new string[] { message, supportInfo }), item,sourceEvent?.EventHeader.Source.FQID);
                }

                else if (actionId == evacuate.Id)
                {
                    string[] doorExternalId = getDoorIds(item);

                    message = "Ixrivo.Salto.LockdownOpen";
                    // Zone payloads put supportInfo first and then the door ids, without the
                    // message name. For example, doors D1 and D2 give ["(Rule triggered)", "D1",
                    // "D2"], and a zone with no resolvable doors sends only supportInfo.
                    EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message(message, item, new string[] { supportInfo }.Concat(doorExternalId).ToArray()), item,sourceEvent?.EventHeader.Source.FQID); 
                }

                else if (actionId == lockdown.Id)
                {
                    string[] doorExternalId = getDoorIds(item);

                    message = "Ixrivo.Salto.LockdownClose";
                    EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message(message, item, new string[] { supportInfo }.Concat(doorExternalId).ToArray()), item,sourceEvent?.EventHeader.Source.FQID);
                }

                else if (actionId == endemergency.Id)
                {
                    // Uses the same door list property as the other zone actions, so ending an
                    // emergency targets whichever doors the zone currently lists.
                    string[] doorExternalId = getDoorIds(item);

                    message = "Ixrivo.Salto.LockdownEnd";
                    EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message(message, item, new string[] { supportInfo }.Concat(doorExternalId).ToArray()), item,sourceEvent?.EventHeader.Source.FQID);
                }

                //send message to control framework
                EnvironmentManager.Instance.PostMessage(new VideoOS.Platform.Messaging.Message(VideoOS.Platform.Messaging.MessageId.Control.TriggerCommand, item, message), item,sourceEvent?.EventHeader.Source.FQID);

            }
        }

        /// <summary>
        /// Returns the same static collection instance on every call, so a change made through it
        /// affects every later caller.
        /// </summary>
        public override Collection<ActionDefinition> GetActionDefinitions()
        {
            return _actions;
        }
    }
}
