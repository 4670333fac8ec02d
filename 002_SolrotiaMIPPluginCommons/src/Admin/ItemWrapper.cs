using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using System.Net;

namespace Solrotia.MIPPluginCommons.Admin {
    /// <summary>
    /// Wrapper for a VideoOS Item to provide live properties i.e. when changing the 'Name' property of this SerialPort it changes the underlying item name 
    /// The ItemWrapper stores an underlying VideoOS item but wraps the interface of the Item. Uniquness is based both on the type of Item and the ObjectId
    /// since a keyboard is not the same as a camera even if they should have the same Objectid which isn't the case in practice.
    /// </summary>
    public class ItemWrap : Item {
        /// <summary>
        /// Everything else in the wrapper reads through this property, so replacing the Item
        /// changes the wrapper's ID, Name, equality and hash. A null Item makes ID, Name and
        /// ToString throw.
        /// </summary>
        public Item Item { get; set; }
        public Guid ID {
            get {
                return Item.FQID.ObjectId;
            }
        }

        /// <summary>
        /// Forwards to the wrapped item, so a rename shows up on the Item at once. Nothing is
        /// persisted here.
        /// </summary>
        public override string Name {
            get {
                return Item.Name;
            }
            set {
                Item.Name = value;
            }
        }

        /// <param name="item"></param>
        public ItemWrap(Item item) {
            this.Item = item;
        }

        /// <summary>
        ///  For use with a ListBox or ComboBox Control we want the Name to be the default display when calling ToString()
        /// </summary>
        /// <returns>Name of the SerialPort</returns>
        public override string ToString() {
            return Item.Name;
        }

        /// <summary>
        /// Overriding Equals() to compare two ItemWrappers based on compariing the underlying Item 'FQID'. 
        /// </summary>
        /// <param name="obj">This to check Equality with</param>
        /// <returns>True if the objects are considered equal, false if not</returns>
        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }
            if (!(obj is ItemWrap)) {
                return false;
            }
            // Two wrappers are equal only when their items share both ObjectId and concrete Item
            // type.
            ItemWrap o = (ItemWrap)obj;
            if (this.Item != null && o.Item == null) {
                return false;
            }
            if (this.Item == null && o.Item != null) {
                return false;
            }
            if (this.Item.FQID != null && o.Item.FQID == null) {
                return false;
            }
            if (this.Item.FQID == null && o.Item.FQID != null) {
                return false;
            }
            if (this.Item.FQID.ObjectId != o.Item.FQID.ObjectId) {
                return false;
            }
            // Type is compared as well as ObjectId, so items of different kinds that happen to
            // share an ObjectId stay distinct.
            if (this.Item.GetType() != o.Item.GetType()) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a hashed version of the item. Should the underlying item change on same wrapped itm
        /// </summary>
        /// <returns>Hash of the Item ObjectId and the Type for uniquness</returns>
        public override int GetHashCode() {
            // Uses the same two inputs as Equals, so equal wrappers hash alike. Overflow wraps
            // silently. Example: ObjectId hash 1 and type hash 2 give 1*17 + 2*17 = 51.
            return Item.FQID.ObjectId.GetHashCode() * 17 + Item.GetType().GetHashCode() * 17;
        }

        /// <summary>
        /// Returns a property from the <see cref="Item.Properties"/> converted to the type given by T <br></br>
        /// If a default value is given and the key is not present the default value is returned. 
        /// </summary>
        /// <typeparam name="K">Return type of the Item property</typeparam>
        /// <param name="key">Item property key</param>
        /// <param name="defaultValue">An optional default value in case the property is not present</param>
        /// <returns>The item's property</returns>
        protected K GetItemProperty<K>(string key, object defaultValue = null) {
            Func<string, object> converter;
            // An unregistered K leaves converter null and throws before the key is even looked up.
            // The lookup uses the static map of this class only, so adding to one class's
            // converters does not affect the other class. Asking for byte[] means the text is
            // parsed as an IP address.
            converters.TryGetValue(typeof(K), out converter);
            if (converter == null) {
                throw new System.NotSupportedException("Add an ItemWrapperConverter for the return type!");
            }
            if (Item.Properties.ContainsKey(key)) {
                // Converter errors propagate to the caller. For example, int.Parse throws
                // FormatException on non-numeric text.
                return (K)converter(Item.Properties[key]);
            }
            // A missing key yields defaultValue cast to K, so a default of another type throws
            // InvalidCastException. Without a default, value types get 0 or false.
            return (K)(defaultValue ?? default(K));
        }

        /// <summary>
        /// Convienence method for setting a property on the underlying item. This does not save the item
        /// to the server so the item needs to be saved using method <see cref="ItemWrapperManager{K}.SaveItem(K)"/>
        /// </summary>
        /// <param name="key">Item property key</param>
        /// <param name="value">Item property value</param>
        protected void SetItemProperty(string key, string value) {
            // Overwrites or adds, so a repeated key never throws. Values are stored as text and
            // read back through the converters.
            if (this.Item.Properties.ContainsKey(key)) {
                this.Item.Properties[key] = value;
            }
            else {
                this.Item.Properties.Add(key, value);
            }
        }

