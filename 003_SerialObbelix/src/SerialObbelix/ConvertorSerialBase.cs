/*
 * Gives the property grid a filtered list of a SerialPortBase object's properties, leaving out
 * every property marked as not browsable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace SerialObbelix
{
    class ConvertorSerialBase:TypeConverter
    {
        /// <summary>
        /// Функция генерирует список свойств подключения.
        /// </summary>
        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
        {
            SerialPortBase SPB = value as SerialPortBase;
            // The second argument is false, so a custom type descriptor, if the object has one, is
            // still used.
            PropertyDescriptorCollection psc = TypeDescriptor.GetProperties(SPB, false);
            List<PropertyDescriptor> proper = new List<PropertyDescriptor>();
            foreach (PropertyDescriptor p in psc)
            {
                // The indexer returns the default BrowsableAttribute for a property without one,
                // so unmarked properties count as browsable and are kept.
                BrowsableAttribute ba = p.Attributes[typeof(BrowsableAttribute)] as BrowsableAttribute;
                if (ba.Browsable)
                    proper.Add(p);
            }
            return new PropertyDescriptorCollection(proper.ToArray());
        }

        public override bool GetPropertiesSupported(ITypeDescriptorContext context)
        {
            return true;
        }
    }
}
