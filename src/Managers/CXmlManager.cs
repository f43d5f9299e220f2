/*
 * Loads the script object templates for the current game version from XML, either from files under
 * Templates/ or, when InternalAssembly is set, from that assembly's embedded resources, whose
 * names use dots in place of slashes. The read methods fill shared tables in CScriptObjectManager:
 * property definitions by ID, object definitions by ID, reusable structs, enums and other object
 * definitions. Prime templates use an older nested format, while later games use a format that
 * refers to properties by ID. For those later versions ReadProperties must run before
 * ReadObjectTemplates or ReadOthers, and ReadMasterTemplate must run before ReadObjectTemplates.
 */
using System;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using static Retro.Misc;
using Retro.Structures;

namespace Retro.Managers
{
	public static class CXmlManager
	{
		#region Paths
		/// <summary>
		/// Root of every template lookup, used for the version folders and also for struct template
		/// paths.
		/// </summary>
		public static string TemplatePath = "Templates/";
		private static string PrimePath = "MP1/";
		private static string EchoesPath = "MP2/";
		private static string CorruptionPath = "MP3/";
		private static string ReturnsPath = "Returns/";
		private static string EnumPath = "Enums/";
		private static string OtherPath = "Other/";
		private static string MasterTemplatePath = "MasterTemplate.xml";
		private static string PropertiesPath = "Properties.xml";
		#endregion

		/// <summary>
		/// When null, every read, existence check and folder listing goes to the file system; when
		/// set, all of them go to this assembly's manifest resources.
		/// </summary>
		public static Assembly InternalAssembly = null;

		/// <summary>
		/// Picks the version folder under TemplatePath, so Echoes gives "Templates/MP2/"; any other
		/// value throws.
		/// </summary>
		private static string GetPath()
		{
			switch (CGameManager.GetVersion())
			{
				case CGameManager.EGameVersion.Prime: return TemplatePath + PrimePath;
				case CGameManager.EGameVersion.Echoes: return TemplatePath + EchoesPath;
				case CGameManager.EGameVersion.Corruption: return TemplatePath + CorruptionPath;
				case CGameManager.EGameVersion.Returns: return TemplatePath + ReturnsPath;
			}

			throw new Exception();
		}

		private static XmlReader GetReader(string XmlPath)
		{
			if (InternalAssembly == null)
			{ return XmlReader.Create(XmlPath); }

			//We're using an embedded assembly
			XmlPath = XmlPath.Replace('/', '.');
			return XmlReader.Create(InternalAssembly.GetManifestResourceStream(XmlPath));
		}

		private static bool CheckExistance(string XmlPath)
		{
			if (InternalAssembly == null)
			{ return File.Exists(XmlPath); }

			//We're using an embedded assembly
			XmlPath = XmlPath.Replace('/', '.');
			return (InternalAssembly.GetManifestResourceNames().Contains(XmlPath));
		}

		private static string[] GetAllFiles(string FolderPath)
		{
			// Directory.GetFiles lists only the files directly inside the folder, not those in
			// subfolders.
			if (InternalAssembly == null)
			{ return Directory.GetFiles(FolderPath); }

			//We're using an embedded assembly
			FolderPath = FolderPath.Replace('/', '.');
			string[] Files = InternalAssembly.GetManifestResourceNames();
			List<string> RetFiles = new List<string>();
			foreach (string Resource in Files)
			{
				// A substring match, so any resource whose name contains the dotted folder path is
				// returned, wherever that path appears in the name.
				if (Resource.Contains(FolderPath))
				{ RetFiles.Add(Resource); }
			}
			return RetFiles.ToArray();
		}

