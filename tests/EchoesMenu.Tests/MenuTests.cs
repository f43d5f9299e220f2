/*
 * Tests for the menu builders: CMisc.Connect routing a link through a new relay,
 * CMenuCreation.CreateAreaMenu wiring a menu with an entry per layer, and CMenuInstances handing
 * out instance IDs. Message and State turn names into values from the loaded enum tables, so the
 * assertions compare against those tables rather than fixed numbers.
 */
using System.Collections.Generic;
using System.Linq;
using Retro.Managers;
using Retro.Structures;
using Xunit;

namespace EchoesMenu.Tests
{
    public class MenuTests
    {
        private static uint Message(string Name) => CScriptObjectManager.EnumList["ScriptObjectMessage"].GetEnumValue(Name);
        private static uint State(string Name) => CScriptObjectManager.EnumList["ScriptObjectState"].GetEnumValue(Name);

        [Fact]
        public void ConnectSendsTheMessageThroughARelayInTheLayer()
        {
            TestGame.Setup();
            CScriptObject Sender = TestGame.Object("RELY", 1), Controller = TestGame.Object("SLCT", 2), Switch = TestGame.Object("SWCH", 3);
            // This gives Controller one foreign connection, the link that Connect rewires.
            Sender.AddConnection("Zero", "Increment", Controller);
            CScriptLayer Layer = new CScriptLayer();

            CMisc.Connect(Layer, Controller.ForeignConnections[0], Switch, Message("Open"));

            // Connect puts exactly one new relay in the layer; Sender sends it SetToZero under the
            // original state, and the relay sends Open to Switch on Zero.
            CScriptObject Relay = Assert.Single(Layer.Instances);
            CScriptObject.CConnection ToRelay = Sender.Connections.Single(C => C.TargetObject == Relay);
            Assert.Equal((State("Zero"), Message("SetToZero")), (ToRelay.State, ToRelay.Message));
            CScriptObject.CConnection ToSwitch = Assert.Single(Relay.Connections);
            Assert.Equal((State("Zero"), Message("Open"), Switch), (ToSwitch.State, ToSwitch.Message, ToSwitch.TargetObject));
        }

        [Fact]
        public void AreaMenuHasItsStringTableAndAnEntryPerLayer()
        {
            TestGame.Setup();
            // Asset ID 0x10, area ID 0x20: a Default layer plus layers A, B and C, with B
            // inactive.
            CSettings.CurrentArea = TestGame.Area(0x10, 0x20, ("Default", true, new CScriptObject[0]), ("A", true, new CScriptObject[0]), ("B", false, new CScriptObject[0]), ("C", true, new CScriptObject[0]));
            List<string> Names = new List<string>() { "A", "B", "C" };
            // One layer controller for each of layers 1 to 3 of area 0x20, in the same order as
            // Names.
            List<CScriptObject> Controllers = Enumerable.Range(1, 3).Select(i => CMenuInstances.GetScriptLayerController(0x20, i, false)).ToList();
            // Two switches for three layers, so the three entries cannot each have their own
            // switch.
            List<CScriptObject> Switches = new List<CScriptObject>() { CMenuInstances.GetSwitch(), CMenuInstances.GetSwitch() };
            CScriptObject Menu = CMenuInstances.GetGuiMenu(), MemoryRelay = TestGame.Object("MRLY", 9);
            CScriptLayer Layer = new CScriptLayer();

            // 0x4D4E5580 is the asset ID given for the menu's string table, which the test then
            // looks up.
            CMenuCreation.CreateAreaMenu(Menu, CMenuInstances.GetOcclusionRelay(), Layer, Names, Switches, Controllers, new List<CScriptObject>() { MemoryRelay }, 0x4D4E5580);

            CStringTable Table = (CStringTable)CStructureManager.GetStructure(0x4D4E5580);
            // The first three strings are the layer names in order, and each entry's StringIndex
            // points at its own.
            Assert.Equal(Names, Table.Strings.Take(3).Select(S => S.Strings[0]));
            Assert.Contains(Layer.Assets, D => D.AssetID == 0x4D4E5580 && D.Type == "STRG");
            // Four connections: one entry per layer, plus a fourth whose target sends Deactivate
            // to the memory relay.
            Assert.Equal(4, Menu.Connections.Count);
            for (int i = 0; i < 3; i++)
            {
                CScriptObject Entry = Menu.Connections[i].TargetObject;
                Assert.Contains(Entry, Layer.Instances);
                Assert.Contains(Controllers[i], Layer.Instances);
                Assert.Equal(i, Entry.GetProperty("StringIndex").Value);
                // Through the layer's switch where there is one, else straight to the controller.
                IEnumerable<CScriptObject> Reached = Entry.Connections.Select(C => C.TargetObject);
                // Targets reached in one step or in two steps from the entry.
                Reached = Reached.Concat(Reached.SelectMany(O => O.Connections).Select(C => C.TargetObject));
                Assert.Contains(Controllers[i], Reached);
                // The next layer's controller must not be reachable, so entries do not reach each
                // other's controllers.
                Assert.DoesNotContain(Controllers[(i + 1) % 3], Reached);
            }
            // Entry 1 is layer B, which is inactive in the area, so its unselected colour is
            // CSettings.OffUnselected.
            Assert.Equal(CSettings.OffUnselected, Menu.Connections[1].TargetObject.GetProperty("UnselectedColor").Value);
            Assert.Equal(MemoryRelay, Menu.Connections[3].TargetObject.Connections.Single(C => C.Message == Message("Deactivate")).TargetObject);
        }

        [Fact]
        public void ExitRelayHasItsFixedIDAndOtherObjectsFreshOnes()
        {
            TestGame.Setup();
            // The next ID CSettings will hand out, read before any object is made.
            uint Next = CSettings.InstanceID;
            Assert.Equal(CSettings.MenuExitInstanceID, CMenuInstances.GetExitMenuRelay().ID);
            // The three other objects take consecutive IDs starting there, so the exit relay's
            // fixed ID used none of them.
            Assert.Equal(new[] { Next, Next + 1, Next + 2 }, new[] { CMenuInstances.GetRelay(), CMenuInstances.GetTimer(1f, true, false), CMenuInstances.GetDoor() }.Select(O => O.ID));
        }
    }
}
