using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using DeviceWork.DeviceStructure;
using System;


namespace DeviceWork
{
	/// <summary>
	/// Представляет базовый класс для древовидного ресурса элементов.
	/// </summary>
	public abstract class TreeModel
	{
		/// <summary>
		/// FileName is never null. It starts empty, so Load and Save return false until a name is
		/// set.
		/// </summary>
		private string fileName = string.Empty;
		protected TreeModel()
		{
		}

		/// <summary>
		/// Представляет базовый класс для одного элемента древовидного ресурса.
		/// </summary>
		public abstract class Item
		{
			/// <summary>
			/// Only the Parent setter changes this list, which keeps the child and parent sides
			/// consistent.
			/// </summary>
			private List<Item> childs = new List<Item>();
			private Item parent = null;
			protected Item()
			{
			}

			protected abstract IDictionary<string, Type> GetElementTypes();

			/// <summary>
			/// Значение свойства определяет элемент, внутри которого расположен данный элемент.
			/// </summary>
			[Browsable(false)]
			public virtual Item Parent
			{
				get
				{
					return parent;
				}
				set
				{
					// Reassigning the same parent is a no-op. Otherwise the remove and re-add
					// would move the item to the end of the list.
					if (parent == value) return;
					// Detach before attaching, so an item is in at most one parent's list.
					if (parent != null) parent.childs.Remove(this);
					parent = value;
					if (parent != null) parent.childs.Add(this);
				}
			}
			/// <summary>
			/// Список элементов, содержащихся в данном элементе.
			/// </summary>
			[Browsable(false)]
			public IList<Item> Childs
			{
				get
				{
					// Read-only view: children can only be added or removed through their Parent
					// property.
					return childs.AsReadOnly();
				}
			}

			/// <summary>
			/// Удаляет все элементы, содержищиеся в данном эмементе.
			/// </summary>
			public virtual void Clear()
			{
				while (childs.Count > 0) childs.Last().Parent = null;
			}
			internal string GetElementName(Type type)
			{
				// If a type is mapped under several names, the first name wins. An unmapped type
				// returns null.
				var result = GetElementTypes().Where(e => e.Value == type).ToArray();
				return result.Length > 0 ? result.First().Key : null;
			}
			internal Type GetElementType(string name)
			{
				var result = GetElementTypes().Where(e => e.Key == name).ToArray();
				return result.Length > 0 ? result.First().Value : null;
			}

			/// <summary>
			/// Обходит все элементы древовидного ресурса.
			/// </summary>
			/// <param name="handler">Метод, обрабатыщий каждый элемент.</param>
			/// <returns>Если метод-обработчик вернул не нулевое значение, обход прерывается, и это значение возвращается.
			/// В противном случае обход выполняется полностью, и результатом является значение <see langword="Null" />.</returns>
			public object Visit(Func<Item, object> handler)
			{
				// The handler sees all direct children first, then each child's subtree in turn.
				// The item itself is never passed. Example: A with child A1, then B, gives A, B,
				// A1.
				foreach (var item in Childs)
				{
					var value = handler(item);
					if (value != null) return value;
				}
				foreach (var item in Childs)
				{
					var value = item.Visit(handler);
					if (value != null) return value;
				}
				return null;
			}

			/// <summary>
			/// Загружает иерархию элементов из XML-узла.
			/// </summary>
			public virtual void Load(XmlNode node)
			{
				// Clear first, so loading replaces the existing children rather than appending.
				if (node == null) throw new ArgumentNullException();

				Clear();

				foreach (var item in node.ChildNodes.OfType<XmlElement>())
				{
					// Element names missing from the map are skipped silently.
					var childType = GetElementType(item.Name);
					if (childType == null) continue;
					// Every mapped type needs a public parameterless constructor.
					var child = (Item)Activator.CreateInstance(childType);
					// The child is filled before it is attached. The Parent setters in subclasses
					// throw ArgumentOutOfRangeException if this parent's type is not allowed.
					child.Load(item);
					child.Parent = this;
				}
			}
			/// <summary>
			/// Сохраняет иерархию элементов в XML-узел.
			/// </summary>
			public virtual void Save(XmlNode node)
			{
				if (node == null) throw new ArgumentNullException();

				// RemoveAll drops attributes as well as children, so overrides must call base.Save
				// before adding attributes.
				node.RemoveAll();
				foreach (var child in childs)
				{
					var childName = GetElementName(child.GetType());
					// Every child type needs a name in its parent's map, otherwise saving stops
					// here.
					if(childName == null) throw new InvalidOperationException();
					child.Save(AddElement(node, childName));
				}				
			}
		}

