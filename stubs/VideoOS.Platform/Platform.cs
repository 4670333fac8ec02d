// Stand-in for the video management host's API (VideoOS.Platform): items, configuration kept in one
// XML file, the environment (log to standard output, the message bus) and the plug-in base classes.
// Only the members that PelviTia, its library and the example call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using VideoOS.Platform.Background;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.RuleAction;

namespace VideoOS.Platform
{
    public enum FolderType { No, SystemDefined, UserDefined }
    public enum HasChildren { No, Yes }
    public enum HasRelated { No, Yes }
    public enum EnvironmentType { Service, SmartClient, Administration }

    public class ServerId
    {
        public Guid Id { get; set; }
        public ServerId(Guid id) { Id = id; }
    }

    public class FQID
    {
        public ServerId ServerId { get; set; }
        public FolderType FolderType { get; set; }
        public Guid Kind { get; set; }
        public Guid ObjectId { get; set; }
        public Guid ParentId { get; set; }

        public FQID() { }

        public FQID(ServerId serverId, FolderType folderType, Guid kind)
        {
            ServerId = serverId;
            FolderType = folderType;
            Kind = kind;
        }
    }

    public class Item
    {
        public virtual string Name { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        public FQID FQID { get; set; }
        public HasChildren HasChildren { get; set; }
        public HasRelated HasRelated { get; set; }

        public Item() { }

        public Item(FQID fqid, string name)
        {
            FQID = fqid;
            Name = name;
        }
    }

    /// <summary>
    /// Items by plug-in and kind and options by GUID, loaded from one XML file and written back on each
    /// save or delete: &lt;Configuration serverId=".." systemLicenceCode=".."&gt; holding
    /// &lt;Item pluginId kind objectId name&gt;&lt;Property key value/&gt;&lt;/Item&gt; and &lt;Options id&gt;node&lt;/Options&gt;.
    /// </summary>
    public class Configuration
    {
        public static Configuration Instance { get; } = new Configuration();

        private readonly object _lock = new object();
        private readonly List<KeyValuePair<Guid, Item>> _items = new List<KeyValuePair<Guid, Item>>();
        private readonly Dictionary<Guid, XmlNode> _options = new Dictionary<Guid, XmlNode>();
        private string _path;

        public FQID ServerFQID { get; private set; } = new FQID(new ServerId(Guid.NewGuid()), FolderType.No, Guid.Empty);
        public string SystemLicenceCode { get; private set; } = "";

        /// <summary>Loads the configuration file; a missing file starts an empty configuration there.</summary>
        public void Load(string path)
        {
            lock (_lock)
            {
                _path = path;
                _items.Clear();
                _options.Clear();
                if (!File.Exists(path))
                {
                    return;
                }
                var doc = new XmlDocument();
                doc.Load(path);
                var root = doc.DocumentElement;
                if (Guid.TryParse(root.GetAttribute("serverId"), out var serverId))
                {
                    ServerFQID = new FQID(new ServerId(serverId), FolderType.No, Guid.Empty);
                }
                SystemLicenceCode = root.GetAttribute("systemLicenceCode");
                foreach (XmlElement e in root.SelectNodes("Item"))
                {
                    var fqid = new FQID(ServerFQID.ServerId, FolderType.No, Guid.Parse(e.GetAttribute("kind")))
                    {
                        ObjectId = Guid.Parse(e.GetAttribute("objectId"))
                    };
                    var item = new Item(fqid, e.GetAttribute("name"));
                    foreach (XmlElement p in e.SelectNodes("Property"))
                    {
                        item.Properties[p.GetAttribute("key")] = p.GetAttribute("value");
                    }
                    _items.Add(new KeyValuePair<Guid, Item>(Guid.Parse(e.GetAttribute("pluginId")), item));
                }
                foreach (XmlElement e in root.SelectNodes("Options"))
                {
                    _options[Guid.Parse(e.GetAttribute("id"))] = e.SelectSingleNode("*");
                }
            }
        }

