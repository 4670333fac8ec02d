/*
 * Serializable message data: a licence string and its plug-in's Id.
 */
using System;

namespace Solrotia.MIPPluginCommons.Messaging {
    [Serializable]
    public class PluginLicenceChangedData {
        public string Licence { get; set; }
        public string PluginId { get; set; }
    }
}
