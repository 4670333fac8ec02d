using System.ComponentModel;
using System.Reflection;

namespace PelviTia.Background
{
    /// <summary>
    /// Audit trail operations; the negative ones are written by the plug-in for operator commands.
    /// </summary>
    public enum SaltoOperation
    {
        [Description("Door opened by operator")]
        DoorOpenedByOperator = -1003000,
        [Description("Door closed by operator")]
        DoorClosedByOperator = -1003001,
        [Description("Emergency evacuation")]
        EmergencyEvacuation = -1003002,
        [Description("Emergency lockdown")]
        EmergencyLockdown = -1003003,
        [Description("End of emergency")]
        EndOfEmergency = -1003004
    }

    public static class SaltoOperationExtensions
    {
        /// <returns>The operation's Description, or its name when it has none</returns>
        public static string ToDescriptionString(this SaltoOperation operation)
        {
            DescriptionAttribute description = typeof(SaltoOperation).GetField(operation.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            return description == null ? operation.ToString() : description.Description;
        }
    }
}
