/*
 * Runs the built program through dotnet on a temporary game folder made by
 * TestGame.WriteGameFolder, feeding it standard input and collecting all its output. CheckPatched
 * then reopens each of the five paks with a fresh library state and checks the hub area, the menus
 * and the pak index. The tests cover a plain run, -e (Echo Bot stays on and a world of another
 * version does not stop the run), -b with a backup folder, and the prompt used when no folder is
 * given.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Retro;
using Retro.Files;
using Retro.Managers;
using Retro.Structures;
using Xunit;

namespace EchoesMenu.Tests
{
    /// <summary>
    /// The program run as a child process on a game folder the test builds.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Pak prefix written into TweakGame, so the paks are Game1.pak to Game5.pak.
        /// </summary>
        private const string Prefix = "Game";

        private static string Run(string Input, params string[] Args)
        {
            string Output = RunWithErrors(Input, Args);
            // Any lowercase "error" in the output fails a run that is expected to succeed.
            Assert.DoesNotContain("error", Output);
            return Output;
        }

        private static string RunWithErrors(string Input, params string[] Args)
        {
            ProcessStartInfo Start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            Start.ArgumentList.Add(typeof(CMain).Assembly.Location);
            foreach (string Arg in Args)
                Start.ArgumentList.Add(Arg);
            using (Process Process = Process.Start(Start))
            {
                Process.StandardInput.Write(Input);
                // Closing input lets the program see the end of its answers instead of waiting for
                // more.
                Process.StandardInput.Close();
                // Standard output is read to its end before standard error, and both go into the
                // one string the tests search.
                string Output = Process.StandardOutput.ReadToEnd() + Process.StandardError.ReadToEnd();
                Process.WaitForExit();
                return Output;
            }
        }

        private static string GameFolder()
        {
            string Folder = TestGame.TempFolder();
            TestGame.WriteGameFolder(Folder, Prefix);
            return Folder;
        }

        /// <summary>
        /// Reopens every pak and checks the patch; returns whether the "Echo Bot" layer is on.
        /// </summary>
        private static bool CheckPatched(string Folder)
        {
            bool EchoBot = false;
            for (int i = 1; i <= 5; i++)
            {
                // Setup before each pak, and Close after it, so each pak is checked with nothing
                // else loaded.
                TestGame.Setup();
                CAssetManager.OpenPak(Folder + Prefix + i + ".pak", true);
                CWorld World = CGameManager.Worlds[0];
                // Three areas: the light and dark areas written for each pak, plus the hub found
                // by CSettings.BaseAreaID.
                Assert.Equal(3, World.Areas.Count);
                CArea Hub = World.GetArea(CSettings.BaseAreaID);
                Assert.Equal(new[] { "Default", "MMU" }, Hub.Layers.Select(L => L.Name));

                foreach (CArea Area in World.Areas.Where(A => A != Hub))
                {
                    // The hub's first dock must connect to every other area.
                    Assert.Contains(Hub.Docks[0].Connections, C => C.AreaID == Area.AreaID);
                    Assert.Contains(Area.Layers, L => L.Name == "Menu - Loader");
                    CScriptLayer Menu = Area.GetLayer("Menu - Layer Switch Layer");
                    CStringTable Names = (CStringTable)CStructureManager.OpenStructure(Menu.Assets.Single(D => D.Type == "STRG").AssetID);
                    // Light area IDs end in 0x100 and their first layer after Default is Boss;
                    // dark ones end in 0x200, with Echo Bot first.
                    string LayerName = Area.AreaID % 0x1000 == 0x100 ? "Boss" : "Echo Bot";
                    Assert.Equal(LayerName, Names.GetString(0));
                    // Only the first pak's dark area has this asset ID, so the returned state
                    // comes from that one area.
                    if (Area.AssetID == 0x70E48580)
                        EchoBot = Area.GetLayer("Echo Bot").Active;
                }

                PAK Pak = CAssetManager.GetPak(Prefix + i).Pak;
                // The base MREA and the single asset of the hub's first layer must both be listed
                // in the pak.
                Assert.Contains(CSettings.BaseMREAID, Pak.AssetIndex);
                Assert.Contains(Hub.Layers[0].Assets.Single().AssetID, Pak.AssetIndex);
                CGameManager.Close();
            }
            return EchoBot;
        }

        [Fact]
        public void FolderIsPatched()
        {
            string Folder = GameFolder();
            Run("", Folder);
            // Without -e the Echo Bot layer ends up inactive.
            Assert.False(CheckPatched(Folder));
        }

        [Fact]
        public void NoExceptionsLeavesTheEchoBotLayerOn()
        {
            string Folder = GameFolder();
            Run("", Folder, "-e");
            Assert.True(CheckPatched(Folder));
        }

        [Fact]
        public void NoExceptionsSkipsThePakVersionCheck()
        {
            string Folder = GameFolder();
            // The second pak holds a world of another version.
            byte[] World = TestGame.Save(S => { S.WriteInt(unchecked((int)0xDEAFBABE)); S.WriteInt(0x19); });
            // Pak 2 is replaced by one whose world file holds only the two ints written above.
            TestGame.WritePak(Folder + Prefix + "2.pak", 1, "World", new Dictionary<ulong, (string, byte[])>() { [1] = ("MLVL", World) });

            string Output = RunWithErrors("", Folder, "-e");
            // Pak 1 is saved before the error from pak 2 is reported.
            Assert.Contains("Saving " + Prefix + "1.pak", Output);
            Assert.Contains("An error occured!", Output);
        }

        [Fact]
        public void BackupFolderGetsTheOriginalPaks()
        {
            string Folder = GameFolder(), Backup = TestGame.TempFolder();
            byte[][] Originals = Enumerable.Range(1, 5).Select(i => File.ReadAllBytes(Folder + Prefix + i + ".pak")).ToArray();
            Run("", Folder, "-b", Backup);
            for (int i = 1; i <= 5; i++)
            {
                Assert.Equal(Originals[i - 1], File.ReadAllBytes(Backup + Prefix + i + ".pak"));
                // The patched paks differ from the originals, which the backup holds unchanged.
                Assert.NotEqual(Originals[i - 1], File.ReadAllBytes(Folder + Prefix + i + ".pak"));
            }
        }

        [Fact]
        public void WithoutArgumentsItAsksUntilAFolderHoldsTheGame()
        {
            string Folder = GameFolder();
            // Three answers in turn: a folder that does not exist, an existing empty folder, then
            // the game folder.
            string Output = Run("/no/such/folder\n" + TestGame.TempFolder() + "\n" + Folder + "\n");
            Assert.Contains("The given folder could not be found!", Output);
            Assert.Contains("Could not find the extracted Echoes files in the given folder!", Output);
            Assert.False(CheckPatched(Folder));
        }
    }
}
