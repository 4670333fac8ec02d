using System;

namespace PelviTia.Background
{
    public enum SaltoSubjectType
    {
        CardHolder,
        Door,
        SoftwareOperator
    }

    public enum CurrentEmergencyState
    {
        NO_EMERGENCY,
        EVACUATION,
        LOCKDOWN
    }

    public enum BatteryStatus
    {
        UNKNOWN = -1,
        NORMAL,
        LOW,
        VERY_LOW
    }

    /// <summary>
    /// Marks the properties whose change is written to the plug-in's items.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SaveInItemAttribute : Attribute
    {
    }
}
