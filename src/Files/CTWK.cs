/*
 * Reads and writes the game's tweak objects in the layout used by the current game version. For
 * Prime the tweaks are separate files inside a pak opened through CAssetManager, with one object
 * per main file. Writing saves each tweak back into that pak and then saves the pak itself. Other
 * versions use a single file with a 4-character type, a version byte and a block of objects
 * handled by CScriptObjectManager.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Retro;
using Retro.Managers;
using Retro.Structures;

namespace Retro.Files
{
    class CTWK
    {
        public static List<CScriptObject> ReadAllTweaks(string Path)
        {
            if(CGameManager.GetVersion() == CGameManager.EGameVersion.Prime)
            {
                return ReadTweaks_Old(Path);
            }
            else
            {
                return ReadTweaks_New(Path);
            }
        }

        /// <summary>
        /// The pak is looked up by the tweak file's name without its extension. Each main file
        /// becomes one object, and the object takes its name and its ID, narrowed to 32 bits, from
        /// the pak entry.
        /// </summary>
        private static List<CScriptObject> ReadTweaks_Old(string TweakPath)
        {
            CAssetManager.OpenPak(TweakPath, false);
            PAK Pak = CAssetManager.GetPak(Path.GetFileNameWithoutExtension(TweakPath)).Pak;

            List<CScriptObject> List = new List<CScriptObject>();

            foreach(var _File in Pak.MainFiles)
            {
                using (MemoryStream Stream = new MemoryStream(Pak.GetFile(_File.ID)))
                {
                    CScriptObject Script = CScriptObjectManager.ReadOtherObject_OldVersion(Stream, _File.Name);
                    Script.Name = _File.Name;
                    Script.ID = (uint)_File.ID;
                    List.Add(Script);
                }
            }

            return List;
        }

        private static List<CScriptObject> ReadTweaks_New(string Path)
        {
            using(FileStream Stream = new FileStream(Path, FileMode.Open))
            {
                // The 4-character type is read and discarded without being checked.
                Stream.ReadType();
                Stream.ReadAByte(); //Version
                return CScriptObjectManager.ReadObjects(Stream);
            }
        }

        public static void WriteTweaks(List<CScriptObject> Tweaks, string Path)
        {
            if(CGameManager.GetVersion() == CGameManager.EGameVersion.Prime)
            {
                WriteTweaks_Old(Tweaks, Path);
            }
            else
            {
                WriteTweaks_New(Tweaks, Path);
            }
        }

        /// <summary>
        /// Relies on the pak opened under the same name by ReadTweaks_Old. Each tweak is padded to
        /// 32 bytes with 0xFF and saved under its own ID, and the pak is saved once after all of
        /// them.
        /// </summary>
        private static void WriteTweaks_Old(List<CScriptObject> Tweaks, string TweakPath)
        {
            foreach(CScriptObject Tweak in Tweaks)
            {
                MemoryStream Stream = new MemoryStream();
                CScriptObjectManager.WriteProperties_OldVersion(Stream, Tweak.Properties);
                Stream.WritePadding(32, 0xFF);

                CAssetManager.SaveFile(Stream.ToArray(), Tweak.ID, "CTWK", false);
            }
            CAssetManager.SavePak(Path.GetFileNameWithoutExtension(TweakPath));
        }

        private static void WriteTweaks_New(List<CScriptObject> Tweaks, string Path)
        {

            // FileMode.Create truncates an existing file, so the output fully replaces it.
            using(FileStream Stream = new FileStream(Path, FileMode.Create))
            {
                #region FileHeader
                Stream.WriteType("NTWK");
                Stream.WriteAByte(0x1); 
                #endregion

                CScriptObjectManager.WriteObjects(Stream, Tweaks);
                // The file ends zero-padded to a multiple of 32 bytes.
                Stream.WritePadding(32, 0);

            }
        }
    }
}