		/// <summary>
		/// Replaces the whole property table with the entries from the version's Properties.xml.
		/// Nodes named property become plain entries, and nodes named struct become Struct entries
		/// or, when they carry a template attribute, StructNoCount entries that name the template.
		/// The new-format readers look IDs up in this table, so it has to be filled first.
		/// </summary>
		public static void ReadProperties()
		{
			CScriptObjectManager.Properties = new Dictionary<uint, CScriptObjectManager.CPropertyData>();

			string TemplateFile = GetPath() + PropertiesPath;
			using (XmlReader Reader = GetReader(TemplateFile))
			{
				while (Reader.Read())
				{
					//LEGACY FORMAT CODE
					if (Reader.Name.Equals("property"))
					{
						// The first two characters, such as "0x", are dropped before the hex
						// parse, so "0x0000001A" gives 26; Add throws if an ID appears twice.
						uint ID = UInt32.Parse(Reader.GetAttribute("ID").Substring(2), NumberStyles.HexNumber);
						string PropertyName = Reader.GetAttribute("name");
						string PropertySpecification;
						CScriptObject.EPropertyType PropertyType;
						GetTypeEnum(Reader.GetAttribute("type"), out PropertyType, out PropertySpecification);
						if (PropertyType == CScriptObject.EPropertyType.File)
						{ PropertySpecification = Reader.GetAttribute("ext"); }
						CScriptObjectManager.Properties.Add(ID, new CScriptObjectManager.CPropertyData(ID, PropertyName, PropertyType, PropertySpecification));
						continue;
					}
					else if (Reader.Name.Equals("struct"))
					{
						uint ID = UInt32.Parse(Reader.GetAttribute("ID").Substring(2), NumberStyles.HexNumber);
						string PropertyName = Reader.GetAttribute("name");
						CScriptObject.EPropertyType PropertyType;
						string PropertySpecification = null;
						string Template = Reader.GetAttribute("template");
						if (Template == null)
						{ PropertyType = CScriptObject.EPropertyType.Struct; }
						else
						{
							PropertyType = CScriptObject.EPropertyType.StructNoCount;
							// The template is keyed by its file name without extension. It is read
							// once with the old-format reader, from a path relative to
							// TemplatePath rather than the version folder, and later references
							// only raise Uses.
							PropertySpecification = Path.GetFileNameWithoutExtension(Template);
							CScriptObjectManager.CScriptObjectStruct TempStruct;
							if (!CScriptObjectManager.Structs.TryGetValue(PropertySpecification, out TempStruct))
							{
								TempStruct = new CScriptObjectManager.CScriptObjectStruct(PropertySpecification);
								using (XmlReader StructReader = GetReader(TemplatePath + Template))
								{ ReadObjectProperties_OldFormat(StructReader, TempStruct); }
								CScriptObjectManager.Structs.Add(PropertySpecification, TempStruct);
							}
							else
							{ TempStruct.Uses++; }
						}

						CScriptObjectManager.Properties.Add(ID, new CScriptObjectManager.CPropertyData(ID, PropertyName, PropertyType, PropertySpecification));
						continue;
					}
				}
			}
		}

		/// <summary>
		/// Adds one object entry per object node, keyed by the ID attribute string. The table is
		/// not cleared here, so reading the file twice hits duplicate keys and throws.
		/// </summary>
		public static void ReadMasterTemplate()
		{
			string TemplateFile = GetPath() + MasterTemplatePath;
			using (XmlReader Reader = GetReader(TemplateFile))
			{
				while (Reader.Read())
				{
					if (Reader.Name.Equals("object"))
					{
						CScriptObjectManager.CScriptObjectData Object = new CScriptObjectManager.CScriptObjectData(Reader.GetAttribute("name"));
						Object.ID = Reader.GetAttribute("ID");
						CScriptObjectManager.ObjectData.Add(Object.ID, Object);
					}
				}
			}
		}

		/// <summary>
		/// Reads "&lt;Name&gt;.xml" from the version folder for each object in ObjectData. A
		/// missing file gives the object a single UNKNOWN "No Template" property and an UNKNOWN
		/// type instead of an error.
		/// </summary>
		public static void ReadObjectTemplates()
		{
			foreach (KeyValuePair<string, CScriptObjectManager.CScriptObjectData> Object in CScriptObjectManager.ObjectData)
			{
				string Path = GetPath() + Object.Value.Name + ".xml";
				if (!CheckExistance(Path))
				{
					Object.Value.Properties.Add(new CScriptObjectManager.CPropertyData("No Template", CScriptObject.EPropertyType.UNKNOWN, null));
					Object.Value.Type = CScriptObject.EPropertyType.UNKNOWN;
					continue;
				}


				using (XmlReader Reader = GetReader(Path))
				{
					// Prime uses the nested old format; every other version uses the ID-based new
					// format.
					CGameManager.EGameVersion Ver = CGameManager.GetVersion();
					if (Ver == CGameManager.EGameVersion.Prime)
					{ ReadObjectProperties_OldFormat(Reader, Object.Value); }
					else
					{ ReadObjectProperties_NewFormat(Reader, Object.Value); }
				}
			}
		}

