/*
 * Serializable report query holding a date range, the selected users, doors, lockers, rooms and
 * event type ints, and flags that say whether the cardholder, door and event type filters are
 * switched on.
 */
using PelviTia.Data;
using System;
using System.Collections.Generic;

namespace PelviTia.Background
{
    [Serializable]
    public class ReportRequestObject
    {
        public bool CardholderFilterIsChecked = false;
        public bool DoorFilterIsChecked = false;
        public bool EventTypeFilterIsChecked = false;

        public DateTime FromDate;
        public DateTime ToDate;
        public List<SaltoDbUser> selectedUsers;
        public List<SaltoDbDoor> selectedDoors;
        public List<SaltoDbLocker> selectedLockers;
        public List<SaltoDbRoom> selectedRooms;
        public List<int> selectedEventTypes;
    }
}
