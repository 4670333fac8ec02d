/*
 * Checks the item wrapper helpers against the test host's configuration. A small Zone wrapper
 * exposes typed properties over an Item's string Properties, the manager creates child items and
 * saves them, and Map.Maps turns map response data into a list.
 */
using System;
using Solrotia.MIPPluginCommons.Admin;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using Xunit;

namespace PelviTia.Tests
{
    public class ItemWrapperTests
    {
        /// <summary>
        /// A minimal wrapper used only here. Its getters show how property text is converted by
        /// type, with and without an explicit default.
        /// </summary>
        public class Zone : ItemWrapper
        {
            public Zone(Item item) : base(item) { }

            public int Count => GetItemProperty<int>("Count", 0);
            public int Floor => GetItemProperty<int>("Floor");
            public Guid Camera => GetItemProperty<Guid>("Camera");
            public DateTime Since => GetItemProperty<DateTime>("Since");
            public void SetCount(int count) => SetItemProperty("Count", count.ToString());
        }

        /// <summary>
        /// xUnit builds the class once for each test, so the host is started before every test.
        /// </summary>
        public ItemWrapperTests()
        {
            TestHost.Start();
        }

        [Fact]
        public void ManagerCreatesAndSavesWrappedItems()
        {
            Guid kind = Guid.NewGuid();
            ItemWrapperManager<Zone> manager = new ItemWrapperManager<Zone>(PelviTiaDefinition.PelviTiaPluginId, kind);
            Zone root = manager.CreateItem(null);
            Zone child = manager.CreateItem(root.Item);
            Assert.Equal(kind, child.Item.FQID.Kind);
            // Asserts the same reference, not just an equal value: the new item holds the
            // configured server's ServerId object.
            Assert.Same(Configuration.Instance.ServerFQID.ServerId, child.Item.FQID.ServerId);
            Assert.Equal(root.ID, child.Item.FQID.ParentId);
            // Root and child are two distinct items, so their wrappers must not compare equal.
            Assert.NotEqual(root, child);

            child.Name = "Zone A";
            child.SetCount(3);
            manager.SaveItem(child);
            Item saved = Configuration.Instance.GetItemConfiguration(PelviTiaDefinition.PelviTiaPluginId, kind, child.ID);
            Assert.Equal("Zone A", saved.Name);
            // A wrapper over the reloaded Item equals the one over the in-memory Item, so equality
            // does not depend on the Item instance.
            Assert.Equal(child, new Zone(saved));
            Assert.Equal(new ItemWrap(child.Item), new ItemWrap(saved));
            Assert.Equal(3, new Zone(saved).Count);
            // Deletes the saved item so the configuration is left as it was found.
            Configuration.Instance.DeleteItemConfiguration(PelviTiaDefinition.PelviTiaPluginId, saved);
        }

        [Fact]
        public void PropertiesConvertByType()
        {
            Zone zone = new Zone(new Item { FQID = new FQID() });
            // With the property missing, Count uses its explicit default of 0, and Floor, which
            // has no default, also gives 0.
            Assert.Equal(0, zone.Count);
            Assert.Equal(0, zone.Floor);
            zone.Item.Properties["Camera"] = "not a guid";
            // Text that does not parse gives Guid.Empty instead of throwing.
            Assert.Equal(Guid.Empty, zone.Camera);
            // DateTime has no conversion, so reading Since throws.
            Assert.Throws<NotSupportedException>(() => zone.Since);
        }

        [Fact]
        public void MapsComeFromMapResponseData()
        {
            var maps = Map.Maps(new[] { new MapResponseDataInstance { Id = "m1", DisplayName = "Ground floor" }, new MapResponseDataInstance { Id = "m2", DisplayName = "Roof" } });
            Assert.Equal(new[] { "m1", "m2" }, maps.ConvertAll(x => x.Id));
            Assert.Equal("Roof", maps[1].DisplayName);
        }
    }
}