		/// <summary>
		/// Reads properties, structs and attribs into Data until the reader ends or reaches a
		/// closing tag named Data.Name, struct or array. This lets an inline struct be read
		/// recursively on the same reader and return just after its own closing tag. Node names are
		/// compared case-insensitively. Data ends up as Struct if any count node was seen,
		/// otherwise as StructNoCount.
		/// </summary>
		private static void ReadObjectProperties_OldFormat(XmlReader Reader, CScriptObjectManager.CData Data)
		{
			//Read Object Properties Specific to both MP1,2,3
			bool HasSize = false;

			//Read the file.
			while (Reader.Read())
			{
				if (Reader.NodeType == XmlNodeType.EndElement && (new string[] { Data.Name, "struct", "array" }).Contains(Reader.Name))
				{ break; }

				//LEGACY FORMAT CODE
				if (Reader.Name.ToLower().Equals("count"))
				{
					Data.Type = CScriptObject.EPropertyType.Struct;
					HasSize = true;
				}
				else if (Reader.Name.ToLower().Equals("property"))
				{
					string PropertyName = Reader.GetAttribute("name");

					string PropertySpecification;
					CScriptObject.EPropertyType PropertyType;
					GetTypeEnum(Reader.GetAttribute("type"), out PropertyType, out PropertySpecification);
					if (PropertyType == CScriptObject.EPropertyType.File)
					{ PropertySpecification = Reader.GetAttribute("ext"); }

					Data.Properties.Add(new CScriptObjectManager.CPropertyData(PropertyName, PropertyType, PropertySpecification));
					continue;
				}
				else if (Reader.Name.ToLower().Equals("struct"))
				{
					//Check if the struct is from a template
					string Template = Reader.GetAttribute("template");

					if (Template != null)
					{
						string TemplateName = Path.GetFileNameWithoutExtension(Template);
						CScriptObjectManager.CScriptObjectStruct TempStruct;
						// Shares the Structs cache with ReadProperties, so a template file is
						// parsed only once however many places refer to it.
						if (!CScriptObjectManager.Structs.TryGetValue(TemplateName, out TempStruct))
						{
							//Read struct data.
							TempStruct = new CScriptObjectManager.CScriptObjectStruct(TemplateName);
							using (XmlReader StructReader = GetReader(TemplatePath + Template))
							{ ReadObjectProperties_OldFormat(StructReader, TempStruct); }

							//Add struct to our list of structs
							CScriptObjectManager.Structs.Add(TemplateName, TempStruct);
						}
						else
						{ TempStruct.Uses++; }

						// The property takes the struct's Type, Struct or StructNoCount as decided
						// by its count node, and names the struct as its specification.
						Data.Properties.Add(new CScriptObjectManager.CPropertyData(Reader.GetAttribute("name"), TempStruct.Type, TempStruct.Name));
					}
					else
					{
						//Create struct
						string Name = Reader.GetAttribute("name");
						CScriptObjectManager.CScriptObjectStruct TempStruct = new CScriptObjectManager.CScriptObjectStruct(Name);

						//Read struct data.
						ReadObjectProperties_OldFormat(Reader, TempStruct);

						Data.Properties.Add(new CScriptObjectManager.CPropertyData(TempStruct.Name, TempStruct.Type, TempStruct.Name));

						//Add struct to our list of structs
						if (CScriptObjectManager.Structs.ContainsKey(Name))
						{ CScriptObjectManager.Structs[Name].Uses++; }
						else
						{ CScriptObjectManager.Structs.Add(Name, TempStruct); }
					}
					continue;
				}
				//LEGACY FORMAT CODE - END
				else if (Reader.Name.ToLower().Equals("attrib"))
				{
					CScriptObjectManager.CData.CAttribute Attrib = new CScriptObjectManager.CData.CAttribute();
					// Each XML attribute becomes a name/value pair; MoveToAttribute leaves the
					// reader on an attribute, and the next Read moves on from it.
					for (int i = 0; i < Reader.AttributeCount; i++)
					{
						Reader.MoveToAttribute(i);
						Attrib.Values.Add(new CScriptObjectManager.CData.CAttribute.CValue(Reader.Name, Reader.Value));
					}
					Data.Attributes.Add(Attrib);
				}
			}

			if (!HasSize)
			{ Data.Type = CScriptObject.EPropertyType.StructNoCount; }
		}

