/*
 * Holds a map's id and display name, either copied from a VideoOS map response instance or given
 * directly; Maps turns an array of response instances into a list in the same order.
 */
using System.Collections.Generic;
using VideoOS.Platform.Messaging;

namespace Solrotia.MIPPluginCommons.Admin {
    public class Map {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public Map(MapResponseDataInstance instance) {
            Id = instance.Id;
            DisplayName = instance.DisplayName;
        }

        public Map(string id, string displayName) {
            Id = id;
            DisplayName = displayName;
        }

        /// <summary>
        /// An empty array yields an empty list, and a null array throws when the loop starts.
        /// </summary>
        public static List<Map> Maps(MapResponseDataInstance[] mapInstances) {
            List<Map> maps = new List<Map>();
            foreach (MapResponseDataInstance instance in mapInstances) {
                maps.Add(new Map(instance));
            }
            return maps;
        }
    }
}