		protected Item root;

		/// <summary>
		/// Имя файла XML, который используется для сохраниения древовидного ресурса.
		/// </summary>
		public string FileName
		{
			get
			{
				return fileName;
			}
			set
			{
				if (value == null) throw new ArgumentNullException("value");
				fileName = value;
			}
		}

		/// <summary>
		/// Загружает древовидный ресурс из файла формата XML.
		/// </summary>
		/// <returns>Возвращает <see langword="True" />, если загрузка выполнена успешно. В противном случае возвращается <see langword="False" />.</returns>
		public bool Load()
		{
			// Сбросить модель
			root.Clear();

			// Загрузка
			try
			{
				// Any failure (missing file, bad XML, a failed parse or a rejected parent) returns
				// false. The root was cleared first, so it keeps only what loaded before the
				// error.
				var doc = new XmlDocument();
				doc.Load(fileName);
				// Загрузка корневых элементов
				root.Load(doc.DocumentElement);
			}
			catch
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Сохраняет древовидный ресурс в файл формата XML.
		/// </summary>
		/// <returns>Возвращает <see langword="True" />, если сохранение выполнено успешно. В противном случае возвращается <see langword="False" />.</returns>
		public bool Save()
		{
			// Сохранение
			try
			{
				var doc = new XmlDocument();
				// The document element name is the root's own type looked up in the root's map.
				var dtdSection = AddElement(doc, root.GetElementName(root.GetType()));
				root.Save(dtdSection);
				// An existing file with this name is overwritten.
				doc.Save(fileName);
			}
			catch
			{
				return false;
			}
			return true;
		}

		protected static void AddAttribute(XmlNode place, string name, string value)
		{
			if (place == null) throw new ArgumentNullException("place");
			if (string.IsNullOrWhiteSpace(name)) throw new ArgumentOutOfRangeException("name is null or empty");
			if (value == null) throw new ArgumentNullException("value");
			// A blank value writes no attribute. GetAttribute then reads it back as an empty
			// string.
			if (string.IsNullOrWhiteSpace(value)) return;
			var doc = place.OwnerDocument;
			if (doc == null) throw new InvalidOperationException("owner document is not assigned");
			var item = doc.CreateAttribute(name.Trim());
			place.Attributes.Append(item);
			item.Value = value;
		}
		protected static XmlElement AddElement(XmlNode place, string name)
		{
			if (place == null) throw new ArgumentNullException("place");
			if (string.IsNullOrWhiteSpace(name)) throw new ArgumentOutOfRangeException("name is null or empty");
			var doc = place.OwnerDocument;
			// An XmlDocument has no OwnerDocument, so the document itself is accepted as the place
			// for the root element.
			if (doc == null)
			{
				if(!(place is XmlDocument)) throw new InvalidOperationException("owner document is not assigned");
				doc = (XmlDocument)place;
			}
			var item = doc.CreateElement(name.Trim());
			place.AppendChild(item);
			return item;
		}
		protected static string GetAttribute(XmlNode holder, string attributeName)
		{
			if (holder == null) throw new ArgumentNullException("holder");
			if (string.IsNullOrWhiteSpace(attributeName)) throw new ArgumentOutOfRangeException("attributeName is null or empty");
			var attribute = holder.Attributes[attributeName];
			// A missing attribute yields an empty string, never null.
			return attribute == null ? string.Empty : (attribute.Value ?? string.Empty);
		}
	}

	/// <summary>
	/// Представляет пример древовидного ресурса.
	/// </summary>
	public sealed class DummyTreeModel : TreeModel
	{
		/// <summary>
		/// Представляет пример элемента ресурса.
		/// </summary>
		public sealed class DummyItem : Item
		{
			private string name = string.Empty;
			private object[] columns;
			private object tag;

			/// <summary>
			/// Название элемента.
			/// </summary>
			public string Name
			{
				get
				{
					return name;
				}
				set
				{
					if (value == null) throw new ArgumentNullException();
					name = value.Trim();
				}
			}
			public object[] Columns
			{
				get { return columns; }
				set { columns = value; }
			}
			public object Tag
			{
				get { return tag; }
				set { tag = value; }
			}
			public IList<DummyItem> Childs
			{
				get
				{
					return base.Childs.Cast<DummyItem>().ToList();
				}
			}

