using PelviTia.Admin;
using PelviTia.Data;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Messaging;

namespace PelviTia.Background
{
    /// <summary>
    /// This plugin polls the online status of the doors, adds the battery levels of the
    /// known doors, lockers and rooms and broadcasts the result to the other plugins
    /// </summary>
    public class IxrivoSaltoStateUpdater : BackgroundPlugin
    {
        /// <summary>
        /// The time for the background thread to wait before polling again
        /// </summary>
        const int UPDATE_PERIOD_SECONDS = 2;

        #region Private fields

        /// <summary>
        /// Operation asked-for on background thread
        /// </summary>
        private bool _stop;

        /// <summary>
        /// Background thread started by this plug-in
        /// </summary>
        private Thread _thread;

        #endregion Private fields

        /// <summary>
        /// Id of this plugin background process object.
        /// Unique GUID number.
        /// </summary>
        public override Guid Id
        {
            get
            {
                return PelviTiaDefinition.WelnorenSaltoStateUpdaterPlugin;
            }
        }

        /// <summary>
        /// Returns plug-in name.
        /// Override to show your own name.
        /// </summary>
        public override string Name
        {
            get
            {
                return "PelviTia ItemUpdater BackgroundPlugin";
            }
        }

        /// <summary>
        /// Called when the plugin shall start.  Use it to initialize properties and start running threads, if any.
        /// </summary>
        /// <remarks>
        /// See in example http://doc.developer.milestonesys.com/html/index.html how to start, setup and stop
        /// a BackgroundPlugin that is started when XProtect Management client or Smart Client is started.
        /// </remarks>
        public override void Init()
        {
            // Warning: This code is not very defensive. Since most of it is being executed within one thread
            // many resources are shared and the code is quite complex. The goal has been to produce relatively
            // simple code, which is still readable and should be easy to maintain.

            // So is the case for the communication between the plug-ins in the XProtect system.
            // By design, you cannot assume calls and messages to be coming in the order they were sent.

            _stop = false;
            // Only this one thread is created here. Run queues the 60-second database refresh
            // itself.
            _thread = new Thread(Run);
            _thread.Name = "PelviTia ItemUpdater Background Thread";
            _thread.Start();
        }

        /// <summary>
        /// Called when the plugin closes.  Use it to release resources like threads and files.
        /// This plugin is stopped and started during login, with a new instance of the plugin created each time.
        /// </summary>
        public override void Close()
        {
            // This only sets the flag. Each loop exits after its current sleep, so shutdown can
            // lag by up to 60 seconds in UpdateCurrentItems.
            _stop = true;
        }

        /// <summary>
        /// Information about environment where this background plugin should be used.
        /// </summary>
        public override List<EnvironmentType> TargetEnvironments
        {
            get
            {
                // Find valid in TargetEnvironment in http://doc.developer.milestonesys.com/html/index.html
                return new List<EnvironmentType> { EnvironmentType.SmartClient, EnvironmentType.Administration };
            }
        }

        /// <summary>
        /// Updates the items every minute, with a lock on the store of the current entries
        /// </summary>
        /// <param name="obj"></param>
        void UpdateCurrentItems(object obj)
        {
            // Runs on a thread-pool thread for the plugin's lifetime. A failed read keeps the
            // previous lists and retries after the sleep.
            while (!_stop)
            {
                try
                {
                    using (SqlConnection sqlConnection = new SqlConnection(Utility.SQL_CONNECTION_STRING()))
                    {
                        using (SaltoDbContext context = new SaltoDbContext(sqlConnection, contextOwnsConnection: true))
                        {
                            // The lists are loaded before taking the lock, so Run never waits on
                            // database work while holding currentDoorLock.
                            var doors = context.Doors.ToList();
                            var lockers = context.Lockers.ToList();
                            var rooms = context.HotelRooms.ToList();

                            // All three lists are swapped together, so readers never mix one
                            // refresh's doors with another's lockers or rooms.
                            lock (currentDoorLock)
                            {
                                currentDoorInfos = doors;
                                currentLockerInfos = lockers;
                                currentRoomInfos = rooms;
                            }
                        }
                    }
                }
                catch (Exception excpt)
                {
                    EnvironmentManager.Instance.Log(true, "IxrivoSALTO State Updater background thread", "Cannot read doors, lockers and rooms: " + excpt.Message);
                }
                // The sleep comes after the read, so the lists are filled as soon as the database
                // answers at start-up.
                Thread.Sleep(60000);
            }
        }

