using System;

namespace PelviTia.Background
{
    /// <summary>
    /// Serializable data for loading audit trail events in SaltoAccessAuditControl class
    /// </summary>
    [Serializable]
    public class AuditRequest
    {
        public string DoorId;
        public string CardholderName;
        /// <summary>
        /// Nullable so a request can leave the event type unset.
        /// </summary>
        public SaltoOperation? EventType;
    }
}
