/*
 * Holds the process-wide state for the opened game: its version, the worlds opened so far, the
 * tweaks and the language list. SetVersion turns one version choice into the asset ID length,
 * script object format and compressor used elsewhere, then runs script object setup, so it should
 * be called before worlds are opened or templates read. OpenWorld loads a world through the
 * structure cache. Close and SaveAndClose clear this state, then shut the asset manager and after
 * it the structure manager.
 */
using System;
using System.Collections.Generic;
using static Retro.Misc;
using Retro.Files;
using static Retro.Files.MLVL;
using Retro.Structures;
using Retro.Compression;

namespace Retro.Managers
{
	public static class CGameManager
	{
		//Opened Game info
		public enum EGameVersion
		{
			Prime = 0,
			Echoes = 1,
			Corruption = 2,
			Returns = 3
		}
		/// <summary>
		/// Set only through SetVersion; until then it holds Prime, the enum's zero value.
		/// </summary>
		private static EGameVersion GameVersion;
		public static Boolean OpenAreas = true;
		public static Boolean CompressAreas = true;

		//Worlds
		public static List<CWorld> Worlds = new List<CWorld>();

		//Tweaks
		public static CTweaks Tweaks = null;

		//Languages for string tables
		public static string[] Languages = null;
		public static string Language = "ENGL";

		public static void SetLanguages(string[] Languages)
		{ CGameManager.Languages = Languages; }

		public static void OpenWorld(UInt64 AssetID, string Name)
		{
			// The cast requires the asset to open as a World; a structure of any other type makes
			// it throw InvalidCastException.
			CWorld World = (CWorld)CStructureManager.OpenStructure(AssetID);
			World.PakName = Name;
			Worlds.Add(World);
		}

		public static void Close()
		{
			Worlds.Clear();
			Tweaks = null;

			CAssetManager.Close();
			CStructureManager.Close();
		}

		public static void SaveAndClose()
		{
			// Tweaks are dropped here without SaveTweaks being called, so callers that want tweak
			// changes kept must call SaveTweaks first.
			Worlds.Clear();
			Tweaks = null;

			CAssetManager.SaveAndClose();
			CStructureManager.Close();
		}

		public static void OpenTweaks(string TweakPath)
		{ Tweaks = new CTweaks(TweakPath); }

		public static void SaveTweaks()
		{ if (Tweaks != null) { Tweaks.Save(); } }

		public static EGameVersion GetVersion()
		{ return GameVersion; }

		#region SetVersion
		/// <summary>
		/// Maps the world file's version enum onto EGameVersion; a value with no case here leaves
		/// every setting untouched.
		/// </summary>
		public static void SetVersion(EVersion Version)
		{
			switch (Version)
			{
				case EVersion.Prime:
					SetVersion(EGameVersion.Prime);
					break;
				case EVersion.Echoes:
					SetVersion(EGameVersion.Echoes);
					break;
				case EVersion.Corruption:
					SetVersion(EGameVersion.Corruption);
					break;
				case EVersion.Returns:
					SetVersion(EGameVersion.Returns);
					break;
			}
		}

		public static void SetVersion(EGameVersion Version)
		{
			GameVersion = Version;
			switch (Version)
			{
				case EGameVersion.Prime:
					CAssetManager.AssetIDLength = CAssetManager.EAssetIDLength.Four;
					CScriptObjectManager.Version = CScriptObjectManager.EScriptObjectVersion.Old;
					Compression.Compression.SetCompressor(Compression.Compression.ECompressionType.ZLIB);
					break;
				case EGameVersion.Echoes:
					CAssetManager.AssetIDLength = CAssetManager.EAssetIDLength.Four;
					CScriptObjectManager.Version = CScriptObjectManager.EScriptObjectVersion.New;
					Compression.Compression.SetCompressor(Compression.Compression.ECompressionType.LZO);
					break;
				case EGameVersion.Corruption:
					CAssetManager.AssetIDLength = CAssetManager.EAssetIDLength.Eight;
					CScriptObjectManager.Version = CScriptObjectManager.EScriptObjectVersion.New;
					Compression.Compression.SetCompressor(Compression.Compression.ECompressionType.LZO);
					break;
				case EGameVersion.Returns:
					CAssetManager.AssetIDLength = CAssetManager.EAssetIDLength.Eight;
					CScriptObjectManager.Version = CScriptObjectManager.EScriptObjectVersion.New;
					Compression.Compression.SetCompressor(Compression.Compression.ECompressionType.ZLIB);
					break;
			}
			// Runs last, after GameVersion, the asset ID length, the script object version and the
			// compressor are all assigned, so Setup sees the new version.
			CScriptObjectManager.Setup();
		}
		#endregion
	}
}