        /// <summary>
        /// Created once and reused for every poll. Only the Run thread uses it.
        /// </summary>
        XmlSerializer doorSerializer = new XmlSerializer(typeof(SaltoOnlineDoorStatus));

        List<SaltoDbRoom> currentRoomInfos = new List<SaltoDbRoom>();
        List<SaltoDbLocker> currentLockerInfos = new List<SaltoDbLocker>();
        /// <summary>
        /// These start empty, so Run can merge safely before the first database read completes.
        /// </summary>
        List<SaltoDbDoor> currentDoorInfos = new List<SaltoDbDoor>();
        /// <summary>
        /// Guards all three lists. UpdateCurrentItems replaces them and Run reads them.
        /// </summary>
        object currentDoorLock = new object();
        /// <summary>
        /// polit the online doors regular as a background thread
        /// </summary>
        void Run()
        {
            //start the timer for getting the editable items, with an interval of 60 seconds
            ThreadPool.QueueUserWorkItem(UpdateCurrentItems);

            while (!_stop)
            {
                //sleep first
                Thread.Sleep(UPDATE_PERIOD_SECONDS * 1000);

                //if the Salto license is not valid then skip this iteration
                if (!IxrivoSaltoItemUpdater.SaltoLicenceValid)
                {
                    // With an invalid licence, each check waits 12 seconds in total, counting the
                    // 2-second sleep above.
                    Thread.Sleep(10000);
                    continue;
                }

                try
                {
                    // The string has no format placeholders, so string.Format below returns it
                    // unchanged.
                    const string DoorOnlineStatusRequest = @"<?xml version='1.0' encoding='UTF-8'?>
<RequestCall>
    <RequestName>OnlineDoor.GetOnlineStatusList</RequestName>
    <Params>
        <ExtDoorIDList />
    </Params>
</RequestCall>
";

                    byte[] onlineDoorsResult = SaltoUtility.SendSaltoRequest(SaltoUtility.ServerHost,
                        SaltoUtility.ServerPort,
                        Encoding.UTF8.GetBytes(string.Format(DoorOnlineStatusRequest, "")));
                    // A null reply skips the broadcast for this cycle, so listeners keep the
                    // previous door states.
                    if (onlineDoorsResult == null)
                        continue;
                    // After parsing, every element with no text anywhere beneath it is dropped,
                    // including containers whose children are all empty. The serializer then sees
                    // those fields as absent.
                    var parsedxmlres = XDocument.Parse(Encoding.UTF8.GetString(onlineDoorsResult));

                    //remove empty nodes
                    parsedxmlres.Descendants().Where(e => String.IsNullOrEmpty(e.Value)).Remove();

                    //get the list of online doors
                    var descends = parsedxmlres.Descendants("OnlineDoorStatus");
                    List<SaltoOnlineDoorStatus> onlineDoorStatus = new List<SaltoOnlineDoorStatus>();
                    // Each OnlineDoorStatus element is deserialized on its own. One that the
                    // serializer rejects throws, which aborts the whole poll and lands in the
                    // catch below.
                    foreach (XNode node in descends)
                    {
                        var strinNode = node.ToString();
                        var door = doorSerializer.Deserialize(new StringReader(strinNode))
                            as SaltoOnlineDoorStatus;
                        if (door != null)
                        {
                            //only online doors from the SaltoOnline server will be added
                            door.Online = true;

                            //try to get the battery level from one of the active doors, lockers or rooms
                            lock (currentDoorLock)
                            {
                                // The lookups run door, then locker, then room. When several share
                                // an ExtDoorID, the room's battery value wins, then the locker's.
                                var currentDoor = currentDoorInfos.FirstOrDefault(x => x.ExtDoorID == door.DoorID);
                                if (currentDoor != null)
                                {
                                    door.BatteryLevel = currentDoor.BatteryStatus;
                                }
                                var currentLocker = currentLockerInfos.FirstOrDefault(x => x.ExtDoorID == door.DoorID);
                                if (currentLocker != null)
                                {
                                    door.BatteryLevel = currentLocker.BatteryStatus;
                                }
                                var currentRoom = currentRoomInfos.FirstOrDefault(x => x.ExtDoorID == door.DoorID);
                                if (currentRoom != null)
                                {
                                    door.BatteryLevel = currentRoom.BatteryStatus;
                                }
                            }
                            onlineDoorStatus.Add(door);
                        }
                    }

                    //add also currently existing doors/lockers/rooms
                    //in order to make their battery level appear
                    lock (currentDoorLock)
                    {
                        // Database records missing from the online reply are added as offline
                        // entries. Every status they cannot report is set to -1.
                        foreach (var door in currentDoorInfos)
                        {
                            if (!onlineDoorStatus.Any(x => x.DoorID == door.ExtDoorID))
                            {
                                //construct a battery level if the battery status is set
                                BatteryStatus battStatus = BatteryStatus.UNKNOWN;
                                // Bands are 0..15 VERY_LOW, over 15 up to 25 LOW, and over 25 up
                                // to 100 NORMAL. Negative values and values above 100 stay
                                // UNKNOWN.
                                if (door.BatteryStatus >= 0 && door.BatteryStatus <= 15)
                                {
                                    battStatus = BatteryStatus.VERY_LOW;
                                }
                                if (door.BatteryStatus > 15 && door.BatteryStatus <= 25)
                                {
                                    battStatus = BatteryStatus.LOW;
                                }
                                if (door.BatteryStatus > 25 && door.BatteryStatus <= 100)
                                {
                                    battStatus = BatteryStatus.NORMAL;
                                }
                                //create and add a new door state
                                onlineDoorStatus.Add(new SaltoOnlineDoorStatus() { BatteryLevel = door.BatteryStatus, BatteryStatusInt = (int)battStatus, CommStatusInt=-1, DoorStatusInt=-1, DoorTypeInt = -1, TamperStatusInt = -1, Online=false, DoorID=door.ExtDoorID });
                            }
                        }

                        // The check also sees offline door entries added just above. A locker
                        // sharing an ExtDoorID with a door therefore adds no second entry.
                        foreach (var locker in currentLockerInfos)
                        {
                            if (!onlineDoorStatus.Any(x => x.DoorID == locker.ExtDoorID))
                            {
                                //construct a battery level if the battery status is set
                                BatteryStatus battStatus = BatteryStatus.UNKNOWN;
                                if (locker.BatteryStatus >= 0 && locker.BatteryStatus <= 15)
                                {
                                    battStatus = BatteryStatus.VERY_LOW;
                                }
                                if (locker.BatteryStatus > 15 && locker.BatteryStatus <= 25)
                                {
                                    battStatus = BatteryStatus.LOW;
                                }
                                if (locker.BatteryStatus > 25 && locker.BatteryStatus <= 100)
                                {
                                    battStatus = BatteryStatus.NORMAL;
                                }
                                //create and add a new door state
                                onlineDoorStatus.Add(new SaltoOnlineDoorStatus() { BatteryLevel = locker.BatteryStatus, BatteryStatusInt = (int)battStatus, CommStatusInt = -1, DoorStatusInt = -1, DoorTypeInt = -1, TamperStatusInt = -1, Online = false, DoorID = locker.ExtDoorID });
                            }
                        }

                        // Rooms follow the same banding and yield to any door or locker already
                        // listed with the same ExtDoorID.
                        foreach (var room in currentRoomInfos)
                        {
                            if (!onlineDoorStatus.Any(x => x.DoorID == room.ExtDoorID))
                            {
                                //construct a battery level if the battery status is set
                                BatteryStatus battStatus = BatteryStatus.UNKNOWN;
                                if (room.BatteryStatus >= 0 && room.BatteryStatus <= 15)
                                {
                                    battStatus = BatteryStatus.VERY_LOW;
                                }
                                if (room.BatteryStatus > 15 && room.BatteryStatus <= 25)
                                {
                                    battStatus = BatteryStatus.LOW;
                                }
                                if (room.BatteryStatus > 25 && room.BatteryStatus <= 100)
                                {
                                    battStatus = BatteryStatus.NORMAL;
                                }
                                //create and add a new door state
                                onlineDoorStatus.Add(new SaltoOnlineDoorStatus() { BatteryLevel = room.BatteryStatus, BatteryStatusInt = (int)battStatus, CommStatusInt = -1, DoorStatusInt = -1, DoorTypeInt = -1, TamperStatusInt = -1, Online = false, DoorID = room.ExtDoorID });
                            }
                        }
                    }

                    //Start work on outside thread for doors, lines updates:
                    ThreadPool.QueueUserWorkItem(x => UpdateDoorStatuses(x), onlineDoorStatus);
                    // ToArray gives message receivers their own array. The queued work gets the
                    // list, which Run no longer changes after this point.
                    EnvironmentManager.Instance.SendMessage(new Message("Ixrivo.Salto.DoorStatuses", onlineDoorStatus.ToArray()));
                }
                catch (Exception e)
                {
                    // A failure drops only this cycle's broadcast. The loop continues after the
                    // next sleep.
                    EnvironmentManager.Instance.Log(true, "IxrivoSALTO State Updater background thread", "Cannot get the online door states: " + e.Message);
                }
            }

            EnvironmentManager.Instance.Log(false, "IxrivoSALTO State Updater background thread", "Now stopping...");
            // _thread is cleared only once the loop has seen _stop.
            _thread = null;
        }
        /// <summary>
        /// Starts at construction time, so the first UpdateDoorStatuses call runs right away. Later
        /// calls run at most once every 300 seconds.
        /// </summary>
        DateTime lastUpdated = DateTime.UtcNow;

