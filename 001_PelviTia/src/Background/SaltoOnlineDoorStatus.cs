using System;
using System.Xml.Serialization;

namespace PelviTia.Background
{
    /// <summary>
    /// Online state of one door as the SALTO server reports it, with the battery level of the known door.
    /// </summary>
    [Serializable]
    [XmlRoot("OnlineDoorStatus")]
    public class SaltoOnlineDoorStatus
    {
        [XmlElement("DoorID")]
        public string DoorID { get; set; }

        [XmlElement("DoorType")]
        public int DoorTypeInt { get; set; }

        [XmlElement("CommStatus")]
        public int CommStatusInt { get; set; }

        [XmlElement("DoorStatus")]
        public int DoorStatusInt { get; set; }

        [XmlElement("BatteryStatus")]
        public int BatteryStatusInt { get; set; }

        [XmlElement("TamperStatus")]
        public int TamperStatusInt { get; set; }

        public int DoorType => DoorTypeInt;

        public bool Online { get; set; }

        public int BatteryLevel { get; set; }
    }
}