		/// <summary>
		/// Ties the object to the shared table from ReadProperties: first a root count entry under
		/// ID 0xFFFFFFFF, then each property element by ID, then each struct element as a copy
		/// carrying its own count. Property elements add the shared CPropertyData object itself, so
		/// the same instance appears in every object that uses that ID. An ID missing from
		/// Properties throws KeyNotFoundException.
		/// </summary>
		private static void ReadObjectProperties_NewFormat(XmlReader Reader, CScriptObjectManager.CData Data)
		{
			//This section instantly reads to the first count element, to explode the template if it's master.
			Reader.ReadToFollowing("count");
			// Each object gets its own copy of the shared root entry, holding its name and count.
			CScriptObjectManager.CPropertyData CountProperty = new CScriptObjectManager.CPropertyData(0xFFFFFFFF, null, CScriptObjectManager.Properties[0xFFFFFFFF].Type, null);
			CountProperty.Name = Data.Name;
			// Takes the count element's text and leaves the reader past its end tag.
			CountProperty.Specification = Reader.ReadElementContentAsString();
			Data.Properties.Add(CountProperty);

			//Read template data based on format
			/* NEW FORMAT - SPECS FOLDER */
			while (Reader.Read())
			{
				// Only start elements matter here; end tags, text and whitespace are skipped.
				if (Reader.NodeType != XmlNodeType.Element) { continue; }
				switch (Reader.Name)
				{
					case "property":
						{
							uint PropertyID = UInt32.Parse(Reader.GetAttribute("ID").Substring(2), NumberStyles.HexNumber);
							Data.Properties.Add(CScriptObjectManager.Properties[PropertyID]);
							break;
						}
					case "struct":
						{
							uint StructID = UInt32.Parse(Reader.GetAttribute("ID").Substring(2), NumberStyles.HexNumber);
							CScriptObjectManager.CPropertyData Shared = CScriptObjectManager.Properties[StructID];
							// The struct's count text goes on a copy of the shared entry, so each
							// use of the struct keeps its own count.
							CScriptObjectManager.CPropertyData StructProperty = new CScriptObjectManager.CPropertyData(StructID, Shared.Name, Shared.Type, null);
							// Takes the next count element in the document after the struct tag,
							// which is expected to be the struct's own count.
							Reader.ReadToFollowing("count");
							StructProperty.Specification = Reader.ReadElementContentAsString();
							Data.Properties.Add(StructProperty);
							break;
						}
					case "attrib":
						{
							CScriptObjectManager.CData.CAttribute Attrib = new CScriptObjectManager.CData.CAttribute();
							for (int i = 0; i < Reader.AttributeCount; i++)
							{
								Reader.MoveToAttribute(i);
								Attrib.Values.Add(new CScriptObjectManager.CData.CAttribute.CValue(Reader.Name, Reader.Value));
							}
							Data.Attributes.Add(Attrib);
							break;
						}
				}
			}
			/* NEW FORMAT - SPECS FOLDER - END */
		}

