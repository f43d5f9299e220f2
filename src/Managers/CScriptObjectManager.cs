/*
 * Keeps the template tables that CXmlManager fills through Setup, and uses them to turn script
 * objects into a flat property list and back. In the new format, ReadObjects and WriteObjects
 * handle a counted list of objects. Each object has a u16-sized body holding its ID, its
 * connections and a property tree in which every property carries its own ID and size. ReadStruct
 * and WriteProperty walk that tree recursively over the same flattened list, so a list read by one
 * is written back by the other in the same order. The old format stores only values in template
 * order, so ReadStruct_OldVersion walks the template instead of the data. Until Setup has filled
 * the tables, every new-format object reads as a single unknown block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Retro.Structures;

namespace Retro.Managers
{
	/// <summary>
	/// Holds the script object templates that CXmlManager loads, and reads and writes script
	/// objects with them. An object's properties are its property tree flattened depth-first:
	/// [0] is the root struct, and a struct entry's Value is its child count, its children following it.
	/// </summary>
	public static class CScriptObjectManager
	{
		#region Tables
		public enum EScriptObjectVersion { Old, New }
		public static EScriptObjectVersion Version = EScriptObjectVersion.New;

		/// <summary>
		/// Property templates keyed by the u32 ID that precedes each property in new-format data;
		/// ReadStruct looks every child up here.
		/// </summary>
		public static Dictionary<uint, CPropertyData> Properties = new Dictionary<uint, CPropertyData>();
		/// <summary>
		/// Object templates keyed by type; GetObjectData searches this table before OtherData, so a
		/// type present in both resolves here.
		/// </summary>
		public static Dictionary<string, CScriptObjectData> ObjectData = new Dictionary<string, CScriptObjectData>();
		/// <summary>
		/// Tweak templates; ReadOtherObject_OldVersion searches them by their Name field rather
		/// than by key.
		/// </summary>
		public static Dictionary<string, CScriptObjectData> OtherData = new Dictionary<string, CScriptObjectData>();
		/// <summary>
		/// Struct templates by name, looked up through a struct property's Specification when
		/// old-format data is read.
		/// </summary>
		public static Dictionary<string, CScriptObjectStruct> Structs = new Dictionary<string, CScriptObjectStruct>();
		public static Dictionary<string, CScriptObjectEnum> EnumList = new Dictionary<string, CScriptObjectEnum>();

		/// <summary>
		/// ID given to the root entry of a new-format object; WriteProperty recognises the root by
		/// its position at index 0, not by this value.
		/// </summary>
		private const uint RootID = 0xFFFFFFFF;

		/// <summary>
		/// Rebuilds every table from the templates of the current game version.
		/// </summary>
		public static void Setup()
		{
			// New dictionaries replace the old ones, so templates from an earlier Setup don't
			// linger; anything still holding an old dictionary keeps its old contents.
			Properties = new Dictionary<uint, CPropertyData>();
			ObjectData = new Dictionary<string, CScriptObjectData>();
			OtherData = new Dictionary<string, CScriptObjectData>();
			Structs = new Dictionary<string, CScriptObjectStruct>();
			EnumList = new Dictionary<string, CScriptObjectEnum>();

			CXmlManager.ReadProperties();
			CXmlManager.ReadMasterTemplate();
			CXmlManager.ReadObjectTemplates();
			CXmlManager.ReadEnums();
			CXmlManager.ReadOthers();
		}

		/// <summary>
		/// The template of a type: object types first, then the other (tweak) types; null if neither has it.
		/// </summary>
		public static CScriptObjectData GetObjectData(string Type)
		{
			CScriptObjectData Data;
			// The || stops at the first hit, so a type found in ObjectData is never looked up in
			// OtherData; a null Type makes the dictionary throw ArgumentNullException.
			if (ObjectData.TryGetValue(Type, out Data) || OtherData.TryGetValue(Type, out Data))
				return Data;
			return null;
		}
		#endregion

		#region Data classes
		public class CPropertyData
		{
			public uint ID;
			public string Name { get; set; }
			public CScriptObject.EPropertyType Type;
			public string Specification { get; set; }

			public CPropertyData(uint ID, string Name, CScriptObject.EPropertyType Type, string Specification)
			{
				this.ID = ID;
				this.Name = Name;
				this.Type = Type;
				this.Specification = Specification;
			}

			/// <summary>
			/// For templates that have no ID; the ID is then 0.
			/// </summary>
			public CPropertyData(string Name, CScriptObject.EPropertyType Type, string Specification)
				: this(0, Name, Type, Specification) { }
		}

		/// <summary>
		/// Template shared by objects and structs: Properties lists the children in the order the
		/// old format stores them, and Type decides how the root is read.
		/// </summary>
		public class CData
		{
			public string Name;
			public CScriptObject.EPropertyType Type;
			public List<CPropertyData> Properties = new List<CPropertyData>();
			public List<CAttribute> Attributes = new List<CAttribute>();

			public CData(string Name)
			{
				this.Name = Name;
			}

			public class CAttribute
			{
				public List<CValue> Values = new List<CValue>();

				public class CValue
				{
					public string Name;
					public string Value;

					public CValue(string Name, string Value)
					{
						this.Name = Name;
						this.Value = Value;
					}
				}
			}
		}

		public class CScriptObjectData : CData
		{
			public string ID;

			public CScriptObjectData(string Name) : base(Name) { }
		}

		public class CScriptObjectStruct : CData
		{
			public int Uses = 1;

			public CScriptObjectStruct(string Name) : base(Name) { }
		}

		public class CScriptObjectEnum
		{
			public string Name;
			public List<EnumType> Enums = new List<EnumType>();

			/// <summary>
			/// An unknown name throws, so a misspelt state or message can't slip into a file.
			/// </summary>
			public uint GetEnumValue(string Name)
			{
				// Linear search; with duplicate names the first entry wins.
				foreach (EnumType Enum in this.Enums)
					if (Enum.Name == Name)
						return Enum.Value;

				throw new KeyNotFoundException("\"" + Name + "\" is not in the enum " + this.Name + ".");
			}

			public class EnumType
			{
				public uint Value;
				public string Name;

				public EnumType(uint Value, string Name)
				{
					this.Value = Value;
					this.Name = Name;
				}
			}
		}
		#endregion

		#region New version
		public static List<CScriptObject> ReadObjects(Stream Stream)
		{
			// A u32 count, then that many objects; a negative count makes the List constructor
			// throw ArgumentOutOfRangeException.
			int Count = Stream.ReadInt();
			List<CScriptObject> Objects = new List<CScriptObject>(Count);
			for (int i = 0; i < Count; i++)
				Objects.Add(ReadObject(Stream));
			return Objects;
		}

		public static void WriteObjects(Stream Stream, List<CScriptObject> Objects)
		{
			Stream.WriteInt(Objects.Count);
			foreach (CScriptObject Object in Objects)
				WriteObject(Stream, Object);
		}

		private static CScriptObject ReadObject(Stream Stream)
		{
			CScriptObject Object = new CScriptObject();
			Object.Type = Stream.ReadType();
			int Size = Stream.ReadUShort();
			// End is measured from just after the u16 size, so the size covers the ID, the
			// connections and the properties. Example: with the size field ending at offset 6 and
			// a size of 0x30, End is 0x36.
			long End = Stream.Position + Size;

			Object.ID = Stream.ReadUInt();
			int ConnectionCount = Stream.ReadUShort();
			for (int i = 0; i < ConnectionCount; i++)
			{
				uint State = Stream.ReadUInt();
				uint Message = Stream.ReadUInt();
				// Each connection is three u32 values; the third is kept as the target object's
				// ID.
				Object.AddConnection(State, Message, Stream.ReadUInt());
			}

			// Everything left up to End is the property block. Continuing the example, one
			// connection leaves the stream at 0x18 (4 ID + 2 count + 12 connection bytes), so the
			// block is 0x1E bytes.
			byte[] PropertyBlock = Stream.ReadBytes((int)(End - Stream.Position));
			// When a template exists, the block is parsed from its own MemoryStream as a Struct
			// named after the template with RootID, whatever non-UNKNOWN Type the template has, so
			// parsing can't run past End.
			CScriptObjectData Data = GetObjectData(Object.Type);
			// A type without a template keeps its property block as it is.
			if (Data == null || Data.Type == CScriptObject.EPropertyType.UNKNOWN)
				Object.Properties.Add(new CScriptObject.CProperty("Unknown", CScriptObject.EPropertyType.UNKNOWN, RootID, PropertyBlock));
			else
				ReadStruct(new MemoryStream(PropertyBlock), Object.Properties, Data.Name, RootID, CScriptObject.EPropertyType.Struct);

			Object.UpdateName();
			return Object;
		}

		private static void WriteObject(Stream Stream, CScriptObject Object)
		{
			Stream.WriteType(Object.Type);
			// SizeStart marks the u16 size slot that WriteLengthShort fills once the body is
			// written, matching the span ReadObject measures from after the size field to End.
			long SizeStart = Stream.GetLengthStartShort();
			Stream.WriteUInt(Object.ID);
			Stream.WriteUShort((ushort)Object.Connections.Count);
			foreach (CScriptObject.CConnection Connection in Object.Connections)
			{
				Stream.WriteUInt(Connection.State);
				Stream.WriteUInt(Connection.Message);
				// A linked target object's current ID is preferred, so renumbering the target
				// carries through; TargetID is written only when no object is linked.
				Stream.WriteUInt(Connection.TargetObject != null ? Connection.TargetObject.ID : Connection.TargetID);
			}

			int Index = 0;
			// One call from index 0 writes the root and, through recursion, every entry beneath
			// it.
			WriteProperty(Stream, Object.Properties, ref Index);
			Stream.WriteLengthShort(SizeStart);
		}

		/// <summary>
		/// Reads a struct's data (u16 child count, then each child: u32 ID, u16 size, data) into
		/// the flattened list.
		/// </summary>
		private static void ReadStruct(Stream Stream, List<CScriptObject.CProperty> List, string Name, uint ID, CScriptObject.EPropertyType Type)
		{
			int Count = Stream.ReadUShort();
			// The entry holds the direct child count, not all descendants. Example: a root with a
			// Long and a struct holding one child flattens to [root 2, Long, struct 1, child].
			List.Add(new CScriptObject.CProperty(Name, Type, ID, Count));

			for (int i = 0; i < Count; i++)
			{
				uint PropertyID = Stream.ReadUInt();
				int Size = Stream.ReadUShort();
				// Each child is read whole before parsing, so a value or nested struct is confined
				// to its own Size bytes.
				byte[] Bytes = Stream.ReadBytes(Size);

				CPropertyData Data;
				if (!Properties.TryGetValue(PropertyID, out Data) || Data.Type == CScriptObject.EPropertyType.UNKNOWN)
				{
					// Unknown properties keep their bytes and are written back unchanged.
					List.Add(new CScriptObject.CProperty("Unknown", CScriptObject.EPropertyType.UNKNOWN, PropertyID, Bytes));
					continue;
				}

				// Nested structs recurse on their own bytes and append their entries right here,
				// which keeps the depth-first order WriteProperty expects.
				if (IsStruct(Data.Type))
					ReadStruct(new MemoryStream(Bytes), List, Data.Name, PropertyID, Data.Type);
				else
					List.Add(new CScriptObject.CProperty(Data.Name, Data.Type, PropertyID, ReadValue(new MemoryStream(Bytes), Data.Type, Size), Data.Specification));
			}
		}

		/// <summary>
		/// Writes the property at Index: the root as its bare data, every other one with its ID and
		/// size; Index moves past it and its children.
		/// </summary>
		private static void WriteProperty(Stream Stream, List<CScriptObject.CProperty> List, ref int Index)
		{
			// Index is advanced first so that recursive calls continue at the next entry; IsRoot
			// is true only for the entry at list index 0.
			CScriptObject.CProperty Property = List[Index++];
			bool IsRoot = Index == 1;
			// A root stored as one UNKNOWN block, as ReadObject does when there is no template, is
			// written back byte for byte.
			if (IsRoot && Property.Type == CScriptObject.EPropertyType.UNKNOWN)
			{
				Stream.WriteBytes((byte[])Property.Value);
				return;
			}

			long SizeStart = 0;
			// The root has no ID or size of its own, because the object's size in WriteObject
			// already covers it.
			if (!IsRoot)
			{
				Stream.WriteUInt(Property.ID);
				SizeStart = Stream.GetLengthStartShort();
			}

			if (IsStruct(Property.Type))
			{
				// Value holds the child count set by ReadStruct. Each recursive call consumes one
				// child with all its descendants, so after the loop Index is past this struct's
				// whole subtree; a count that disagrees with the list shifts every later property.
				int Count = Convert.ToInt32(Property.Value);
				Stream.WriteUShort((ushort)Count);
				for (int i = 0; i < Count; i++)
					WriteProperty(Stream, List, ref Index);
			}
			else
				WriteValue(Stream, Property.Type, Property.Value);

			if (!IsRoot)
				Stream.WriteLengthShort(SizeStart);
		}
		#endregion

		#region Old version
		/// <summary>
		/// Reads the other (tweak) object of that name: its properties in template order, with no
		/// IDs or sizes.
		/// </summary>
		public static CScriptObject ReadOtherObject_OldVersion(Stream Stream, string Name)
		{
			CScriptObject Object = new CScriptObject();
			CScriptObjectData Data = null;
			// Matches the template's Name, not the dictionary key, and keeps looping, so among
			// duplicate names the last one wins; the name must belong to a template, or Data stays
			// null.
			foreach (CScriptObjectData Other in OtherData.Values)
				if (Other.Name == Name)
					Data = Other;

			// The template's ID becomes the object's type.
			Object.Type = Data.ID;
			ReadStruct_OldVersion(Stream, Object.Properties, Data, Data.Type);
			Object.UpdateName();
			return Object;
		}

		private static void ReadStruct_OldVersion(Stream Stream, List<CScriptObject.CProperty> List, CData Data, CScriptObject.EPropertyType Type)
		{
			// A Struct is preceded by its count, a StructNoCount is not.
			if (Type == CScriptObject.EPropertyType.Struct)
				Stream.ReadUInt();
			// The stored count is discarded; the entry's count is the template's property count,
			// which WriteProperties_OldVersion writes back for a Struct. IDs are 0 because the old
			// format carries none.
			List.Add(new CScriptObject.CProperty(Data.Name, Type, 0, Data.Properties.Count, Data.Name));

			foreach (CPropertyData Property in Data.Properties)
			{
				// Children follow template order. A struct child's Specification names its
				// template in Structs, and an absent name makes the indexer throw
				// KeyNotFoundException. Values are read with Size 0, so a type outside ReadValue's
				// cases consumes no bytes.
				if (IsStruct(Property.Type))
					ReadStruct_OldVersion(Stream, List, Structs[Property.Specification], Property.Type);
				else
					List.Add(new CScriptObject.CProperty(Property.Name, Property.Type, 0, ReadValue(Stream, Property.Type, 0), Property.Specification));
			}
		}

		public static void WriteProperties_OldVersion(Stream Stream, List<CScriptObject.CProperty> Properties)
		{
			// A flat pass in list order is enough because the old format has no IDs or sizes to
			// nest: a Struct contributes its u32 count, a StructNoCount nothing, and every other
			// entry its value.
			foreach (CScriptObject.CProperty Property in Properties)
			{
				if (Property.Type == CScriptObject.EPropertyType.Struct)
					Stream.WriteUInt(Convert.ToUInt32(Property.Value));
				else if (Property.Type != CScriptObject.EPropertyType.StructNoCount)
					WriteValue(Stream, Property.Type, Property.Value);
			}
		}
		#endregion

		#region Values
		private static bool IsStruct(CScriptObject.EPropertyType Type)
		{
			return Type == CScriptObject.EPropertyType.Struct || Type == CScriptObject.EPropertyType.StructNoCount;
		}

		/// <summary>
		/// Size is used only by the default case, which keeps the raw bytes of any type without its
		/// own reader.
		/// </summary>
		private static object ReadValue(Stream Stream, CScriptObject.EPropertyType Type, int Size)
		{
			switch (Type)
			{
				case CScriptObject.EPropertyType.Long: return Stream.ReadInt();
				case CScriptObject.EPropertyType.Float: return Stream.ReadFloat();
				case CScriptObject.EPropertyType.Bool: return Stream.ReadBool();
				case CScriptObject.EPropertyType.String: return Stream.ReadString();
				case CScriptObject.EPropertyType.Vector3f: return Stream.ReadVec(3);
				case CScriptObject.EPropertyType.Color: return Stream.ReadColor();
				case CScriptObject.EPropertyType.File: return Stream.ReadAssetID();
				case CScriptObject.EPropertyType.Enum: return Stream.ReadUInt();
				case CScriptObject.EPropertyType.Sound: return Stream.ReadInt();
				default: return Stream.ReadBytes(Size);
			}
		}

		/// <summary>
		/// Each cast unboxes, so the value must be boxed as exactly the type ReadValue produces for
		/// that property type; a Long holding a uint, for instance, throws InvalidCastException.
		/// Long and Sound both use a signed 32-bit int, while Enum uses an unsigned one.
		/// </summary>
		private static void WriteValue(Stream Stream, CScriptObject.EPropertyType Type, object Value)
		{
			switch (Type)
			{
				case CScriptObject.EPropertyType.Long: Stream.WriteInt((int)Value); break;
				case CScriptObject.EPropertyType.Float: Stream.WriteFloat((float)Value); break;
				case CScriptObject.EPropertyType.Bool: Stream.WriteBool((bool)Value); break;
				case CScriptObject.EPropertyType.String: Stream.WriteString((string)Value); break;
				case CScriptObject.EPropertyType.Vector3f: Stream.WriteVec((float[])Value); break;
				case CScriptObject.EPropertyType.Color: Stream.WriteColor((Color)Value); break;
				case CScriptObject.EPropertyType.File: Stream.WriteAssetID((ulong)Value); break;
				case CScriptObject.EPropertyType.Enum: Stream.WriteUInt((uint)Value); break;
				case CScriptObject.EPropertyType.Sound: Stream.WriteInt((int)Value); break;
				default: Stream.WriteBytes((byte[])Value); break;
			}
		}
		#endregion
	}
}
