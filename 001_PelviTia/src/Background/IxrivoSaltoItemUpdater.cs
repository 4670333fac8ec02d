/*
 * Runs as a service-side background plugin that copies doors, lockers, hotel rooms and users from
 * the remote server reached through SaltoUtility into plugin items, the user settings XML and the
 * SQL database, and answers client messages. Init starts Run on a dedicated thread and a pool loop
 * that broadcasts the emergency state every second. Run starts a licence loop, opens
 * MessageCommunication, registers the handlers and then repeats a sync pass about every minute.
 * Every handler and the sync pass do nothing while the static SaltoLicenceValid flag is false, and
 * only the licence loop writes that flag. Close sets _stop, which all three loops poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Solrotia.MIPPluginCommons.Licence;
using PdfRpt.Core.Contracts;
using PdfRpt.FluentInterface;
using PelviTia.Admin;
using PelviTia.Client;
using PelviTia.Client.ClientComponents;
using PelviTia.Data;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Messaging;

namespace PelviTia.Background
{
    /// <summary>
    /// Instance state is touched by the Run thread, the licence and broadcast pool loops and the
    /// registered message handlers. Only the static emergency and licence fields are marked
    /// volatile.
    /// </summary>
    public class IxrivoSaltoItemUpdater : BackgroundPlugin
    {
        // Update interval
        private const int UPDATE_PERIOD_SECONDS = 60; // Update item names and available Doors from Salto every 60 seconds

        //Internal flag for stopping
        private bool _stop;

        //Background thread
        private Thread _thread;

        //Serializers
        private XmlSerializer doorSerializer = new XmlSerializer(typeof(SaltoDbDoor));
        private XmlSerializer lockerSerializer = new XmlSerializer(typeof(SaltoDbLocker));
        private XmlSerializer roomSerializer = new XmlSerializer(typeof(SaltoDbRoom));
        /// <summary>
        /// Each serializer is built once and reused on every call. userSerializer serves
        /// ItemStateRequest, ProcessUser and the user pass in Run.
        /// </summary>
        private XmlSerializer userSerializer = new XmlSerializer(typeof(SaltoDbUser));

        //Enumerator from int for SALTO operations
        private Dictionary<int, string> allSaltoOperations = new Dictionary<int, string>();

        public Dictionary<int, SaltoAuditEntry> entryDictionary = new Dictionary<int, SaltoAuditEntry>();

        /// <summary>
        /// A single emergency state for the whole site. Each lockdown message overwrites it
        /// whatever doors it names, and BroadcastEmergencyState sends its integer value every
        /// second. It is static, so every instance in the process shares it.
        /// </summary>
        private static volatile CurrentEmergencyState currentEmergencyState = CurrentEmergencyState.NO_EMERGENCY;

        /// <summary>
        /// Doors currently under an emergency command. Open and Close messages append their doors
        /// without removing duplicates, and End removes every copy of each door it names. The array
        /// is always replaced, never edited in place, so the broadcaster reads a complete array.
        /// </summary>
        private static volatile string[] emergencyDoors = new string[0];
        /// <summary>
        /// Starts false, so all handlers and the sync loop stay idle until the first successful
        /// check in LicenceValidateThread sets it.
        /// </summary>
        public static volatile bool SaltoLicenceValid = false;
        public static volatile string SaltoLicenceMessage = "Licence not loaded yet";

        public override Guid Id
        {
            get { return PelviTiaDefinition.WelnorenSaltoItemUpdaterPlugin; }
        }

        public override string Name
        {
            get { return "PelviTia ItemUpdater BackgroundPlugin"; }
        }

        #region Emergency response

        private const string LockdownOpenCommand = "OnlineDoor.EmergencyOpen";
        private const string LockdownCloseCommand = "OnlineDoor.EmergencyClose";
        private const string LockdownEndCommand = "OnlineDoor.EndOfEmergency";
        private const string ExtDoorId = "<ExtDoorID>{0}</ExtDoorID>";
        /// <summary>
        /// {0} takes one of the three request names above and {1} takes the ExtDoorID elements
        /// joined with no separator. Doors D1 and D2 give
        /// &lt;ExtDoorID&gt;D1&lt;/ExtDoorID&gt;&lt;ExtDoorID&gt;D2&lt;/ExtDoorID&gt;. The ids are
        /// escaped before they are inserted.
        /// </summary>
        private const string LockdownCommand = @"<?xml version='1.0' encoding='UTF-8'?>
<RequestCall>
    <RequestName>{0}</RequestName>
    <Params>
        <ExtDoorIDList>{1}
        </ExtDoorIDList>
    </Params>
</RequestCall>";

        private const string DoorOpenCommand = "OnlineDoor.Open";

        private const string DoorCloseCommand = "OnlineDoor.Close";

        /// <summary>
        /// The same request shape for a single door: {0} is DoorOpenCommand or DoorCloseCommand,
        /// and {1} is the escaped ExtDoorID of the item.
        /// </summary>
        private const string DoorOpenCloseRequest = @"<?xml version='1.0' encoding='UTF-8'?>
<RequestCall>
    <RequestName>{0}</RequestName>
    <Params>
        <ExtDoorIDList>
            <ExtDoorID>{1}</ExtDoorID>
        </ExtDoorIDList>
    </Params>
</RequestCall>
        ";

        #endregion

        /// <summary>
        /// Each paged list request asks for at most 100 records. {0} is empty for the first page,
        /// or a StartingFromExtDoorID element naming the last id received, as built in
        /// ReadAndUpdateEntities.
        /// </summary>
        private const string LockerDetailsRequest = @"<?xml version='1.0' encoding='UTF-8'?>
<RequestCall>
    <RequestName>SaltoDBLockerList.Read</RequestName>
    <Params>
        <MaxCount>100</MaxCount>
        <ReturnMembership_Door_Zone>0</ReturnMembership_Door_Zone>
        {0}
    </Params>
</RequestCall>
";

        /// <summary>
        /// The room list request leaves out the membership flag that the door and locker requests
        /// carry, and it pages the same way.
        /// </summary>
        private const string RoomDetailsRequest = @"<?xml version='1.0' encoding='UTF-8'?>
<RequestCall>
    <RequestName>SaltoDBHotelRoomList.Read</RequestName>
    <Params>
        <MaxCount>100</MaxCount>
        {0}
    </Params>
</RequestCall>
";

        private const string DoorDetailsRequest = @"<?xml version='1.0' encoding='UTF-8'?>
<RequestCall>
    <RequestName>SaltoDBDoorList.Read</RequestName>
    <Params>
        <MaxCount>100</MaxCount>
        <ReturnMembership_Door_Zone>0</ReturnMembership_Door_Zone>
        {0}
    </Params>
</RequestCall>
";

        /// <summary>
        /// {0} is empty for the first page, or a StartingFromExtUserID element filled in by the
        /// user pass in Run.
        /// </summary>
        private const string UserDetailsRequest = @"<?xml version='1.0' encoding='UTF-8'?>
<RequestCall>
    <RequestName>SaltoDBUserList.Read</RequestName>
    <Params>
        <MaxCount>100</MaxCount>
        {0}
    </Params>
</RequestCall>
";

        /// <summary>
        /// Tokens returned by RegisterCommunicationFilter in Run. They are kept so that the same
        /// filters can be unregistered when the loop in Run ends.
        /// </summary>
        object stateReceiver;
        object reportReceiver;
        object auditRequestReceiver;
        object receiveCommandReceiverOpen;
        object receiveCommandReceiverClose;
        object receiveCommandLockdownOpen;
        object receiveCommandLockdownClose;
        object receiveCommandLockdownEnd;
        /// <summary>
        /// Assigned in Run right after MessageCommunicationManager starts, and null until then. The
        /// broadcast loop checks for null, and the other handlers are registered on this object, so
        /// they can only run after it is set.
        /// </summary>
        MessageCommunication comms;

        #region Emergency response

        /// <summary>
        /// Handles the LockdownOpen, LockdownClose and LockdownEnd messages. It updates the shared
        /// emergency state and door list, sends one request for all named doors, then stores an
        /// audit row and republishes it as an AuditEvents message. msg.Data must be a string array
        /// holding at least the operator name, followed by door ids; any other payload is ignored.
        /// </summary>
        object ReceiveLockdownCommand(Message msg, FQID destination, FQID sender)
        {
            if (!SaltoLicenceValid)
            {
                return null;
            }
            if (msg.Data == null || !(msg.Data is string[]))
            {
                return null;
            }
            string opreatorName = (msg.Data as string[])[0];

            // Skip(1) drops the operator name, so ["op", "D1", "D2"] yields doors D1 and D2. With
            // only the operator name the list is empty, and the request carries an empty
            // ExtDoorIDList.
            string[] doorIds = (msg.Data as string[]).Skip(1).ToArray();
            string inner = String.Join("",
                                       doorIds.Select(
                                           x => String.Format(ExtDoorId, EscapeXmlText(x))));
            string command = "";
            // The message id picks both the request name and the new state. Any id other than
            // these three leaves command empty, and the method returns before sending any request
            // or writing any audit row.
            if (msg.MessageId == "Ixrivo.Salto.LockdownOpen")
            {
                //Emergency state: EVACUATION
                currentEmergencyState = CurrentEmergencyState.EVACUATION;
                command = LockdownOpenCommand;
                emergencyDoors = emergencyDoors.Concat(doorIds).ToArray();
            }
            if (msg.MessageId == "Ixrivo.Salto.LockdownClose")
            {
                //Emergency state: LOCKDOWN
                currentEmergencyState = CurrentEmergencyState.LOCKDOWN;
                command = LockdownCloseCommand;
                emergencyDoors = emergencyDoors.Concat(doorIds).ToArray();
            }
            if (msg.MessageId == "Ixrivo.Salto.LockdownEnd")
            {
                //Remove door from emergency doors
                currentEmergencyState = CurrentEmergencyState.NO_EMERGENCY;
                command = LockdownEndCommand;
                // Every occurrence of each named door is removed, including copies added by
                // repeated Open or Close messages. The state still becomes NO_EMERGENCY even if
                // other doors remain listed.
                emergencyDoors = emergencyDoors.Where(x => !doorIds.Contains(x)).ToArray();
            }

            if (command == "")
            {
                //Nothing done
                return null;
            }

            string request = string.Format(LockdownCommand, command, inner);
            // The request goes out before the audit row is written, and its reply is not read
            // here.
            SaltoUtility.SendSaltoRequest(SaltoUtility.ServerHost, SaltoUtility.ServerPort,
                                          Encoding.UTF8.GetBytes(request));

            // The audit row gets an empty DoorId and a DoorName chosen from the state just set, so
            // an End message is recorded as End Emergency.
            using (var context = new PelviTia.Data.SaltoDbContext(new System.Data.SqlClient.SqlConnection(Admin.Utility.SQL_CONNECTION_STRING()), true))
            {
                //Check if the event is lockdown or end lockdown
                SaltoAuditEntry eventEntry = new SaltoAuditEntry();
                string opearatorId = "";
                eventEntry.DoorId = opearatorId;
                if (currentEmergencyState == CurrentEmergencyState.EVACUATION)
                {
                    eventEntry.DoorName = "Emergency evacuation";
                }
                if (currentEmergencyState == CurrentEmergencyState.LOCKDOWN)
                {
                    eventEntry.DoorName = "Emergency lockdown";
                }
                if (currentEmergencyState == CurrentEmergencyState.NO_EMERGENCY)
                {
                    eventEntry.DoorName = "End Emergency";
                }
                eventEntry.EventDate = DateTime.UtcNow;
                eventEntry.InternalEventId = 0;
                eventEntry.IsExit = false;

                //Lockdown termination
                if (msg.MessageId == "Ixrivo.Salto.LockdownEnd")
                {
                    // Each of the three message ids writes its own fixed operation code.
                    // AuditRequest returns such rows only if SaltoOperation defines the code.
                    eventEntry.Operation = -1003004;
                }
                //Emergency lockdown
                if (msg.MessageId == "Ixrivo.Salto.LockdownClose")
                {
                    eventEntry.Operation = -1003003;
                }
                //Emergency evacuation
                if (msg.MessageId == "Ixrivo.Salto.LockdownOpen")
                {
                    eventEntry.Operation = -1003002;
                }

                eventEntry.SubjectId = "";
                // The operator name from the first array element becomes the subject, typed as a
                // software operator, so the cardholder filters in AuditRequest and ReportRequest
                // never match these rows.
                eventEntry.SubjectName = opreatorName;
                eventEntry.SubjectType = SaltoSubjectType.SoftwareOperator;
                eventEntry.User = null;
                context.AuditEntries.Add(eventEntry);
                context.SaveChanges();
                // Publishing the row lets listeners see the new audit row at once, without waiting
                // for an audit request.
                EnvironmentManager.Instance.SendMessage(new Message("Ixrivo.Salto.AuditEvents", new SaltoAuditEntry[] { eventEntry }));
            }

            return null;
        }

        /// <summary>
        /// Handles OpenDoor and CloseDoor. It looks up the plugin item named by msg.RelatedFQID,
        /// sends a single-door open or close request for its ExtDoorID, then stores and republishes
        /// an audit row. msg.Data must be a string array holding the command name and then the
        /// operator name.
        /// </summary>
        object ReceiveCommand(Message msg, FQID destination, FQID sender)
        {
            if (!SaltoLicenceValid)
            {
                return null;
            }
            Item item = Configuration.Instance.GetItemConfiguration(PelviTiaDefinition.PelviTiaPluginId,
                                                                    msg.RelatedFQID.Kind, msg.RelatedFQID.ObjectId);
            if (item == null)
            {
                return null;
            }
            // Items with no ExtDoorID, or only whitespace in it, are ignored, because the request
            // needs that id.
            if (item.Properties.ContainsKey("ExtDoorID") && !string.IsNullOrWhiteSpace(item.Properties["ExtDoorID"]))
            {
                if (msg.Data == null)
                {
                    return null;
                }

                string[] messageValues = msg.Data as string[];

                // The first array element picks the action, not msg.MessageId. A value matching
                // neither branch leaves the method without doing anything.
                if (messageValues[0] == "Ixrivo.Salto.OpenDoor")
                {
                    string request = string.Format(DoorOpenCloseRequest, DoorOpenCommand, EscapeXmlText(item.Properties["ExtDoorID"]));
                    SaltoUtility.SendSaltoRequest(SaltoUtility.ServerHost, SaltoUtility.ServerPort, Encoding.UTF8.GetBytes(request));

                    //Add audit and trigger related camera and event
                    using (var context = new PelviTia.Data.SaltoDbContext(new System.Data.SqlClient.SqlConnection(Admin.Utility.SQL_CONNECTION_STRING()), true))
                    {
                        SaltoAuditEntry eventEntry = new SaltoAuditEntry();
                        string door = item.Properties["ExtDoorID"];
                        // ItemType decides which table the entity is looked up in: any value other
                        // than Room or Locker uses Doors. FirstOrDefault leaves the link null when
                        // the entity is not yet in the database.
                        switch(item.Properties["ItemType"])
                        {
                            case "Room":
                                eventEntry.Room = context.HotelRooms.FirstOrDefault(x => x.ExtDoorID == door);
                                break;
                            case "Locker":
                                eventEntry.Locker = context.Lockers.FirstOrDefault(x => x.ExtDoorID == door);
                                break;
                            default:
                                eventEntry.Door = context.Doors.FirstOrDefault(x => x.ExtDoorID == door);
                                break;
                        }
                        eventEntry.Camera1Id = item.Properties["Camera1"];
                        eventEntry.Camera2Id = item.Properties["Camera2"];
                        eventEntry.DoorId = door;
                        // Keeps the text after the first space, so "Door Main entrance" becomes
                        // "Main entrance". With no space, IndexOf gives -1, and Substring(0) keeps
                        // the whole name.
                        eventEntry.DoorName = item.Name.Substring(item.Name.IndexOf(" ") + 1);
                        eventEntry.EventDate = DateTime.UtcNow;
                        eventEntry.InternalEventId = 0;
                        eventEntry.IsExit = false;
                        // Open and close rows differ only in this operation code and in the
                        // request name sent above.
                        eventEntry.Operation = -1003000;
                        eventEntry.SubjectId = "";
                        eventEntry.SubjectName = messageValues[1];
                        eventEntry.SubjectType = SaltoSubjectType.SoftwareOperator;
                        eventEntry.User = null;
                        context.AuditEntries.Add(eventEntry);
                        context.SaveChanges();
                        EnvironmentManager.Instance.SendMessage(new Message("Ixrivo.Salto.AuditEvents", new SaltoAuditEntry[] { eventEntry }));
                    }
                }
                if (messageValues[0] == "Ixrivo.Salto.CloseDoor")
                {
                    // The close branch repeats the open branch step for step, with
                    // DoorCloseCommand and its own operation code.
                    string request = string.Format(DoorOpenCloseRequest, DoorCloseCommand, EscapeXmlText(item.Properties["ExtDoorID"]));
                    SaltoUtility.SendSaltoRequest(SaltoUtility.ServerHost, SaltoUtility.ServerPort, Encoding.UTF8.GetBytes(request));

                    //Add audit and trigger related camera and event
                    using (var context = new PelviTia.Data.SaltoDbContext(new System.Data.SqlClient.SqlConnection(Admin.Utility.SQL_CONNECTION_STRING()), true))
                    {
                        SaltoAuditEntry eventEntry = new SaltoAuditEntry();
                        string door = item.Properties["ExtDoorID"];
                        switch (item.Properties["ItemType"])
                        {
                            case "Room":
                                eventEntry.Room = context.HotelRooms.FirstOrDefault(x => x.ExtDoorID == door);
                                break;
                            case "Locker":
                                eventEntry.Locker = context.Lockers.FirstOrDefault(x => x.ExtDoorID == door);
                                break;
                            default:
                                eventEntry.Door = context.Doors.FirstOrDefault(x => x.ExtDoorID == door);
                                break;
                        }
                        eventEntry.Camera1Id = item.Properties["Camera1"];
                        eventEntry.Camera2Id = item.Properties["Camera2"];
                        eventEntry.DoorId = item.Properties["ExtDoorID"];
                        eventEntry.DoorName = item.Name.Substring(item.Name.IndexOf(" ") + 1);
                        eventEntry.EventDate = DateTime.UtcNow;
                        eventEntry.InternalEventId = 0;
                        eventEntry.IsExit = false;
                        eventEntry.Operation = -1003001;
                        eventEntry.SubjectId = "";
                        eventEntry.SubjectName = messageValues[1];
                        eventEntry.SubjectType = SaltoSubjectType.SoftwareOperator;
                        eventEntry.User = null;
                        context.AuditEntries.Add(eventEntry);
                        context.SaveChanges();
                        EnvironmentManager.Instance.SendMessage(new Message("Ixrivo.Salto.AuditEvents", new SaltoAuditEntry[] { eventEntry }));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the five XML special characters with entities, so A&amp;B&lt;1 becomes
        /// A&amp;amp;B&amp;lt;1 and ids can sit inside the request templates. null passes through
        /// as null, which string.Format renders as empty text.
        /// </summary>
        private static string EscapeXmlText(string value)
        {
            return value == null ? null : System.Security.SecurityElement.Escape(value);
        }

        /// <summary>
        /// Fills allSaltoOperations first, because AuditRequest filters on it. It then starts Run
        /// on a named dedicated thread and the broadcast loop on a pool thread, and returns at once
        /// without waiting for comms or the licence.
        /// </summary>
        public override void Init()
        {
            var values = Enum.GetValues(typeof(SaltoOperation));
            for (int i = 0; i < values.Length; i++)
            {
                // The map is keyed by the integer value of each enum member. If two members share
                // a value, the description of the later one is kept.
                allSaltoOperations[(int)values.GetValue(i)] = ((SaltoOperation)values.GetValue(i)).ToDescriptionString();
            }
            _stop = false;
            _thread = new Thread(Run);
            _thread.Name = "PelviTia ItemUpdater Background Thread";
            _thread.Start();
            ThreadPool.QueueUserWorkItem(x =>
            {
                BroadcastEmergencyState();
            });
        }

        /// <summary>
        /// Runs until Close, queueing one transmission per second. Each sends an EmergencyState
        /// message whose array holds the state as an integer string followed by the emergency
        /// doors, such as the LOCKDOWN value then D1, D2. Sends are skipped until Run assigns
        /// comms, and this loop is not gated by SaltoLicenceValid.
        /// </summary>
        private void BroadcastEmergencyState()
        {
            while (!_stop)
            {
                // The send is queued rather than run inline, so a slow send does not delay the
                // one-second cadence. As a result, two sends can overlap.
                ThreadPool.QueueUserWorkItem(x =>
                {
                    if(comms != null)
                    comms.TransmitMessage(new Message("Ixrivo.Salto.EmergencyState",
                        new[] { ((int)(currentEmergencyState)).ToString() }.Concat(emergencyDoors).ToArray()), null, null, null);
                });
                Thread.Sleep(1000);
            }
        }

        #endregion

        /// <summary>
        /// Answers RequestAudit with up to 50 of the newest audit rows matching the optional
        /// cardholder name, door id and event type in the payload. The rows go back as a
        /// SaltoAuditEntrySerialize array to message.ExternalMessageSourceEndPoint. On any error
        /// the method only logs, so the requester gets no reply.
        /// </summary>
        private object AuditRequest(Message message, FQID destination, FQID source)
        {
            if (!SaltoLicenceValid)
            {
                return null;
            }
            AuditRequest request = message.Data as AuditRequest;
            if(request == null)
            {
                return null;
            }
            try
            {
                using (var context = new PelviTia.Data.SaltoDbContext(new System.Data.SqlClient.SqlConnection(Admin.Utility.SQL_CONNECTION_STRING()), true))
                {
                    // Casting to IEnumerable makes the Where clauses below run in memory over
                    // every row loaded from the table, not as SQL.
                    var query = context.AuditEntries as IEnumerable<SaltoAuditEntry>;
                    if(request.CardholderName != null && !string.IsNullOrWhiteSpace(request.CardholderName))
                    {
                        // A case-insensitive substring match, limited to cardholder subjects:
                        // "ann" matches a subject named Joanne.
                        query = query.Where(x => x.SubjectType == SaltoSubjectType.CardHolder && x.SubjectName != null && x.SubjectName.ToLowerInvariant().Contains(request.CardholderName.ToLowerInvariant()));
                    }
                    if(request.DoorId != null)
                    {
                        query = query.Where(x => x.DoorId == request.DoorId);
                    }
                    if(request.EventType.HasValue)
                    {
                        query = query.Where(x => x.Operation == (int)request.EventType.Value);
                    }
                    // After sorting, rows whose operation is not a SaltoOperation value, and
                    // operations 1000 and 1001, are dropped. Take(50) then keeps the 50 newest
                    // rows that remain.
                    var list = query
                        .OrderByDescending(x=>x.EventDate)
                        .Where(x => allSaltoOperations.Keys.Contains(x.Operation) &&
                        x.Operation != 1000 && x.Operation != 1001)
                        .Take(50).ToList();
                    list.ForEach(x =>
                        {
                            // All three tables are searched for each row, so a link is attached
                            // from every table holding that door id, and set to null where none
                            // does.
                            x.Room = context.HotelRooms.FirstOrDefault(y => y.ExtDoorID == x.DoorId);  
                            x.Locker = context.Lockers.FirstOrDefault(y => y.ExtDoorID == x.DoorId);
                            x.Door = context.Doors.FirstOrDefault(y => y.ExtDoorID == x.DoorId);
                            // The condition tests the SubjectType of the audit row itself, so rows
                            // from software operators always get a null User.
                            x.User = context.Users.FirstOrDefault(y => y.ExtUserID == x.SubjectId && x.SubjectType == SaltoSubjectType.CardHolder);
                            if(x.User != null)
                            {
                                // The photo is cleared on the loaded entity so it is not
                                // serialized into the reply. Nothing is saved afterwards, so the
                                // database keeps the photo.
                                x.User.Photo = null;
                            }
                        });
                    SaltoAuditEntrySerialize[] serializedList = list.Select(x => new SaltoAuditEntrySerialize(x)).ToArray();
                    comms.TransmitMessage(new Message("Ixrivo.Salto.ResponseAudit", serializedList),
                        message.ExternalMessageSourceEndPoint, null, null);
                }
            }
            catch (Exception e)
            {
                EnvironmentManager.Instance.Log(true, "Ixrivo Access Item Updater", "Could not retrieve audit list from SQL database! Error: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Answers RequestItems with every user, door, locker and hotel room in the database, each
        /// serialized to an XML string, as four lists. The reply is always sent: if reading fails,
        /// no list is added and the reply is an empty array.
        /// </summary>
        private object ItemStateRequest(Message message, FQID destination, FQID source)
        {
            if (!SaltoLicenceValid)
            {
                return null;
            }
            List<List<string>> jsonObjects = new List<List<string>>();
            try
            {
                using (var context = new PelviTia.Data.SaltoDbContext(new System.Data.SqlClient.SqlConnection(Admin.Utility.SQL_CONNECTION_STRING()), true))
                {
                    List<string> userStrings = new List<string>();
                    List<string> doorStrings = new List<string>();
                    List<string> roomStrings = new List<string>();
                    List<string> lockerStrings = new List<string>();
                    // ToList loads the whole table first, then each entity is serialized into its
                    // own string.
                    context.Users.ToList().ForEach(x =>
                        {
                            StringBuilder sb = new StringBuilder();
                            StringWriter sw = new StringWriter(sb);
                            userSerializer.Serialize(sw, x);
                            sw.Flush();
                            userStrings.Add(sb.ToString());
                        });

                    context.Doors.ToList().ForEach(x =>
                    {
                        StringBuilder sb = new StringBuilder();
                        StringWriter sw = new StringWriter(sb);
                        doorSerializer.Serialize(sw, x);
                        sw.Flush();
                        doorStrings.Add(sb.ToString());
                    });

                    context.Lockers.ToList().ForEach(x =>
                    {
                        StringBuilder sb = new StringBuilder();
                        StringWriter sw = new StringWriter(sb);
                        lockerSerializer.Serialize(sw, x);
                        sw.Flush();
                        lockerStrings.Add(sb.ToString());
                    });
                    context.HotelRooms.ToList().ForEach(x =>
                    {
                        StringBuilder sb = new StringBuilder();
                        StringWriter sw = new StringWriter(sb);
                        roomSerializer.Serialize(sw, x);
                        sw.Flush();
                        roomStrings.Add(sb.ToString());
                    });
                    // Receivers index the reply in this order: 0 users, 1 doors, 2 lockers, 3
                    // rooms.
                    jsonObjects.Add(userStrings);
                    jsonObjects.Add(doorStrings);
                    jsonObjects.Add(lockerStrings);
                    jsonObjects.Add(roomStrings);
                }
            }
            catch (Exception e)
            {
                EnvironmentManager.Instance.Log(true, "Ixrivo Access", "Could not retrieve item state from SQL database! Error: " + e.Message);
            }
            comms.TransmitMessage(new Message("Ixrivo.Salto.ResponseItems", jsonObjects.ToArray()),
                message.ExternalMessageSourceEndPoint, null, null);
            return null;
        }

        /// <summary>
        /// Answers RequestReport with a landscape A5 PDF of the audit rows between the requested
        /// dates, optionally narrowed by selected cardholders, doors and event types. On any error
        /// the reply carries the exception message string instead of the PDF bytes, so receivers
        /// must check the data type. A payload that is not a ReportRequestObject leaves requestObj
        /// null and ends up on that error path.
        /// </summary>
        private object ReportRequest(Message message, FQID destination, FQID source)
        {
            if (!SaltoLicenceValid)
            {
                return null;
            }
            ReportRequestObject requestObj = message.Data as ReportRequestObject;
            // Built on every request, the same way Init builds allSaltoOperations.
            Dictionary<int, string> enumPairs = new Dictionary<int, string>();
            var values = Enum.GetValues(typeof(SaltoOperation));
            for (int i = 0; i < values.Length; i++)
            {
                enumPairs[(int)values.GetValue(i)] = ((SaltoOperation)values.GetValue(i)).ToDescriptionString();
            }
            try
            {
                byte[] pdfResult = new PdfReport()
                    .DocumentPreferences(doc =>
                    {
                        doc.Orientation(PageOrientation.Landscape);
                        doc.RunDirection(PdfRunDirection.LeftToRight);
                        doc.PageSize(PdfPageSize.A5);
                        doc.DocumentMetadata(new DocumentMetadata
                        {
                            Author = "Ixrivo (Pty) Ltd",
                            Application = "Ixrivo Access",
                            Keywords = "",
                            Subject = "Access Audit",
                            Title = "Access Audit"
                        });
                    })
                    .DefaultFonts(fonts =>
                    {
                        // The font files are taken from the fonts folder under the SystemRoot
                        // environment variable.
                        fonts.Path(Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\arial.ttf",
                            Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\verdana.ttf");
                    })
                    .PagesFooter(footer =>
                    {
                        // The footer shows the local date on which the report was generated, not
                        // the selected range.
                        footer.DefaultFooter(DateTime.Now.ToString("yyyy/MM/dd"), PdfRunDirection.LeftToRight);
                    })
                    .PagesHeader(header => {
                        header.HtmlHeader(htmlHeader => {
                            htmlHeader.PageHeaderProperties(new HeaderBasicProperties
                            {
                                RunDirection = PdfRunDirection.LeftToRight,
                                ShowBorder = false,
                                PdfFont = header.PdfFont
                            });
                            htmlHeader.AddPageHeader((headerData) => {
                                string title = "SALTO Access Audit";
                                // The logo is read from a Resources folder next to the executing
                                // assembly.
                                string imgPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\Resources\\Ixrivo.png";
                                string imgHtml = string.Format("<img height='64px' src='{0}' />", imgPath);
                                // Both dates come from the request and are formatted as
                                // yyyy-MM-dd.
                                string dateRange = "Selected Date: " + requestObj.FromDate.ToString("yyyy-MM-dd") + " to " + requestObj.ToDate.ToString("yyyy-MM-dd");


                    
                                return string.Format(@"<table style='width: 100%;font-size:16pt;font-family:tahoma;font-weight: bold; height: 70px;'>
											<tr>
												<td align='right'>{0}</td>
											</tr>
											<tr>
												<td align='left'>{1}</td>
											</tr>
										</table><h4>{2}</h4>", imgHtml, title, dateRange);
                            });
                        });
                    })
                    .MainTableTemplate(template =>
                    {
                        template.BasicTemplate(BasicTemplate.ClassicTemplate);
                    })
                    .MainTablePreferences(table =>
                    {
                        table.ColumnsWidthsType(TableColumnWidthType.Relative);
                    })
                    .MainTableColumns(columns =>
                    {
                        // PropertyName values must match property names of AuditTraceItem. Widths
                        // are relative: the five columns total 11.2 parts, so Event Date gets 1.2
                        // of them and Access gets 1.
                        columns.AddColumn(column =>
                        {
                            column.HeaderCell("Event Date");
                            column.IsVisible(true);
                            column.PropertyName("EventDate");
                            column.Order(0);
                            column.CellsHorizontalAlignment(HorizontalAlignment.Center);
                            column.Width(1.2f);
                        });
                        columns.AddColumn(column =>
                        {
                            column.HeaderCell("Event");
                            column.IsVisible(true);
                            column.PropertyName("AuditEvent");
                            column.Order(1);
                            column.CellsHorizontalAlignment(HorizontalAlignment.Center);
                            column.Width(3);
                        });
                        columns.AddColumn(column =>
                        {
                            column.HeaderCell("Cardholder");
                            column.IsVisible(true);
                            column.PropertyName("UserName");
                            column.Order(2);
                            column.CellsHorizontalAlignment(HorizontalAlignment.Center);
                            column.Width(3);
                        });
                        columns.AddColumn(column =>
                        {
                            column.HeaderCell("Door");
                            column.IsVisible(true);
                            column.PropertyName("DoorName");
                            column.Order(3);
                            column.CellsHorizontalAlignment(HorizontalAlignment.Center);
                            column.Width(3);
                        });
                        columns.AddColumn(column =>
                        {
                            column.HeaderCell("Access");
                            column.IsVisible(true);
                            column.PropertyName("Exit");
                            column.Order(4);
                            column.CellsHorizontalAlignment(HorizontalAlignment.Center);
                            column.Width(1);
                        });
                    })
                    .MainTableDataSource(dataSource =>
                    {
                        List<PelviTiaReportForm.AuditTraceItem> auditList = new List<PelviTiaReportForm.AuditTraceItem>();

                        using (var context = new PelviTia.Data.SaltoDbContext(new System.Data.SqlClient.SqlConnection(Admin.Utility.SQL_CONNECTION_STRING()), true))
                        {
                            bool cardholderFilter = requestObj.CardholderFilterIsChecked;
                            bool doorFilter = requestObj.DoorFilterIsChecked;
                            bool eventTypeFilter = requestObj.EventTypeFilterIsChecked;

                            // The bounds come from the StartOfDay and EndOfDay helpers and are
                            // compared strictly, so a row stamped exactly at either bound is left
                            // out. Only this date filter runs in SQL; ToList loads the matching
                            // rows, and the filters below run in memory.
                            var fromDate = requestObj.FromDate.StartOfDay();
                            var toDate = requestObj.ToDate.EndOfDay();
                            var query = context.AuditEntries.Where(x => x.EventDate > fromDate && x.EventDate < toDate).ToList() as
                                IEnumerable<SaltoAuditEntry>;

                            // Matches rows by external user id against the selected users, and
                            // only for cardholder subjects, so operator rows drop out whenever
                            // this filter is on.
                            if (cardholderFilter)
                            {
                                //Filter by cardholder
                                {
                                    //Select only cardholders in the list
                                    query = query
                                        .Where(x => x.SubjectType == SaltoSubjectType.CardHolder && requestObj.selectedUsers.Any(y => y.ExtUserID == x.SubjectId));
                                }
                            }

                            // A row passes if its door id appears in any of the selected lockers,
                            // rooms or doors. With all three lists empty, every row is dropped.
                            if (doorFilter)
                            {
                                //Filter by door
                                {
                                    //Select only doors in the list
                                    query = query.Where(x => requestObj.selectedLockers.Any(y => y.ExtDoorID == x.DoorId) || requestObj.selectedRooms.Any(y => y.ExtDoorID == x.DoorId) || requestObj.selectedDoors.Any(y => y.ExtDoorID == x.DoorId));
                                }
                            }

                            // A row passes only if its operation is among the selected event
                            // types. An empty selection drops every row.
                            if (eventTypeFilter)
                            {
                                //Filter by eventType
                                {
                                    //Select only eventTypes in the list
                                    query = query.Where(x => requestObj.selectedEventTypes.Any(y => y == x.Operation));
                                }
                            }

                            query.OrderByDescending(x => x.EventDate).ToList().ForEach(x =>
                            {
                                // An operation missing from enumPairs shows as "Unknown (n)", so
                                // an operation of 42 gives "Unknown (42)". Event times are written
                                // in UTC elsewhere in this class and are shown here in the
                                // server's local time.
                                PelviTiaReportForm.AuditTraceItem item = new PelviTiaReportForm.AuditTraceItem()
                                {
                                    AuditEvent = enumPairs.ContainsKey((int) x.Operation) ? enumPairs[(int) x.Operation] : "Unknown (" + x.Operation.ToString() + ")",
                                    DoorName = x.DoorName,
                                    EventDate = x.EventDate.ToLocalTime().ToString(),
                                    Exit = x.IsExit ? "Exit" : "Entry",
                                    UserName = x.SubjectName
                                };
                                auditList.Add(item);
                            });
                        }
                        // The list is handed over already sorted newest first, and the report
                        // keeps that order.
                        dataSource.StronglyTypedList(auditList);
                    })
                    .GenerateAsByteArray();
                // On success the reply data is the PDF as a byte array, sent to the endpoint the
                // request came from.
                comms.TransmitMessage(new Message("Ixrivo.Salto.ResponseReport", pdfResult), message.ExternalMessageSourceEndPoint, null, null);
            }
            catch (Exception e)
            {
                EnvironmentManager.Instance.Log(true, "Ixrivo Access Item Updater", "Could not generate report! Error: " + e.Message);
                comms.TransmitMessage(new Message("Ixrivo.Salto.ResponseReport", e.Message), message.ExternalMessageSourceEndPoint, null, null);
            }
            return null;
        }

        /// <summary>
        /// Only raises the flag. Run leaves its loop after its current sleep, of up to 60 s, and
        /// only then unregisters the filters, so handlers can still run for a while after Close
        /// returns.
        /// </summary>
        public override void Close()
        {
            _stop = true;
        }

        /// <summary>
        /// Loaded only in the service environment, so the sync passes and handlers run server-side.
        /// </summary>
        public override List<EnvironmentType> TargetEnvironments => new List<EnvironmentType> { EnvironmentType.Service };

        /// <summary>
        /// Compares a record read from the server with the configured item that has the same
        /// ExtDoorID in saltoDoors, and returns whether anything worth keeping in the item changed.
        /// A record with no matching item counts as changed. For a match, a different Name counts,
        /// as does any XmlElement property marked SaveInItem whose value goes from null to set or
        /// whose ToString differs. Every XmlElement property is also copied onto the matched
        /// object.
        /// </summary>
        private bool ProcessEntity(dynamic door, List<dynamic> saltoDoors)
        {
            bool changed = false;
            // If the item has Name A and the record has Name B, changed becomes true and the Name
            // of the item becomes B.
            if (saltoDoors.Any(x => x.ExtDoorID == door.ExtDoorID))
            {
                var doorObj = saltoDoors.First(x => x.ExtDoorID == door.ExtDoorID);
                if (doorObj.Name != door.Name) //Name
                {
                    changed = true;
                    doorObj.Name = door.Name;
                }
                // Properties are read from the type of the matched object and then read from door
                // as well, so both must be the same type. ReadAndUpdateEntities pairs them by
                // doorType.
                foreach (PropertyInfo p in doorObj.GetType().GetProperties())
                {
                    IEnumerable<XmlElementAttribute> xmlElementAttrs = p.GetCustomAttributes<XmlElementAttribute>();
                    if (xmlElementAttrs.Count() > 0 && xmlElementAttrs.First() != null)
                    {
                        object originalValue = p.GetValue(doorObj);
                        object newValue = p.GetValue(door);

                        // A value that becomes null, or a change to a property without SaveInItem,
                        // does not count as a change, but the next line still copies it.
                        if ((originalValue == null && newValue != null && p.GetCustomAttributes<SaveInItemAttribute>().Count() > 0) ||
                            (originalValue != null && newValue != null && originalValue.ToString() != newValue.ToString() && p.GetCustomAttributes<SaveInItemAttribute>().Count() > 0))
                        {
                            changed = true;
                        }
                        p.SetValue(doorObj, p.GetValue(door));
                    }
                }
            }
            else //New door
            {
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Appends user as a new SaltoDBUser element under the first SaltoUsers element of
        /// outerConfigNode, unless an element with the same ExtUserID already exists. An existing
        /// element is left unchanged, so later server-side changes to that user do not reach it.
        /// Every call deserializes all stored users again, and a SaltoUsers element must exist; Run
        /// creates it before the user pass.
        /// </summary>
        private void ProcessUser(SaltoDbUser user, XDocument outerConfigNode)
        {
            var configNode = outerConfigNode.Descendants("SaltoDBUser").ToList();
            List<SaltoDbUser> currentUSers = new List<SaltoDbUser>();
            foreach (var u in configNode)
            {
                SaltoDbUser existingUser =
                    userSerializer.Deserialize(new StringReader(u.ToString())) as SaltoDbUser;
                currentUSers.Add(existingUser);
            }

            if (currentUSers.Any(x => x.ExtUserID == user.ExtUserID))
            {
                return;
            }

            //Not found: add user
            StringWriter writer = new StringWriter(new StringBuilder());
            userSerializer.Serialize(writer, user);
            writer.Flush();
            // Serializing produces a full XML document, and only its root element is appended.
            XDocument newConfigDocument = XDocument.Parse(writer.ToString());
            outerConfigNode.Descendants("SaltoUsers").First().Add(newConfigDocument.Root);
        }

        /// <summary>
        /// The loop that decides SaltoLicenceValid. Each pass refreshes the configuration, counts
        /// the configured items, and checks in turn that the licence validates, loads, is not an
        /// expired grace licence and covers the item count. A failing check logs, clears the flag,
        /// waits 10 s, sends a LicenceInvalid message with the reason and starts over.
        /// </summary>
        private void LicenceValidateThread()
        {
            while (!_stop)
            {
                Configuration.Instance.RefreshConfiguration(PelviTiaDefinition.PelviTiaKind);
                int numItems = Configuration.Instance.GetItemConfigurations(PelviTiaDefinition.PelviTiaPluginId, null,
                        PelviTiaDefinition.PelviTiaKind).Count;
                PelviTiaLicenceValidator licenceValidator = new PelviTiaLicenceValidator();
                if (!licenceValidator.ValidateLicence())
                {
                    EnvironmentManager.Instance.Log(false, "Ixrivo SALTO background thread",
                        "Invalid licence");
                    SaltoLicenceValid = false;
                    Thread.Sleep(10000);
                    EnvironmentManager.Instance.SendMessage(new Message("Ixrivo.Salto.LicenceInvalid", "No valid licence available for SALTO!"));
                    continue;
                }

                Base64Licence licence = licenceValidator.LoadLicence();
                if (licence == null)
                {
                    EnvironmentManager.Instance.Log(false, "Ixrivo SALTO background thread",
                        "No active licences for SALTO");
                    SaltoLicenceValid = false;
                    Thread.Sleep(10000);
                    EnvironmentManager.Instance.SendMessage(new Message("Ixrivo.Salto.LicenceInvalid", "No active licences for SALTO!"));
                    continue;
                }
                // Expiry is enforced only for grace licences, and it is compared with local time.
                // Other licence types pass this check whatever their expiry date.
                if (licence.ExpiryDateDateTime < DateTime.Now && licence.LicenceType == LicenceType.Grace)
                {
                    EnvironmentManager.Instance.Log(false, "Ixrivo SALTO background thread",
                                                    "SALTO Licences expired");
                    SaltoLicenceValid = false;
                    Thread.Sleep(10000);
                    EnvironmentManager.Instance.SendMessage(new Message("Ixrivo.Salto.LicenceInvalid", "Grace licence for SALTO expired!"));
                    continue;
                }
                else if (licence.NumLicences < numItems)
                {
                    // Each configured item needs one licence: with NumLicences 5 and 6 items, the
                    // check fails.
                    EnvironmentManager.Instance.Log(false, "Ixrivo SALTO background thread", "Insufficient active licences for SALTO");
                    SaltoLicenceValid = false;
                    Thread.Sleep(10000);
                    EnvironmentManager.Instance.SendMessage(new Message("Ixrivo.Salto.LicenceInvalid", "Insufficient active licences for SALTO!"));
                    continue;
                }

                // 300000 ms is 5 minutes, so a licence that lapses is still treated as valid for
                // up to that long.
                SaltoLicenceValid = true;
                if (SaltoLicenceValid)
                {
                    Thread.Sleep(300000);
                }
                else
                {
                    Thread.Sleep(10000);
                }
            }
        }

        /// <summary>
        /// Pulls every door, locker or hotel room, chosen by doorType, from the server in pages of
        /// up to 100 and upserts each record into the matching table by ExtDoorID. The configured
        /// items in doors are converted to the same type so that ProcessEntity can compare each
        /// record with its item. Paging goes on from the last ExtDoorID of each page while the EOF
        /// element reads 0, and a null reply ends the loop.
        /// </summary>
        private void ReadAndUpdateEntities(Type doorType, List<Item> doors)
        {
            // The door template is the default. Locker and room replace it, and any other type
            // keeps the door request.
            string doorDetailsRequest = DoorDetailsRequest;
            if (doorType == typeof(SaltoDbLocker))
            {
                doorDetailsRequest = LockerDetailsRequest;
            }
            if (doorType == typeof(SaltoDbRoom))
            {
                doorDetailsRequest = RoomDetailsRequest;
            }

            string lastRealtimeEventTransactionId = "";
            byte[] currentData = SaltoUtility.SendSaltoRequest(SaltoUtility.ServerHost, SaltoUtility.ServerPort,
                                                Encoding.UTF8.GetBytes(string.Format(doorDetailsRequest, "")));
            bool allReceived = false;

            // Actual data items
            IEnumerable<SaltoDbDoor> saltoDoors = new List<SaltoDbDoor>();
            IEnumerable<SaltoDbLocker> saltoLockers = new List<SaltoDbLocker>();
            IEnumerable<SaltoDbRoom> saltoRooms = new List<SaltoDbRoom>();

            if (doorType == typeof(SaltoDbDoor))
            {
                // Items without an ItemType property are treated as doors.
                saltoDoors =
                    doors.Where(x => !x.Properties.ContainsKey("ItemType") ||
                        x.Properties["ItemType"] == "Door").Select(x => SaltoDbDoor.ConvertItemToDoor(x));
            }
            if (doorType == typeof(SaltoDbLocker))
            {
                saltoLockers =
                    doors.Where(x => x.Properties.ContainsKey("ItemType") && x.Properties["ItemType"] == "Locker").Select(x => SaltoDbLocker.ConvertItemToLocker(x));
            }
            if (doorType == typeof(SaltoDbRoom))
            {
                saltoRooms =
                    doors.Where(x => x.Properties.ContainsKey("ItemType") && x.Properties["ItemType"] == "Room").Select(x => SaltoDbRoom.ConvertItemToRoom(x));
            }
            while (!allReceived && currentData != null)
            {
                XDocument document = XDocument.Parse(Encoding.UTF8.GetString(currentData));
                // Removes every element whose whole text is empty, including containers whose
                // children are all empty, so the serializer meets absent fields rather than empty
                // strings.
                document.Descendants().Where(e => string.IsNullOrEmpty(e.Value)).Remove();
                IEnumerable<XNode> configNode = null;
                if (doorType == typeof(SaltoDbDoor))
                {
                    configNode = document.Descendants("SaltoDBDoor");
                }
                if (doorType == typeof(SaltoDbLocker))
                {
                    configNode = document.Descendants("SaltoDBLocker");
                }
                if (doorType == typeof(SaltoDbRoom))
                {
                    configNode = document.Descendants("SaltoDBHotelRoom");
                }
                string currentExtDoorId = "";
                List<object> saltoItemsUpdated = new List<object>();
                List<object> JsonObjectSaltoItems = new List<object>();
                foreach (XNode node in configNode)
                {
                    // Despite its name, this variable holds the XML of the current node, which the
                    // serializer reads below.
                    lastRealtimeEventTransactionId = node.ToString();
                    dynamic deserializedItem = null;
                    List<object> saltoItemsCurrent = null;
                    switch (doorType.Name)
                    {
                        case "SaltoDbDoor":
                            deserializedItem =
                                doorSerializer.Deserialize(new StringReader(lastRealtimeEventTransactionId)) as SaltoDbDoor;
                            saltoItemsCurrent =
                                saltoDoors.Select(x => (object)x).ToList();
                            break;
                        case "SaltoDbLocker":
                            deserializedItem =
                                lockerSerializer.Deserialize(new StringReader(lastRealtimeEventTransactionId)) as SaltoDbLocker;
                            saltoItemsCurrent =
                                saltoLockers.Select(x => (object)x).ToList();
                            break;
                        case "SaltoDbRoom":
                            deserializedItem =
                                roomSerializer.Deserialize(new StringReader(lastRealtimeEventTransactionId)) as SaltoDbRoom;
                            saltoItemsCurrent =
                                saltoRooms.Select(x => (object)x).ToList();
                            break;
                        default:
                            continue;
                    }
                    if (deserializedItem != null)
                    {
                        if (ProcessEntity(deserializedItem, saltoItemsCurrent))
                        {
                            saltoItemsUpdated.Add(deserializedItem);
                        }
                        // Remembers the last id on this page; it becomes the StartingFromExtDoorID
                        // of the next request.
                        currentExtDoorId = deserializedItem.ExtDoorID;
                        JsonObjectSaltoItems.Add(deserializedItem);
                    }
                }
                try
                {
                    using (var context = new PelviTia.Data.SaltoDbContext(new System.Data.SqlClient.SqlConnection(Admin.Utility.SQL_CONNECTION_STRING()), true))
                    {
                        // Every record on the page is saved, whether or not ProcessEntity reported
                        // a change.
                        foreach (object door in JsonObjectSaltoItems)
                        {
                            switch (doorType.Name)
                            {
                                case "SaltoDbDoor":
                                    SaltoDbDoor saltoDbDoor = (SaltoDbDoor)door;
                                    // A new id is inserted as the deserialized object itself. An
                                    // existing row is loaded and updated through CopyFieldsTo, so
                                    // the row tracked by the context is the one that gets saved.
                                    if (!context.Doors.Any(x => x.ExtDoorID == saltoDbDoor.ExtDoorID))
                                    {
                                        context.Doors.Add(saltoDbDoor);
                                    }
                                    else
                                    {
                                        SaltoDbDoor saltoDoor = context.Doors.FirstOrDefault(x => x.ExtDoorID == saltoDbDoor.ExtDoorID);
                                        saltoDbDoor.CopyFieldsTo(saltoDoor);
                                    }
                                    break;
                                case "SaltoDbLocker":
                                    SaltoDbLocker saltoDbLocker = (SaltoDbLocker)door;
                                    if (!context.Lockers.Any(x => x.ExtDoorID == saltoDbLocker.ExtDoorID))
                                    {
                                        context.Lockers.Add(saltoDbLocker);
                                    }
                                    else
                                    {
                                        SaltoDbLocker saltoLocker = context.Lockers.FirstOrDefault(x => x.ExtDoorID == saltoDbLocker.ExtDoorID);
                                        saltoDbLocker.CopyFieldsTo(saltoLocker);
                                    }
                                    break;
                                case "SaltoDbRoom":
                                    SaltoDbRoom saltoDbRoom = (SaltoDbRoom)door;
                                    if (!context.HotelRooms.Any(x => x.ExtDoorID == saltoDbRoom.ExtDoorID))
                                    {
                                        context.HotelRooms.Add(saltoDbRoom);
                                    }
                                    else
                                    {
                                        SaltoDbRoom saltoRoom = context.HotelRooms.FirstOrDefault(x => x.ExtDoorID == saltoDbRoom.ExtDoorID);
                                        saltoDbRoom.CopyFieldsTo(saltoRoom);
                                    }
                                    break;
                            }

                        }
                        // There is one save per page. A failure is logged, and paging carries on
                        // with the next page.
                        context.SaveChanges();
                    }
                }
                catch (Exception e)
                {
                    EnvironmentManager.Instance.Log(true, "Ixrivo Access Item Updater Thread",
                        "Unable to save doors and users to database: Exception " +
                        e.Message);
                }

                // Paging continues only when the reply has an EOF element reading exactly 0 and
                // this page yielded at least one id. Any other EOF value, a missing EOF or an
                // empty page ends it. A full page ending at D100 with EOF 0 leads to a request
                // starting from D100.
                var allReceivedNode = document.Descendants("EOF");
                allReceived = true;
                if (allReceivedNode.Count() > 0 && currentExtDoorId != "" &&
                    allReceivedNode.First().ToString().ToUpper() == "<EOF>0</EOF>")
                {
                    allReceived = false;
                }
                // This request is sent after every page, including the last. When allReceived is
                // already true, its reply is not used because the loop ends.
                currentData = SaltoUtility.SendSaltoRequest(SaltoUtility.ServerHost, SaltoUtility.ServerPort,
                                                            Encoding.UTF8.GetBytes(string.Format(doorDetailsRequest,
                                                                        "<StartingFromExtDoorID>" + EscapeXmlText(currentExtDoorId) +
                                                                        "</StartingFromExtDoorID>")));
            }
        }

        /// <summary>
        /// The body of the dedicated thread. It starts the licence loop, opens messaging for the
        /// current site server, waits 10 s, registers the eight message handlers, and then runs
        /// sync passes until Close. After the loop it unregisters all eight filters and stops
        /// messaging.
        /// </summary>
        private void Run()
        {
            ThreadPool.QueueUserWorkItem(a =>
            {
                LicenceValidateThread();
            });

            MessageCommunicationManager.Start(EnvironmentManager.Instance.CurrentSite.ServerId);
            MessageCommunicationManager.Security = MessageCommunicationManager.SecurityLevel.High;
            comms = MessageCommunicationManager.Get(EnvironmentManager.Instance.CurrentSite.ServerId);


            // The pause comes before any filter is registered, so requests arriving during these
            // 10 s have no handler.
            Thread.Sleep(10000);

            #region Emergency response

            // Both door commands share ReceiveCommand, which reads the action from the message
            // data rather than from the id.
            receiveCommandReceiverOpen = comms.RegisterCommunicationFilter(
                ReceiveCommand,
                new CommunicationIdFilter("Ixrivo.Salto.OpenDoor"));
            receiveCommandReceiverClose = comms.RegisterCommunicationFilter(
                ReceiveCommand,
                new CommunicationIdFilter("Ixrivo.Salto.CloseDoor"));

            // The three lockdown ids share ReceiveLockdownCommand, which tells them apart by
            // msg.MessageId.
            receiveCommandLockdownOpen = comms.RegisterCommunicationFilter(
                ReceiveLockdownCommand,
                new CommunicationIdFilter("Ixrivo.Salto.LockdownOpen"));
            receiveCommandLockdownClose = comms.RegisterCommunicationFilter(
                ReceiveLockdownCommand,
                new CommunicationIdFilter("Ixrivo.Salto.LockdownClose"));
            receiveCommandLockdownEnd = comms.RegisterCommunicationFilter(
                ReceiveLockdownCommand,
                new CommunicationIdFilter("Ixrivo.Salto.LockdownEnd"));

            #endregion

            stateReceiver = comms.RegisterCommunicationFilter(
                ItemStateRequest,
                new CommunicationIdFilter("Ixrivo.Salto.RequestItems"));
            reportReceiver = comms.RegisterCommunicationFilter(
                ReportRequest,
                new CommunicationIdFilter("Ixrivo.Salto.RequestReport"));
            auditRequestReceiver = comms.RegisterCommunicationFilter(
                AuditRequest,
                new CommunicationIdFilter("Ixrivo.Salto.RequestAudit"));

            EnvironmentManager.Instance.Log(false, "IxrivoSALTO Itemupdater background thread",
                                            "Now starting...");

            while (!_stop)
            {
                // Checked at the top of every pass. While false, the loop only polls every 10 s
                // and does no sync.
                if(!SaltoLicenceValid)
                {
                    Thread.Sleep(10000);
                    continue;
                }
                Configuration.Instance.RefreshConfiguration(PelviTiaDefinition.PelviTiaKind);
                string lastRealtimeEventTransactionId = "";

                //update Salto configuration
                SaltoUtility.UpdateConfig(Configuration.Instance.GetOptionsConfiguration(PelviTiaDefinition.PelviTiaServerSettings, false));

                //Clean up items with no door id
                List<Item> currentEntities = Configuration.Instance.GetItemConfigurations(PelviTiaDefinition.PelviTiaPluginId, null,
                                                    PelviTiaDefinition.PelviTiaKind);

                // Items without a usable ExtDoorID cannot be matched to server records, so they
                // are deleted from configuration before syncing.
                currentEntities.Where(x => !x.Properties.ContainsKey("ExtDoorID") || string.IsNullOrWhiteSpace(x.Properties["ExtDoorID"])).ToList().ForEach(x =>
                    {
                        Configuration.Instance.DeleteItemConfiguration(PelviTiaDefinition.PelviTiaPluginId, x);
                    });


                // Update door and user list in general settings
                XmlNode options = Configuration.Instance.GetOptionsConfiguration(PelviTiaDefinition.UserSettingsGuid,
                                                                                 false);
                XDocument outerConfigNode;
                // Missing or empty user settings start from an empty Root element. Stored settings
                // must also have Root as their root element, because the code below navigates from
                // it.
                if (options == null || options.OuterXml == "")
                {
                    outerConfigNode = XDocument.Parse("<Root></Root>");
                }
                else
                {
                    outerConfigNode = XDocument.Parse(options.OuterXml);
                }

                //Create SaltoUser node if not exists
                if (outerConfigNode.Element("Root").Element("SaltoUsers") == null)
                {
                    XElement element = new XElement(XName.Get("SaltoUsers"));
                    outerConfigNode.Element("Root").Add(element);
                }

                //Get all doors
                try
                {
                    // Each entity type is read in its own try, so a failure while parsing doors
                    // still lets lockers, rooms and users sync. The exception itself is not
                    // written to the log.
                    ReadAndUpdateEntities(typeof(SaltoDbDoor), currentEntities);
                }
                catch (Exception e)
                {
                    EnvironmentManager.Instance.Log(false, "IxrivoSALTO Itemupdater background thread",
                        "Cannot parse returned XML for doors");
                }

                //Get all lockers

                try
                {
                    ReadAndUpdateEntities(typeof(SaltoDbLocker), currentEntities);
                }
                catch (Exception e)
                {
                    EnvironmentManager.Instance.Log(false, "IxrivoSALTO Itemupdater background thread",
                        "Cannot parse returned XML for lockers");
                }

                //Get all rooms

                try
                {
                    ReadAndUpdateEntities(typeof(SaltoDbRoom), currentEntities);
                }
                catch (Exception e)
                {
                    EnvironmentManager.Instance.Log(false, "IxrivoSALTO Itemupdater background thread",
                        "Cannot parse returned XML for rooms");
                }

                //Get all users

                try
                {
                    byte[] currentData = SaltoUtility.SendSaltoRequest(SaltoUtility.ServerHost, SaltoUtility.ServerPort,
                                                        Encoding.UTF8.GetBytes(string.Format(UserDetailsRequest, "")));
                    // Users page like the entity lists, but keyed by ExtUserID, and here the next
                    // request is sent only when another page is due.
                    bool allReceived = false;
                    while (!allReceived && currentData != null)
                    {
                        if (currentData == null)
                        {
                            break;
                        }
                        XDocument document = XDocument.Parse(Encoding.UTF8.GetString(currentData));
                        document.Descendants().Where(e => string.IsNullOrEmpty(e.Value)).Remove();
                        IEnumerable<XElement> configNode = document.Descendants("SaltoDBUser");
                        string currentExtUserId = "";
                        foreach (XNode node in configNode)
                        {
                            lastRealtimeEventTransactionId = node.ToString();
                            SaltoDbUser existingUser =
                                userSerializer.Deserialize(
                                    new StringReader(lastRealtimeEventTransactionId)) as
                                SaltoDbUser;
                            if (existingUser != null)
                            {
                                // New users are appended to the settings XML, while users already
                                // stored there keep their stored fields.
                                ProcessUser(existingUser, outerConfigNode);
                                currentExtUserId = existingUser.ExtUserID;
                            }
                        }

                        var allReceivedNode = document.Descendants("EOF");
                        allReceived = true;
                        if (allReceivedNode.Count() > 0 && currentExtUserId != "" && currentData != null &&
                            allReceivedNode.First().ToString().ToUpper() == "<EOF>0</EOF>")
                        {
                            allReceived = false;

                            currentData = SaltoUtility.SendSaltoRequest(SaltoUtility.ServerHost, SaltoUtility.ServerPort,
                                                                        Encoding.UTF8.GetBytes(
                                                                            string.Format(UserDetailsRequest,
                                                                                          "<StartingFromExtUserID>" +
                                                                                          EscapeXmlText(currentExtUserId) +
                                                                                          "</StartingFromExtUserID>")));
                        }
                    }
                    // The database is filled from the settings XML, not from the replies just
                    // read, so for a user already stored there the database receives the stored
                    // copy's fields.
                    var outerSaltoUsers =
                        outerConfigNode.Descendants("SaltoDBUser")
                               .Select(
                                   x =>
                                   userSerializer.Deserialize(new StringReader(x.ToString())) as SaltoDbUser)
                               .Where(x => x != null).ToList();
                    List<string> processedUsers = new List<string>();
                    using (var context = new PelviTia.Data.SaltoDbContext(new System.Data.SqlClient.SqlConnection(Admin.Utility.SQL_CONNECTION_STRING()), true))
                    {
                        foreach (var user in outerSaltoUsers)
                        {
                            // processedUsers records only inserted ids. A new user listed twice is
                            // inserted once and the second copy is skipped, while an existing user
                            // listed twice is updated twice.
                            if (!context.Users.Any(x => x.ExtUserID == user.ExtUserID) && !processedUsers.Contains(user.ExtUserID))
                            {
                                processedUsers.Add(user.ExtUserID);
                                // New rows get an empty photo, not whatever the stored user
                                // carried.
                                user.Photo = new byte[0];
                                context.Users.Add(user);
                            }
                            else if (!processedUsers.Contains(user.ExtUserID))
                            {
                                var u = context.Users.FirstOrDefault(x => x.ExtUserID == user.ExtUserID);
                                user.CopyFieldsTo(u);
                            }
                        }
                        context.SaveChanges();
                    }

                    // SaveOptionsConfiguration takes an XmlNode, so the XDocument is reloaded into
                    // an XmlDocument and only its Root node is passed.
                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(outerConfigNode.ToString());
                    Configuration.Instance.SaveOptionsConfiguration(PelviTiaDefinition.UserSettingsGuid, false,
                                                                    xml.SelectSingleNode("Root"));
                }
                catch (Exception e)
                {
                    EnvironmentManager.Instance.Log(false, "IxrivoSALTO Itemupdater background thread",
                        "Cannot parse returned XML for user: Message " +
                        e.Message + " - " + e.StackTrace);
                }

                // The sleep starts only after all four entity passes have finished.
                Thread.Sleep(UPDATE_PERIOD_SECONDS * 1000);
            }
            // The filters are unregistered only here, after the loop exits; Close does not
            // unregister them itself.
            comms.UnRegisterCommunicationFilter(receiveCommandReceiverOpen);
            comms.UnRegisterCommunicationFilter(receiveCommandReceiverClose);
            comms.UnRegisterCommunicationFilter(stateReceiver);
            comms.UnRegisterCommunicationFilter(reportReceiver);
            comms.UnRegisterCommunicationFilter(auditRequestReceiver);

            comms.UnRegisterCommunicationFilter(receiveCommandLockdownOpen);
            comms.UnRegisterCommunicationFilter(receiveCommandLockdownClose);
            comms.UnRegisterCommunicationFilter(receiveCommandLockdownEnd);

            // Messaging stops after all filters are unregistered, and comms is not used again.
            MessageCommunicationManager.Stop(EnvironmentManager.Instance.CurrentSite.ServerId);
            EnvironmentManager.Instance.Log(false, "IxrivoSALTO Itemupdater background thread",
                                            "Now stopping...");
            _thread = null;
        }
    }
}