        private void Save()
        {
            if (_path == null)
            {
                return;
            }
            var doc = new XmlDocument();
            var root = doc.AppendChild(doc.CreateElement("Configuration")) as XmlElement;
            root.SetAttribute("serverId", ServerFQID.ServerId.Id.ToString());
            root.SetAttribute("systemLicenceCode", SystemLicenceCode);
            foreach (var pair in _items)
            {
                var e = root.AppendChild(doc.CreateElement("Item")) as XmlElement;
                e.SetAttribute("pluginId", pair.Key.ToString());
                e.SetAttribute("kind", pair.Value.FQID.Kind.ToString());
                e.SetAttribute("objectId", pair.Value.FQID.ObjectId.ToString());
                e.SetAttribute("name", pair.Value.Name ?? "");
                foreach (var p in pair.Value.Properties)
                {
                    var pe = e.AppendChild(doc.CreateElement("Property")) as XmlElement;
                    pe.SetAttribute("key", p.Key);
                    pe.SetAttribute("value", p.Value ?? "");
                }
            }
            foreach (var o in _options)
            {
                var e = root.AppendChild(doc.CreateElement("Options")) as XmlElement;
                e.SetAttribute("id", o.Key.ToString());
                if (o.Value != null)
                {
                    e.AppendChild(doc.ImportNode(o.Value, true));
                }
            }
            doc.Save(_path);
        }

        /// <summary>
        /// Does nothing in this stub, whereas the host reloads its cached configuration of that
        /// kind from the server.
        /// </summary>
        public void RefreshConfiguration(Guid kind) { }

        public Item GetItemConfiguration(Guid pluginId, Guid kind, Guid objectId)
        {
            lock (_lock)
            {
                return _items.Where(x => x.Key == pluginId && x.Value.FQID.Kind == kind && x.Value.FQID.ObjectId == objectId)
                    .Select(x => x.Value).FirstOrDefault();
            }
        }

        public List<Item> GetItemConfigurations(Guid pluginId, Item parent, Guid kind)
        {
            lock (_lock)
            {
                return _items.Where(x => x.Key == pluginId && x.Value.FQID.Kind == kind &&
                                         (parent == null || x.Value.FQID.ParentId == parent.FQID.ObjectId))
                    .Select(x => x.Value).ToList();
            }
        }

        public void SaveItemConfiguration(Guid pluginId, Item item)
        {
            lock (_lock)
            {
                _items.RemoveAll(x => x.Key == pluginId && x.Value.FQID.ObjectId == item.FQID.ObjectId);
                _items.Add(new KeyValuePair<Guid, Item>(pluginId, item));
                Save();
            }
        }

        public void DeleteItemConfiguration(Guid pluginId, Item item)
        {
            lock (_lock)
            {
                _items.RemoveAll(x => x.Key == pluginId && x.Value.FQID.ObjectId == item.FQID.ObjectId);
                Save();
            }
        }

        /// <summary>Returns a copy of the saved node, or null for options never saved.</summary>
        public XmlNode GetOptionsConfiguration(Guid id, bool userPrivate)
        {
            lock (_lock)
            {
                return _options.TryGetValue(id, out var node) ? node?.CloneNode(true) : null;
            }
        }

        /// <summary>
        /// userPrivate is ignored by both options methods here, so private and shared options of
        /// one id share a single entry, unlike the host, which keeps a user's private options apart
        /// from shared ones.
        /// </summary>
        public void SaveOptionsConfiguration(Guid id, bool userPrivate, XmlNode node)
        {
            lock (_lock)
            {
                _options[id] = node?.CloneNode(true);
                Save();
            }
        }
    }

    public class EnvironmentManager
    {
        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        public FQID CurrentSite => Configuration.Instance.ServerFQID;

        public void Log(bool error, string source, string text)
        {
            Console.WriteLine("{0:HH:mm:ss} {1}[{2}] {3}", DateTime.Now, error ? "ERROR " : "", source, text);
        }

        public void SendMessage(Message message)
        {
            MessageCommunication.Bus.Deliver(message, null, null);
        }

        /// <summary>
        /// In this stub, PostMessage runs every receiver on the calling thread before returning, as
        /// SendMessage does; the host's PostMessage queues the message and returns without waiting
        /// for the receivers.
        /// </summary>
        public void PostMessage(Message message, FQID destination, FQID sender)
        {
            MessageCommunication.Bus.Deliver(message, destination, sender);
        }
    }

    /// <summary>What the host asks of a plug-in: its identity, background plug-ins and rule actions.</summary>
    public abstract class PluginDefinition
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual void Init() { }
        public virtual void Close() { }
        public virtual List<BackgroundPlugin> BackgroundPlugins => new List<BackgroundPlugin>();
        public virtual ActionManager ActionManager => null;
    }
}