			protected override IDictionary<string, Type> GetElementTypes()
			{
				return null;
			}

			public override string ToString()
			{
				return Name;
			}
		}

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="DummyTreeModel" />.
		/// </summary>
		public DummyTreeModel()
		{
			root = new DummyItem();
		}

		public DummyItem Root
		{
			get
			{
				return (DummyItem)root;
			}
		}
	}

	public sealed class DeviceList : TreeModel
	{
		#region Константы

		/// <summary>
		/// These letters are the XML names that stored files depend on. Attribute "D" and element
		/// "D" do not clash because attributes and elements are looked up separately.
		/// </summary>
		private const string NAME_ATTRIBUTE_NAME = "N";
		private const string NAME_ATTRIBUTE_COMMENT = "C";
		private const string NAME_ATTRIBUTE_DRIVER = "D";
		private const string NAME_ATTRIBUTE_SUPPORT = "S";
		private const string NAME_ATTRIBUTE_IDENT = "I";

		private const string NAME_ELEMENT_ROOT = "R";
		private const string NAME_ELEMENT_DEVICE = "D";
		private const string NAME_ELEMENT_GROUP = "G";
		private const string NAME_ELEMENT_PARAM = "P";

		#endregion

		#region Типы

		public abstract class BaseItem : Item
		{
			private string name = string.Empty;
			private string comment = string.Empty;
			private int id;
			protected BaseItem()
			{
			}

			/// <summary>
			/// Имя элемента.
			/// </summary>
			public string Name
			{
				get
				{
					return name;
				}
				set
				{
					if (value == null) throw new ArgumentNullException();
					name = value.Trim();
				}
			}
			/// <summary>
			/// Коментарий к элементу.
			/// </summary>
			public string Comment
			{
				get
				{
					return comment;
				}
				set
				{
					if (value == null) throw new ArgumentNullException();
					comment = value.Trim();
				}
			}
			public int Id
			{
				get { return id; }
				set { id = value; }
			}

			protected override IDictionary<string, Type> GetElementTypes()
			{
				return ELEMENTS;
			}

			public override void Load(XmlNode node)
			{
				// Children are loaded before this element's own attributes are read.
				base.Load(node);
				Name = GetAttribute(node, NAME_ATTRIBUTE_NAME);
				Comment = GetAttribute(node, NAME_ATTRIBUTE_COMMENT);
				// A missing "I" attribute makes int.Parse throw FormatException, and
				// TreeModel.Load then returns false. Save always writes Id, so saved files include
				// it.
				Id = int.Parse(GetAttribute(node, NAME_ATTRIBUTE_IDENT));
			}
			public override void Save(XmlNode node)
			{
				// base.Save must run first, because its RemoveAll would erase attributes written
				// before it.
				base.Save(node);
				AddAttribute(node, NAME_ATTRIBUTE_NAME, Name);
				AddAttribute(node, NAME_ATTRIBUTE_COMMENT, Comment);
				AddAttribute(node, NAME_ATTRIBUTE_IDENT, Id.ToString());
			}
			public override string ToString()
			{
				return Name;
			}
		}
		public sealed class RootItem : BaseItem
		{
			public RootItem()
			{
			}
			/// <summary>
			/// Перекрыт. Устанавливает значение <see langword="Null" />.
			/// </summary>
			public override Item Parent
			{
				get
				{
					return base.Parent;
				}
				set
				{
					// The root accepts only a null parent.
					if (value != null) throw new ArgumentOutOfRangeException();
					base.Parent = value;
				}
			}
			/// <summary>
			/// Список устройств.
			/// </summary>
			public IList<Device> Devices
			{
				get
				{
					// Only Device accepts a RootItem as parent, so every child of the root is a
					// Device.
					return Childs.Cast<Device>().ToList();
				}
			}
		}
		public abstract class GroupableItem : BaseItem
		{
			protected GroupableItem()
			{
			}
			/// <summary>
			/// Список подгрупп.
			/// </summary>
			public IList<Group> Groups
			{
				get
				{
					return Childs.OfType<Group>().ToList();
				}
			}
			/// <summary>
			/// Список параметров.
			/// </summary>
			public IList<Parameter> Parameters
			{
				get
				{
					return Childs.OfType<Parameter>().ToList();
				}
			}
		}
		public sealed class Device : GroupableItem
		{
			private int supportMask;