        /// <summary>
        /// Update the status of doors
        /// </summary>
        /// <param name="onlineDoorStatuses"></param>
        void UpdateDoorStatuses(object onlineDoorStatuses)
        {
            // Calls inside the 300-second window return without touching the configuration.
            if (lastUpdated > DateTime.UtcNow)
            {
                return;
            }

            // Set before any work starts, so items queued during this pass return early.
            lastUpdated = DateTime.UtcNow.AddSeconds(300);

            // Input that is not a list returns here, after the throttle window has already been
            // used up.
            var converedDoors = onlineDoorStatuses as List<SaltoOnlineDoorStatus>;
            if (converedDoors == null)
            {
                return;
            }

            //This is intended to work ONLY on the XProtect Management client for updating the doors/lockers respective door/devices
            //with the type of the unit

            var items = Configuration.Instance.GetItemConfigurations(PelviTiaDefinition.PelviTiaPluginId, null, PelviTiaDefinition.PelviTiaKind);
            foreach (var door in converedDoors)
            {
                bool save = false;
                // Items without an ExtDoorID property are ignored. If several items share a value,
                // the first match wins.
                var devItem = items.Where(x => x.Properties.ContainsKey("ExtDoorID") && door.DoorID == x.Properties["ExtDoorID"]).FirstOrDefault();
                if (devItem != null)
                {
                    //if there is a mismatch in the values then update the 
                    //PelviTia door/locker configuration
                    if (!devItem.Properties.ContainsKey("OnlineDoorType") || devItem.Properties["OnlineDoorType"] != door.DoorType.ToString())
                    {
                        //update
                        devItem.Properties["OnlineDoorType"] = door.DoorType.ToString();
                        save = true;
                    }

                    // Items whose stored type already matches cause no configuration write.
                    if (save)
                    {
                        Configuration.Instance.SaveItemConfiguration(PelviTiaDefinition.PelviTiaPluginId, devItem);
                    }
                }
            }
        }
    }
}
