/*
 * Holds a start and end date pair, and an extension that copies, by reflection, each
 * XmlElement-tagged property that lacks a Key attribute from one SaltoDbUser onto another.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace PelviTia.Data
{
    public class KeyPeriod
    {
        public DateTime StartPeriod { get; set; }
        public DateTime EndPeriod { get; set; }
    }

    public static class SaltoDbUserExtension
    {
        /// <summary>
        /// A null target makes this return at once. Null source values are skipped, so the target
        /// keeps its own value for those properties.
        /// </summary>
        public static void CopyFieldsTo(this SaltoDbUser me, SaltoDbUser otherUser)
        {
            if (otherUser == null) return;
            foreach (PropertyInfo field in me.GetType().GetProperties())
            {
                if (field.GetCustomAttributes<XmlElementAttribute>().LongCount() > 0 && field.GetCustomAttributes<KeyAttribute>().LongCount() <= 0)
                {
                    var val = field.GetValue(me);
                    if (val != null)
                    {
                        field.SetValue(otherUser, val);
                    }
                }
            }
        }
    }
}