			/// <summary>
			/// Маска поддержки канала драйвером.
			/// </summary>
			public int SupportMask
			{
				get { return supportMask; }
				set { supportMask = value; }
			}

			/// <summary>
			/// Перекрыт.
			/// </summary>
			public override Item Parent
			{
				get
				{
					return base.Parent;
				}
				set
				{
					// Devices can sit only directly under the root.
					if (value != null && !(value is RootItem)) throw new ArgumentOutOfRangeException();
					base.Parent = value;
				}
			}

			public override void Load(XmlNode node)
			{
				base.Load(node);
				SupportMask = int.Parse(GetAttribute(node, NAME_ATTRIBUTE_SUPPORT));
			}
			public override void Save(XmlNode node)
			{
				base.Save(node);
				AddAttribute(node, NAME_ATTRIBUTE_SUPPORT, SupportMask.ToString());
			}
		}
		public sealed class Group : GroupableItem
		{
			public override Item Parent
			{
				get
				{
					return base.Parent;
				}
				set
				{
					// Groups nest under devices or other groups, never directly under the root.
					if (value != null && !(value is Group || value is Device)) throw new ArgumentOutOfRangeException();
					base.Parent = value;
				}
			}
		}
		public sealed class Parameter : BaseItem
		{
			#region Закрытые поля

			private string driverParam = string.Empty;
			private int supportMask = 0;

			#endregion

			#region Открытые конструкторы

			public Parameter()
			{
			}

			#endregion

			#region Открытые свойства

			/// <summary>
			/// Имя параметра в хранилище драйвера устройства.
			/// </summary>
			public string DriverParam
			{
				get
				{
					return driverParam;
				}
				set
				{
					if (string.IsNullOrWhiteSpace(value)) throw new ArgumentOutOfRangeException("value");
					driverParam = value.Trim();
				}
			}
			/// <summary>
			/// Маска поддержки параметра.
			/// </summary>
			public int SupportMask
			{
				get { return supportMask; }
				set { supportMask = value; }
			}
			/// <summary>
			/// Перекрыт. Родителем может быть только группа или устройство.
			/// </summary>
			public override Item Parent
			{
				get
				{
					return base.Parent;
				}
				set
				{
					if (value != null && !(value is Device || value is Group)) throw new ArgumentOutOfRangeException();
					base.Parent = value;
				}
			}
			/// <summary>
			/// Видимость параметра. Если <see langword="False" />, параметр не поддерживается драйвером и имеет фиксированное значение по умолчанию.
			/// </summary>
			public bool IsVisible
			{
				get
				{
					// Visible only when all bits of VisiblityParametr are set in the mask.
					return (supportMask & MaskSupportData.VisiblityParametr) == MaskSupportData.VisiblityParametr;
				}
			}

			#endregion

			#region Открытые методы

			public override void Load(XmlNode node)
			{
				base.Load(node);
				// The field is assigned directly because the DriverParam setter rejects the empty
				// string a missing attribute gives.
				driverParam = GetAttribute(node, NAME_ATTRIBUTE_DRIVER).Trim();
				SupportMask = int.Parse(GetAttribute(node, NAME_ATTRIBUTE_SUPPORT));
			}
			public override void Save(XmlNode node)
			{
				base.Save(node);
				AddAttribute(node, NAME_ATTRIBUTE_DRIVER, DriverParam);
				AddAttribute(node, NAME_ATTRIBUTE_SUPPORT, SupportMask.ToString());
			}

			#endregion
		}

		#endregion

		#region Константы

		/// <summary>
		/// One map is shared by every item kind, so a name resolves to the same type under any
		/// parent. Placement rules are enforced by the Parent setters.
		/// </summary>
		private static readonly Dictionary<string, Type> ELEMENTS = new Dictionary<string, Type>()
		{
			{ NAME_ELEMENT_ROOT, typeof(RootItem) },
			{ NAME_ELEMENT_DEVICE, typeof(Device) },
			{ NAME_ELEMENT_GROUP, typeof(Group) },
			{ NAME_ELEMENT_PARAM, typeof(Parameter) }
		};

		#endregion

		#region Конструкторы

		public DeviceList()
		{
			root = new RootItem();
		}

		#endregion

		#region Открытые свойства

		public RootItem Root
		{
			get
			{
				return (RootItem)root;
			}
		}
		/// <summary>
		/// Список устройств.
		/// </summary>
		public IList<Device> Devices
		{
			get
			{
				return Root.Devices;
			}
		}

		#endregion
	}
}
