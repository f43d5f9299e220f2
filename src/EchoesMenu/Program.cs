/*
 * Entry point that finds an extracted Echoes game folder and passes it to CMain.Start. With no
 * arguments it tests the default folder, then prompts until a valid folder is entered. With
 * arguments, the first is the folder and later ones set options, and any failed check exits after
 * a key press. CheckFolder is the shared test: it opens the tweak file, reads the pak name prefix
 * from it and can confirm the game version from a pak, closing everything afterwards. CSettings
 * holds static paths, IDs, colours and working state used as global settings.
 */
using Retro;
using Retro.Managers;
using Retro.Files;
using Retro.Structures;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace EchoesMenu
{
    class Program
    {
        static void Main(string[] args)
        {
            // These are set before CheckFolder or CMain.Start run.
            CXmlManager.TemplatePath = "EchoesMenu.Templates.";
            CXmlManager.InternalAssembly = System.Reflection.Assembly.GetExecutingAssembly();

            if (args.Length == 0) //No arguments, use interactive mode
            {
                // CSettings.Folder starts as the application's base directory, so that folder is
                // tried before asking.
                if (!CheckFolder())
                {
                    Console.WriteLine("Input the folder path:");

                    // The only way out of this loop is a folder that exists and also passes
                    // CheckFolder.
                    while (true)
                    {
                        string InputFolder = Console.ReadLine();
                        if (!System.IO.Directory.Exists(InputFolder))
                            Console.WriteLine("The given folder could not be found! Try again:");
                        else
                        {
                            CSettings.Folder = Retro.Misc.FixFolder(InputFolder);
                            if (CheckFolder())
                                break;
                            else
                                Console.WriteLine("Could not find the extracted Echoes files in the given folder! Try again:");
                        }
                    }
                }
            }
            else //Arguments Exist
            {
                if (!System.IO.Directory.Exists(args[0]))
                {
                    Console.WriteLine("The specified folder could not be found!");
                    Console.ReadKey(true);
                    return;
                }

                // Options start at index 1. Unknown arguments fall through the switch and are
                // ignored.
                for (int i = 1; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        // Turning this off makes CheckFolder skip the pak version check.
                        case "-e": CSettings.DoExceptions = false; break;
                        case "-b" when i + 1 < args.Length:
                            // "-b" consumes the next argument; a trailing "-b" with nothing after
                            // it is ignored.
                            string Folder = Retro.Misc.FixFolder(args[++i]);
                            // A backup folder that does not exist is ignored, leaving BackupFolder
                            // null.
                            if(System.IO.Directory.Exists(Folder))
                                CSettings.BackupFolder = Folder;
                            break;
                    }
                }

                // The folder is set only after the options are parsed, because CheckFolder reads
                // DoExceptions.
                CSettings.Folder = Retro.Misc.FixFolder(args[0]);

                if (!CheckFolder())
                {
                    Console.WriteLine("Could not find the extracted Echoes files in the specified folder!");
                    Console.ReadKey(true);
                    return;
                }
            }
            try
            {
                CMain.Start(CSettings.Folder);
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occured!");
                Console.WriteLine("Replace the files with the original game's files, and try again.");
                Console.WriteLine("If you still encounter an error, please report it.");
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                // Runs whether Start succeeds or throws, so the game manager is always closed on
                // exit.
                CGameManager.Close();
            }
        }

        /// <summary>
        /// Returns false rather than throwing on any failure. The finally block closes the game
        /// manager and turns area opening back on, even after an early return.
        /// </summary>
        static bool CheckFolder()
        {
            CGameManager.OpenAreas = false;
            // The version is set to Echoes before the tweaks are read, since the tweak reader
            // branches on the version.
            CGameManager.SetVersion(CGameManager.EGameVersion.Echoes);
            try
            {
                if (!System.IO.File.Exists(CSettings.Folder + "Standard.ntwk"))
                    return false;

                CGameManager.OpenTweaks(CSettings.Folder + "Standard.ntwk");
                CScriptObject TweakGame = CGameManager.Tweaks.GetTweakByName("TweakGame");
                // Property index 2 of TweakGame must hold a string. Any other value throws, and
                // the catch turns that into false.
                CSettings.PakPrefix = (string)TweakGame.Properties[2].Value;

                if (CSettings.DoExceptions)
                {
                    string StandardPak = CSettings.Folder + CSettings.PakPrefix + "2.pak";

                    // A missing pak is not a failure; the folder passes on the tweak file alone.
                    if (System.IO.File.Exists(StandardPak))
                    {
                        CAssetManager.OpenPak(StandardPak, true);
                        // Fails only if opening the tweaks or the pak changed the version away
                        // from Echoes.
                        if (CGameManager.GetVersion() != CGameManager.EGameVersion.Echoes)
                            return false;
                    }
                }
                
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                CGameManager.Close();
                CGameManager.OpenAreas = true;
            }
        }

        public static bool Testing = false;
    }

    class CSettings
    {
        public const ulong TextPaneFont = 0x0D940479;
        public const ulong WorldTeleporterFont = 0xB7BBD0B4;

        /// <summary>
        /// Default game folder, tried first in interactive mode.
        /// </summary>
        public static string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Stays null unless "-b" names an existing folder.
        /// </summary>
        public static string BackupFolder = null;
        /// <summary>
        /// Default prefix, replaced by the value read in CheckFolder.
        /// </summary>
        public static string PakPrefix = "Metroid";
        public static string BaseMreaPath = "EchoesMenu.Files.BaseArea.MREA";
        public static string BackgroundTxtrPath = "EchoesMenu.Files.BlackPixel.TXTR";
        public static ulong BackgroundTXTRID;

        public static bool DoExceptions = true;

        public static ulong BaseAssetID = 0x4D4E5500;
        /// <summary>
        /// Static initialisers run in textual order, so BaseAssetID already has its value here.
        /// </summary>
        public static ulong BaseMREAID = BaseAssetID;
        public static uint InstanceID = 0xD50001;
        public static uint MenuExitInstanceID = 0xD55001;
        public static uint MenuLayerInstanceID = 0xD55002;
        public static uint MMUWarpInstanceID = 0xD55003;
        public static uint CameraID;
        public static ulong BaseAreaID = 0x4D4E5400;
        /// <summary>
        /// One more than BaseAreaID. This depends on the field order; declared above BaseAreaID it
        /// would be 1.
        /// </summary>
        public static ulong MenuReplacementStrgID = BaseAreaID + 1;

        //File Data
        public static CScriptObject MainMenu;
        public static CScriptObject WarpWidget;
        public static CScriptObject LoadingPane;

        //Settings
        public static Color OffUnselected = Misc.GetColor(0.5f, 0f, 0f, 1f);
        public static Color OffSelected = Misc.GetColor(1f, 0.1f, 0.1f, 1f);
        public static Color OnUnselected = Misc.GetColor(0f, 0.35f, 0f, 1f);
        public static Color OnSelected = Misc.GetColor(0f, 1f, 0f, 1f);

        //State
        public static List<CWorldModification.World> WorldData = new List<CWorldModification.World>();
        public static List<ulong> WarpStrgIDs = new List<ulong>();
        public static List<CScriptLayer> WarpLayers = new List<CScriptLayer>();

        public static ulong WarpingSTRG;
        public static bool FirstWarpNotSet = true;
        public static ulong NoticeID = 0;
        public static CWorld CurrentWorld;
        public static CArea CurrentArea;
        public static CScriptLayer MMULayer;
        public static CScriptObject EnableMMULayer;
        public static List<string> ReplacementStrings;
        public static CScriptObject CentralAreaTransportWestSLCT = new CScriptObject();

    }
}
