using System;
using System.Collections.Generic;
using System.Linq;
using Logging;
using System.ComponentModel;
using LocalizedObbelix;
using SerialTepl.ConfigConnect;

namespace SerialObbelix.ConfigConnect
{
    /// <summary>
    /// Редактор свойств соединения.
    /// </summary>
    public class ConfigConnectEditor: TypeConverter 
    {
        /// <summary>
        /// Свойство, содержащее локализованые значения свойства в типе, описанном методом.
        /// </summary>
        protected class PropertyConfig: SimplePropertyDescriptor
        {
            /// <summary>
            /// Переопределённый метод, меняющий значение свойства, также вызывается обработчик изменения, если он назначен.
            /// </summary>
            /// <param name="component">Передаёт значение - свойство, которое задействовал пользователь, чтобы произвести обработку.</param>
            /// <param name="value">Устанавливаемое значение.</param>
            public override void SetValue(object component, object value)
            {
                // The grid passes the ConfigConnect as component, but the value lives on the
                // connector or parameter object captured at construction, so OwnerComponent is
                // written instead. Handler exceptions are swallowed after the value is already
                // set.
                pd.SetValue(OwnerComponent, value);
                if (eventHandlers != null)
                    try
                    {
                        eventHandlers(component, new EventArgs() );
                    }
                    catch { }
            }
            /// <summary>
            /// Получает значение свойства. Переопределённый метод.
            /// </summary>
            /// <param name="component">Тоже можно использовать, но если передаётся значение примитива, 
            /// то оно может меняться на элементы из выбора пользовательского конвертора.</param>
            /// <returns>Значение свойства компонента подключения.</returns>
            public override object GetValue(object component)
            {
                // The value is read from OwnerComponent for the same reason; the component
                // argument is ignored.
                return pd.GetValue(OwnerComponent);
            }
            /// <summary>
            /// Устанавливает конвертор типа для данного свойства <see cref="TypeConverter"/>.
            /// </summary>
            public void SetConvertor(TypeConverter tc)
            {
                this.typeconvert = tc;
            }
            /// <summary>
            /// Возвращает конвертор типа <see cref="TypeConverter"/>.
            /// </summary>
            public override TypeConverter Converter
            {
                get
                {
                    return typeconvert;
                }
            }
            /// <summary>
            /// Категория для таблицы свойств в редакторе.
            /// </summary>
            public override string Category
            {
                get
                {
                    return category;
                }
            }
            /// <summary>
            /// Отображаемое имя для свойства в таблице редактора.
            /// </summary>
            public override string DisplayName
            {
                get
                {
                    return displayname;
                }
            }
            /// <summary>
            /// Свойство для таблицы неизменяемости значений в таблице редактора.
            /// </summary>
            public override bool IsReadOnly
            {
                get
                {
                    return _readonly;
                }
            }
            /// <summary>
            /// Текст подсказки для отображения в таблице редактора.
            /// </summary>
            public override string Description
            {
                get
                {
                    return description;
                }
            }

            private object OwnerComponent;
            private PropertyDescriptor pd;
            private TypeConverter typeconvert;
            private string category;
            private string displayname;
            private string description;
            private bool _readonly;
            private EventHandler eventHandlers;

            public PropertyConfig(PropertyDescriptor pd_, object own_component) :
                this(pd_.ComponentType, pd_.Name, pd_.PropertyType)
            {
                pd = pd_;
                
                // The wrapped converter is kept until SetConvertor replaces it.
                typeconvert = pd.Converter;
                OwnerComponent = own_component;
                category = pd.Category;
                displayname = pd.DisplayName;
                description = pd.Description;
                _readonly = pd.IsReadOnly;               
            }

            public PropertyConfig(Type componentType,string name, Type propertyType)
                : base(componentType, name, propertyType)
            {

            }
            /// <summary>
            /// Переопределенный метод, добавляет обработчик изменения значения свойства.
            /// </summary>
            /// <param name="component">Изменяет источник значения свойства.</param>
            /// <param name="handler">Обработчик изменения значения.</param>
            public override void AddValueChanged(Object component, EventHandler handler)
            {
                // Handlers are kept regardless of component and fire after every SetValue through
                // this descriptor.
                eventHandlers += handler;
            }
        }
        public delegate void FilterPropertiesHandler(object sender,List<PropertyDescriptor> collection);