		/// <summary>
		/// Maps a template type name case-insensitively, matching whole names. The exception is
		/// enum, which matches any type containing "enum" and takes the third colon-separated field
		/// as its specification, so "enum:a:Name" gives "Name"; fewer than three fields throws.
		/// Unmatched names give UNKNOWN with a null specification.
		/// </summary>
		private static void GetTypeEnum(string type, out CScriptObject.EPropertyType PropertyType, out string PropertySpecification)
		{
			PropertySpecification = null;
			if (type.ToLower().Equals("struct")) { PropertyType = CScriptObject.EPropertyType.Struct; }
			else if (type.ToLower().Equals("long")) { PropertyType = CScriptObject.EPropertyType.Long; }
			else if (type.ToLower().Equals("float")) { PropertyType = CScriptObject.EPropertyType.Float; }
			else if (type.ToLower().Equals("vector3f")) { PropertyType = CScriptObject.EPropertyType.Vector3f; }
			else if (type.ToLower().Equals("bool")) { PropertyType = CScriptObject.EPropertyType.Bool; }
			else if (type.ToLower().Equals("string")) { PropertyType = CScriptObject.EPropertyType.String; }
			else if (type.ToLower().Equals("color")) { PropertyType = CScriptObject.EPropertyType.Color; }
			else if (type.ToLower().Equals("file")) { PropertyType = CScriptObject.EPropertyType.File; }
			else if (type.ToLower().Equals("sound")) { PropertyType = CScriptObject.EPropertyType.Sound; }
			else if (type.ToLower().Contains("enum"))
			{
				PropertyType = CScriptObject.EPropertyType.Enum;
				PropertySpecification = type.Split(':')[2];
			}
			else { PropertyType = CScriptObject.EPropertyType.UNKNOWN; }
		}

		/// <summary>
		/// Adds one enum per file in the version's Enums folder, keyed by the enum's name; two
		/// files with the same root name make Add throw.
		/// </summary>
		public static void ReadEnums()
		{
			string[] Files = GetAllFiles(GetPath() + EnumPath);
			foreach (string Path in Files)
			{
				CScriptObjectManager.CScriptObjectEnum e = ReadEnumFromFile(Path);
				CScriptObjectManager.EnumList.Add(e.Name, e);
			}
		}

		private static CScriptObjectManager.CScriptObjectEnum ReadEnumFromFile(string path)
		{
			CScriptObjectManager.CScriptObjectEnum e = new CScriptObjectManager.CScriptObjectEnum();
			using (XmlReader Reader = GetReader(path))
			{
				//Read the root node.
				Reader.Read(); Reader.Read(); Reader.Read();
				e.Name = Reader.Name;
				while (Reader.Read())
				{
					if (Reader.Name.Equals("enumerator"))
					{ e.Enums.Add(new CScriptObjectManager.CScriptObjectEnum.EnumType(UInt32.Parse(Reader.GetAttribute("value").Split('x')[1], NumberStyles.HexNumber), Reader.GetAttribute("name"))); }
				}
			}
			return e;
		}

		/// <summary>
		/// Does for the Other folder what ReadMasterTemplate and ReadObjectTemplates do for the
		/// version folder, filling OtherData. Unlike ReadObjectTemplates it does not check that
		/// each object file exists first, so a missing file makes GetReader throw.
		/// </summary>
		public static void ReadOthers()
		{
			string OtherFolder = GetPath() + OtherPath;
			string TemplateFile = OtherFolder + MasterTemplatePath;
			using (XmlReader Reader = GetReader(TemplateFile))
			{
				while (Reader.Read())
				{
					if (Reader.Name.Equals("object"))
					{
						CScriptObjectManager.CScriptObjectData Object = new CScriptObjectManager.CScriptObjectData(Reader.GetAttribute("name"));
						Object.ID = Reader.GetAttribute("ID");
						CScriptObjectManager.OtherData.Add(Object.ID, Object);
					}
				}
			}

			foreach (KeyValuePair<string, CScriptObjectManager.CScriptObjectData> Object in CScriptObjectManager.OtherData)
			{
				using (XmlReader Reader = GetReader(OtherFolder + Object.Value.Name + ".xml"))
				{
					if (CGameManager.GetVersion() == CGameManager.EGameVersion.Prime)
					{ ReadObjectProperties_OldFormat(Reader, Object.Value); }
					else
					{ ReadObjectProperties_NewFormat(Reader, Object.Value); }
				}
			}
		}
	}
}
