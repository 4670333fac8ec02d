/*
 * Report form whose nested row type holds each field of one audit report row (date, event, user,
 * door, exit) as a string.
 */
using System.Windows.Forms;

namespace PelviTia.Client.ClientComponents
{
    public class PelviTiaReportForm : Form
    {
        /// <summary>
        /// One row of the audit report.
        /// </summary>
        public class AuditTraceItem
        {
            public string EventDate { get; set; }
            public string AuditEvent { get; set; }
            public string UserName { get; set; }
            public string DoorName { get; set; }
            public string Exit { get; set; }
        }
    }
}