        // Put as much known type conversions that we wish to use in the map
        // this prevents the users from giving 'who knows what type' to the Get(key) method above
        // if this returns a null for the type given the user must implement their own type conversions
        public static Dictionary<Type, Func<string, object>> converters = new Dictionary<Type, Func<string, object>>
        {
        { typeof(int), (value) => int.Parse(value)},
        { typeof(String), (value) => value},
        { typeof(bool), (value) => Boolean.Parse(value)},
        { typeof(Guid), (value) =>
            {
                // Unlike the int and bool converters, a malformed Guid does not throw. It comes
                // back as Guid.Empty.
                try {
                    return Guid.Parse(value);
                }
                catch (Exception) {
                    return Guid.Empty;
                }
            }
        },

        { typeof(byte[]), (value) => IPAddress.Parse(value).GetAddressBytes()}
        };
    }

    /// <summary>
    /// Wrapper for a VideoOS Item to provide live properties i.e. when changing the 'Name' property of this SerialPort it changes the underlying item name 
    /// The ItemWrapper stores an underlying VideoOS item but wraps the interface of the Item. Uniquness is based both on the type of Item and the ObjectId
    /// since a keyboard is not the same as a camera even if they should have the same Objectid which isn't the case in practice.
    /// </summary>
    public class ItemWrapper {
        /// <summary>
        /// Same rules as ItemWrap: ID, Name, equality and hash all follow this Item, and replacing
        /// it changes the wrapper's identity.
        /// </summary>
        public Item Item { get; set; }
        public Guid ID {
            get {
                return Item.FQID.ObjectId;
            }
        }

        public string Name {
            get {
                return Item.Name;
            }
            set {
                Item.Name = value;
            }
        }

        /// <param name="item"></param>
        public ItemWrapper(Item item) {
            this.Item = item;
        }

        /// <summary>
        ///  For use with a ListBox or ComboBox Control we want the Name to be the default display when calling ToString()
        /// </summary>
        /// <returns>Name of the SerialPort</returns>
        public override string ToString() {
            return Item.Name;
        }

        /// <summary>
        /// Overriding Equals() to compare two ItemWrappers based on compariing the underlying Item 'FQID'. 
        /// </summary>
        /// <param name="obj">This to check Equality with</param>
        /// <returns>True if the objects are considered equal, false if not</returns>
        public override bool Equals(object obj) {
            // Equal only when both the ObjectId and the concrete Item type match.
            if (obj == null) {
                return false;
            }
            if (!(obj is ItemWrapper)) {
                return false;
            }
            ItemWrapper o = (ItemWrapper)obj;
            if (this.Item != null && o.Item == null) {
                return false;
            }
            if (this.Item == null && o.Item != null) {
                return false;
            }
            if (this.Item.FQID != null && o.Item.FQID == null) {
                return false;
            }
            if (this.Item.FQID == null && o.Item.FQID != null) {
                return false;
            }
            if (this.Item.FQID.ObjectId != o.Item.FQID.ObjectId) {
                return false;
            }
            if (this.Item.GetType() != o.Item.GetType()) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a hashed version of the item. Should the underlying item change on same wrapped itm
        /// </summary>
        /// <returns>Hash of the Item ObjectId and the Type for uniquness</returns>
        public override int GetHashCode() {
            // Derived from the same two values Equals compares, so equal wrappers share a hash.
            return Item.FQID.ObjectId.GetHashCode() * 17 + Item.GetType().GetHashCode() * 17;
        }

        /// <summary>
        /// Returns a property from the <see cref="Item.Properties"/> converted to the type given by T <br></br>
        /// If a default value is given and the key is not present the default value is returned. 
        /// </summary>
        /// <typeparam name="K">Return type of the Item property</typeparam>
        /// <param name="key">Item property key</param>
        /// <param name="defaultValue">An optional default value in case the property is not present</param>
        /// <returns>The item's property</returns>
        protected K GetItemProperty<K>(string key, object defaultValue = null) {
            Func<string, object> converter;
            // Types missing from this class's converters throw NotSupportedException, even when
            // the key is absent.
            converters.TryGetValue(typeof(K), out converter);
            if (converter == null) {
                throw new System.NotSupportedException("Add an ItemWrapperConverter for the return type!");
            }
            if (Item.Properties.ContainsKey(key)) {
                return (K)converter(Item.Properties[key]);
            }
            // A missing key returns defaultValue, or default(K) when none is given.
            return (K)(defaultValue ?? default(K));
        }

        /// <summary>
        /// Convienence method for setting a property on the underlying item. This does not save the item
        /// to the server so the item needs to be saved using method <see cref="ItemWrapperManager{K}.SaveItem(K)"/>
        /// </summary>
        /// <param name="key">Item property key</param>
        /// <param name="value">Item property value</param>
        protected void SetItemProperty(string key, string value) {
            // Only changes the in-memory item. The change persists once
            // ItemWrapperManager.SaveItem is called.
            if (this.Item.Properties.ContainsKey(key)) {
                this.Item.Properties[key] = value;
            }
            else {
                this.Item.Properties.Add(key, value);
            }
        }

        // Put as much known type conversions that we wish to use in the map
        // this prevents the users from giving 'who knows what type' to the Get(key) method above
        // if this returns a null for the type given the user must implement their own type conversions
        public static Dictionary<Type, Func<string, object>> converters = new Dictionary<Type, Func<string, object>>
        {
        { typeof(int), (value) => int.Parse(value)},
        { typeof(String), (value) => value},
        { typeof(bool), (value) => Boolean.Parse(value)},
        { typeof(Guid), (value) =>
            {
                // A parse failure returns Guid.Empty instead of throwing.
                try {
                    return Guid.Parse(value);
                }
                catch (Exception) {
                    return Guid.Empty;
                }
            }
        },

        { typeof(byte[]), (value) => IPAddress.Parse(value).GetAddressBytes()}
        };
    }
}
