using System;
using VideoOS.Platform;
using VideoOS.Platform.Admin;

namespace Solrotia.MIPPluginCommons.Admin {

    /// <summary>
    /// Used to manage items of type K <br/>
    /// Wraps Item and ItemManager operations.
    /// </summary>
    /// <typeparam name="K"></typeparam>
    public class ItemWrapperManager<K> : ItemManager where K : ItemWrapper {
        protected Guid _kind;
        protected Guid _pluginId;

        /// <summary>
        /// Create a new manager for items of type <code>K</code>. 
        /// The type <code>K</code> must have a public constructor that takes a single argument of type <see cref="Item" /> <br/> 
        /// with the manager the items can be:
        /// 
        /// <list type="bullet">
        /// <item>
        /// <description>Created either as a root node or child node based on which this method is called on <see cref="ItemManager.CreateItem(Item)"/> </description>
        /// </item>
        /// <item>
        /// <description>Possible to be saved to the server <see cref="SaveItem(K)"/> </description>
        /// </item>
        /// </list>
        /// 
        /// </summary>
        /// <param name="pluginId"></param>
        /// <param name="kind">The kind of the manager item. A kind is a specific type of nodes defined in Nodetype.cs</param>
        public ItemWrapperManager(Guid pluginId, Guid kind) {
            this._kind = kind;
            this._pluginId = pluginId;
        }


        /// <summary>
        /// Creates a new item of type K with the given parent as this's <see cref="ItemWrapper.Item"/>.
        /// With a null parent this will create a new root item
        /// </summary>
        /// <param name="parent">The parent in the admin tree for this item</param>
        /// <returns></returns>
        public K CreateItem(Item parent) {
            // Every call creates a new ObjectId, so two calls never return the same item. ServerId
            // comes from the current configuration's server.
            FQID fqid = new FQID();
            fqid.Kind = _kind;
            fqid.ServerId = VideoOS.Platform.Configuration.Instance.ServerFQID.ServerId;
            fqid.ObjectId = Guid.NewGuid();
            // A null parent leaves ParentId at its default, which is what makes the item a root.
            if (parent != null) {
                fqid.ParentId = parent.FQID.ObjectId;
            }
            Item item = CreateItem(parent, fqid);
            // K must have a public constructor taking an Item. Otherwise this fails at runtime,
            // not at compile time.
            return (K)Activator.CreateInstance(typeof(K), item);
        }

        /// <summary>
        /// Saves the Item to the Manager's plugin <see cref="_pluginId" />'s configuration and thus ot the server and propagating to clients.
        /// </summary>
        /// <param name="itemWrapper">Item to save</param>
        public void SaveItem(K itemWrapper) {
            // Persists only the wrapped Item under this manager's plugin id. Property edits made
            // through the wrapper take effect on the server from here.
            VideoOS.Platform.Configuration.Instance.SaveItemConfiguration(_pluginId, itemWrapper.Item);
        }
    }
}