        public event FilterPropertiesHandler FilterProperties;
        /// <summary>
        /// Переопределённый метод, возвращает истину. Открывает свойства типа <see cref="ConfigConnect"/> в таблице свойств.
        /// </summary>
        /// <param name="context">Контекст выбора свойств из пользовательских компонент, необяхателен.</param>
        /// <returns>Значение истины.</returns>
        public override bool GetPropertiesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        /// <summary>
        /// Переопределённый метод, собирает все необходимые свойства и добавляет их, а также свойства, задающие тип соединения в таблице для редактирования.
        /// </summary>
        /// <param name="context">Контекст выбора свойств из пользовательских компонент, необяхателен.</param>
        /// <param name="value">Ссылка на объект для редактирования в таблице.</param>
        /// <param name="attributes">Не используется.</param>
        /// <returns>Коллекция, описывающая свойства пользовательского компонента.</returns>
        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context,
             object value, Attribute[] attributes)
        {
            // names drives the final order: TypeConnect first, then connector properties, then
            // parameter properties. Descriptors not named are sorted after them alphabetically.
            List<PropertyDescriptor> propDescriptors = new List<PropertyDescriptor>();
            List<string> names = new List<string>();
            try
            {
                ConfigConnect itemcon = value as ConfigConnect;
                names.Add("TypeConnect");
                PropertyDescriptorCollection serialprops = TypeDescriptor.GetConverter(itemcon.ConnectSerial).
                    GetProperties(context,itemcon.ConnectSerial, null);
                foreach (var item in serialprops)
                {
                    PropertyDescriptor propertyDescriptor = item as PropertyDescriptor;
                    PropertyConfig pconfig = new PropertyConfig(propertyDescriptor, itemcon.ConnectSerial);
                    propDescriptors.Add(pconfig);
                    // Inserting at index 1 keeps TypeConnect first, but lists connector properties
                    // in reverse of their enumeration order.
                    names.Insert(1, pconfig.Name);
                }
                PropertyDescriptorCollection infoprops;
                // A parameter type whose converter exposes properties is asked through that
                // converter; otherwise reflection is used. Both keep only browsable properties.
                if (TypeDescriptor.GetConverter(itemcon.ConnectInfo).GetPropertiesSupported())
                    infoprops = TypeDescriptor.GetConverter(itemcon.ConnectInfo).GetProperties(context, itemcon.ConnectInfo, new Attribute[] { new BrowsableAttribute(true) });
                else
                    infoprops = TypeDescriptor.GetProperties(itemcon.ConnectInfo, new Attribute[] { new BrowsableAttribute(true) });
                foreach (var item in infoprops)
                {
                    PropertyDescriptor propertyDescriptor = item as PropertyDescriptor;
                    PropertyConfig pconfig = new PropertyConfig(propertyDescriptor, itemcon.ConnectInfo);
                    // ServerMode is hidden for TFTPMeltera and UDP. For other types, changing it
                    // raises the TypeConnectChange delegate held at this moment; a later
                    // reassignment of TypeConnectChange does not reach this descriptor.
                    if (propertyDescriptor.Name == "ServerMode")
                    {
                        if (itemcon.TypeConnect == EnTypeConnect.TFTPMeltera || itemcon.TypeConnect == EnTypeConnect.UDP)
                            continue;
                        pconfig.AddValueChanged(itemcon, itemcon.TypeConnectChange);
                    }

                    propDescriptors.Add(pconfig);
                    names.Add(pconfig.Name);
                }

                PropertyDescriptorCollection infoconnections = TypeDescriptor.GetProperties(itemcon, 
                    new Attribute[] { new LocalizedDisplayNameAttribute("TypeConnectName", typeof(ConfigConnect)) });

                ListStringConvertor cv = new ListStringConvertor(typeof(EnTypeConnect));

                // This takes the first property carrying the TypeConnectName display-name
                // attribute; in ConfigConnect that is only TypeConnect.
                var itemconnectinfos = infoconnections[0];
                PropertyConfig psconfig = new PropertyConfig(itemconnectinfos, itemcon);
                // The enum converter replaces the default one, so the grid offers the Description
                // texts of the EnTypeConnect values.
                psconfig.SetConvertor(cv);
                propDescriptors.Add(psconfig);
            }
            catch(Exception e)
            {
                // Any failure is logged, and the descriptors gathered so far are still filtered
                // and returned.
                Logger.AddMessage(e.Message);
                Logger.AddMessage(e.StackTrace);
            }
            // Subscribers may add or remove descriptors before the sort.
            if (FilterProperties != null)
                FilterProperties(this, propDescriptors);
            PropertyDescriptorCollection pc = new PropertyDescriptorCollection(propDescriptors.ToArray());
            pc = pc.Sort(names.ToArray());
            return pc;
        }
    }
}
