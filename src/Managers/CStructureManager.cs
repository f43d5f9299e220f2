/*
 * Caches opened structures by asset ID so each asset is parsed once and later requests get the
 * same object. OpenStructure turns the asset's four-letter type into an EStructureType, builds the
 * matching structure class and stores it with an open count. GetStructure only looks in the cache,
 * and AddStructure inserts or replaces an entry and registers it with the asset manager. Close
 * shuts every closable structure, empties the cache and puts back the structures that cannot be
 * closed.
 */
using Retro;
using Retro.Structures;
using static Retro.Misc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Retro.Managers
{
	public static class CStructureManager
	{
		/// <summary>
		/// Keyed by asset ID; holds only structures that finished opening or were given to
		/// AddStructure.
		/// </summary>
		private static Dictionary<ulong, COpenStructure> OpenStructures = new Dictionary<ulong, COpenStructure>();

		private class COpenStructure
		{
			public CStructure Structure;
			public ulong AssetID;
			public EStructureType Type;
			/// <summary>
			/// Starts at 1 on the first open and rises by one for each later OpenStructure call
			/// with the same ID.
			/// </summary>
			public int InstanceCount;
		}

		public enum EStructureType : uint
		{
			AiFiniteStateMachine = 0x4146534D,
			AudioGroup = 0x41475343,
			AnimationCharacterSet = 0x414E4353,
			Animation = 0x414E494D,
			AudioTable = 0x4154424C,
			Skeleton = 0x43494E46,
			Model = 0x434D444C,
			CollisionResponse = 0x43525343,
			SkinBinding = 0x43534B52,
			Midi = 0x43534E47,
			Tweak = 0x4354574B,
			Collision = 0x44434C4E,
			DependencyGroup = 0x44475250,
			Decal = 0x44505343,
			Data = 0x44554D42,
			ElectricParticle = 0x454C5343,
			AnimationPOIData = 0x45564E54,
			Font = 0x464F4E54,
			GuiFrame = 0x46524D45,
			HintSystemManager = 0x48494E54,
			MapArea = 0x4D415041,
			MapWorld = 0x4D415057,
			MapUniverse = 0x4D415055,
			World = 0x4D4C564C,
			Area = 0x4D524541,
			Particle = 0x50415254,
			Pathfinding = 0x50415448,
			SaveWorld = 0x53415657,
			ScannableObjectInfo = 0x5343414E,
			StringTable = 0x53545247,
			SwooshParticle = 0x53574843,
			Texture = 0x54585452,
			WeaponProjectile = 0x57505343
		}

		/// <summary>
		/// Packs the first four characters into one value, keeping only each char's low byte;
		/// reversing before ToUInt32 on a little-endian machine puts the first letter in the top
		/// byte, so "ABCD" becomes 0x41424344. A string shorter than four characters throws, and
		/// extra characters are ignored.
		/// </summary>
		public static EStructureType GetStructureEnum(string Type)
		{
			char[] LetterArray = Type.ToCharArray();
			byte[] ByteArray = new byte[4];
			for (int i = 0; i < 4; i++)
			{ ByteArray[i] = BitConverter.GetBytes(LetterArray[i])[0]; }
			return (EStructureType)BitConverter.ToUInt32(ByteArray.Reverse().ToArray(), 0);
		}

		public static CStructure OpenStructure(ulong AssetID)
		{
			// Both the 32-bit and 64-bit all-ones IDs mean no asset and give null before any type
			// lookup is made.
			if (AssetID == 0xFFFFFFFF || AssetID == 0xFFFFFFFFFFFFFFFF) { return null; } //nulled structures

			string Type = CAssetManager.GetFileType(AssetID);
			return OpenStructure(AssetID, Type);
		}

		public static CStructure OpenStructure(ulong AssetID, string Type)
		{
			if (AssetID == 0xFFFFFFFF || AssetID == 0xFFFFFFFFFFFFFFFF) { return null; } //nulled structures

			//Is this structure opened already?
			COpenStructure OpenStructure;
			// A cached hit returns the same instance, so every caller shares it and sees the
			// others' edits.
			if (OpenStructures.TryGetValue(AssetID, out OpenStructure))
			{ OpenStructure.InstanceCount++; return OpenStructure.Structure; }

			OpenStructure = new COpenStructure();
			OpenStructure.AssetID = AssetID;
			OpenStructure.Type = GetStructureEnum(Type); //Get Structure Enum
			OpenStructure.InstanceCount++;

			try
			{
				//Open the structure!
				switch (OpenStructure.Type)
				{
					case EStructureType.AiFiniteStateMachine: OpenStructure.Structure = new CAiFiniteStateMachine(AssetID); break;
					case EStructureType.AudioGroup: OpenStructure.Structure = new CAudioGroup(AssetID); break;
					case EStructureType.AnimationCharacterSet: OpenStructure.Structure = new CAnimationCharacterSet(AssetID); break;
					case EStructureType.Animation: OpenStructure.Structure = new CAnimation(AssetID); break;
					case EStructureType.AudioTable: OpenStructure.Structure = new CAudioTable(AssetID); break;
					case EStructureType.Skeleton: OpenStructure.Structure = new CSkeleton(AssetID); break;
					case EStructureType.Model: OpenStructure.Structure = new CModel(AssetID); break;
					case EStructureType.CollisionResponse: OpenStructure.Structure = new CCollisionResponse(AssetID); break;
					case EStructureType.SkinBinding: OpenStructure.Structure = new CSkinBinding(AssetID); break;
					case EStructureType.Midi: OpenStructure.Structure = new CMidi(AssetID); break;
					// Returns before the entry is stored, so the ID stays uncached and each later
					// call builds a new entry and returns null again.
					case EStructureType.Tweak: return null; //Unsupported
					case EStructureType.Collision: OpenStructure.Structure = new CCollision(AssetID); break;
					case EStructureType.DependencyGroup: OpenStructure.Structure = new CDependencyGroup(AssetID); break;
					case EStructureType.Decal: OpenStructure.Structure = new CDecal(AssetID); break;
					case EStructureType.Data: OpenStructure.Structure = new CData(AssetID); break;
					case EStructureType.ElectricParticle: OpenStructure.Structure = new CElectricParticle(AssetID);  break;
					case EStructureType.AnimationPOIData: OpenStructure.Structure = new CAnimationPOIData(AssetID); break;
					case EStructureType.Font: OpenStructure.Structure = new CFont(AssetID); break;
					case EStructureType.GuiFrame: OpenStructure.Structure = new CGuiFrame(AssetID); break;
					case EStructureType.HintSystemManager: OpenStructure.Structure = new CHintSystemManager(AssetID); break;
					case EStructureType.MapArea: OpenStructure.Structure = new CMapArea(AssetID); break;
					case EStructureType.MapWorld: OpenStructure.Structure = new CMapWorld(AssetID); break;
					case EStructureType.MapUniverse: OpenStructure.Structure = new CMapUniverse(AssetID); break;
					case EStructureType.World: OpenStructure.Structure = new CWorld(AssetID); break;
					case EStructureType.Area: OpenStructure.Structure = new CArea(AssetID); break;
					case EStructureType.Particle: OpenStructure.Structure = new CParticle(AssetID); break;
					case EStructureType.Pathfinding: OpenStructure.Structure = new CPathfinding(AssetID); break;
					case EStructureType.SaveWorld: OpenStructure.Structure = new CSaveWorld(AssetID); break;
					case EStructureType.ScannableObjectInfo: OpenStructure.Structure = new CScannableObjectInfo(AssetID); break;
					case EStructureType.StringTable: OpenStructure.Structure = new CStringTable(AssetID); break;
					case EStructureType.SwooshParticle: OpenStructure.Structure = new CSwooshParticle(AssetID); break;
					case EStructureType.Texture: OpenStructure.Structure = new CTexture(AssetID); break;
					case EStructureType.WeaponProjectile: OpenStructure.Structure = new CWeaponProjectile(AssetID); break;
					// Unknown type codes are likewise left out of the cache and give null.
					default: return null; //UNKNOWN
				}
			}
			catch (UnsupportedVersionException)
			{
				// A structure whose class throws UnsupportedVersionException is kept as a plain
				// CStructure, so it is still cached and returned, only without type-specific
				// parsing.
				OpenStructure.Structure = new CStructure(AssetID);
			}

			// Stored only after construction finishes, so any other exception from a constructor
			// leaves no entry behind.
			OpenStructures.Add(AssetID, OpenStructure);

			return OpenStructure.Structure;
		}

		public static CStructure GetStructure(ulong AssetID)
		{
			COpenStructure OpenStructure;
			if (OpenStructures.TryGetValue(AssetID, out OpenStructure))
			{ return OpenStructure.Structure; }
			return null;
		}

		/// <summary>
		/// Inserts or replaces the cache entry for the structure's ID with a count of 1, then
		/// records the structure with CAssetManager under StructureSource using its Type string.
		/// That string needs at least four characters for GetStructureEnum.
		/// </summary>
		public static void AddStructure(CStructure Structure)
		{
			COpenStructure OpenStructure = new COpenStructure();
			OpenStructure.Structure = Structure;
			OpenStructure.AssetID = Structure.AssetID;
			OpenStructure.Type = GetStructureEnum(Structure.Type);
			OpenStructure.InstanceCount = 1;

			//Chances are it won't be there because we can add streamed assets no problem, 
			//but if it is we need to overwrite it.
			if (!OpenStructures.ContainsKey(OpenStructure.AssetID))
			{
				OpenStructures.Add(OpenStructure.AssetID, OpenStructure);
			}
			else
			{ OpenStructures[OpenStructure.AssetID] = OpenStructure; }
			CAssetManager.SetAssetInfo(Structure.AssetID, CAssetManager.StructureSource, false, Structure.Type, 0);
		}

		/// <summary>
		/// A null structure maps to the all-ones ID that fits the current AssetIDLength, for
		/// example 0xFFFFFFFF when IDs are Four bytes long; otherwise the structure's own ID is
		/// returned.
		/// </summary>
		public static ulong GetAssetID(CStructure Structure)
		{
			if (Structure == null)
			{
				if (CAssetManager.AssetIDLength == CAssetManager.EAssetIDLength.Four)
				{ return 0xFFFFFFFF; }
				else if (CAssetManager.AssetIDLength == CAssetManager.EAssetIDLength.Eight)
				{ return 0xFFFFFFFFFFFFFFFF; }
			}

			return Structure.AssetID;
		}

		/// <summary>
		/// Structures whose CanClose is set are closed and dropped. The others are collected and
		/// re-added through AddStructure after the dictionary is replaced, so they survive with a
		/// fresh count of 1 and are registered again with the asset manager.
		/// </summary>
		public static void Close() // New to adhear to the C# system of opening and closing streams.
		{
			//Don't close custom structures.
			List<CStructure> StreamedStructures = new List<CStructure>();
			foreach (KeyValuePair<ulong, COpenStructure> Pair in OpenStructures)
			{
				if (Pair.Value.Structure != null && Pair.Value.Structure.CanClose)
				{
					Pair.Value.Structure.Close();
					continue;
				}

				if (!Pair.Value.Structure.CanClose)
				{
					StreamedStructures.Add(Pair.Value.Structure);
				}
			}
			OpenStructures.Clear();
			OpenStructures = null;
			OpenStructures = new Dictionary<ulong, COpenStructure>();
			foreach (CStructure Structure in StreamedStructures)
			{	AddStructure(Structure);	}
		}
	}
}
