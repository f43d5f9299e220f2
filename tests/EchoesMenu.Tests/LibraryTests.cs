/*
 * Unit tests for the Retro library as this program uses it: block compression, script object
 * serialization, tweak saving, template loading and connection handling. Each test first calls
 * TestGame.Setup, because the managers keep their data in statics and one test's state would
 * otherwise reach the next. The script object tests build instances through TestGame.Object, write
 * them with CScriptObjectManager.WriteObjects into memory and read them back. They then compare
 * the values, and compare the bytes of a second write with the first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Retro;
using Retro.Compression;
using Retro.Files;
using Retro.Managers;
using Retro.Structures;
using Xunit;

namespace EchoesMenu.Tests
{
    public class CompressionTests
    {
        [Fact]
        public void LzoCompressesAndDecompressesInBlocks()
        {
            TestGame.Setup();
            // Mostly zeros, with every seventh byte set to the low byte of its index (index 7
            // gives 7, index 259 gives 3), so the data shrinks well; its 0x9000 length is what the
            // test relies on to need more than one block.
            byte[] Data = Enumerable.Range(0, 0x9000).Select(i => (byte)(i % 7 == 0 ? i : 0)).ToArray();

            MemoryStream Compressed = Compression.GetCompressor().CompressFile(new MemoryStream(Data));
            Assert.True(Compressed.Length < Data.Length);
            // Rewound so DecompressFile reads from the start of the compressed data.
            Compressed.Position = 0;
            // DecompressFile is given the expected decompressed length, here the original 0x9000
            // bytes.
            Assert.Equal(Data, Compression.GetCompressor().DecompressFile(Compressed, Data.Length).ToArray());
        }

        [Fact]
        public void TinyBlocksCompressOrAreStored()
        {
            TestGame.Setup();
            byte[] Tiny = { 7 };
            // A one-byte block must come back unchanged through Compress and Decompress with the
            // LZO compressor, whether it ends up compressed or stored.
            Assert.Equal(Tiny, Compression.GetCompressor().Decompress(Compression.GetCompressor().Compress(Tiny), 1));

            // zlib's output for three bytes is longer than they are, so the block is stored.
            Compression.SetCompressor(Compression.ECompressionType.ZLIB);
            MemoryStream Stored = Compression.GetCompressor().CompressFile(new MemoryStream(new byte[] { 1, 2, 3 }));
            Stored.Position = 0;
            Assert.Equal(new byte[] { 1, 2, 3 }, Compression.GetCompressor().DecompressFile(Stored, 3).ToArray());
            // The compressor choice is static and Setup does not set it, so LZO is put back for
            // the tests that follow.
            Compression.SetCompressor(Compression.ECompressionType.LZO);
        }
    }

    public class ScriptObjectTests
    {
        /// <summary>
        /// Returns the written bytes as well, so a caller can compare them with a second write of
        /// what was read.
        /// </summary>
        private static List<CScriptObject> RoundTrip(List<CScriptObject> Objects, out byte[] Bytes)
        {
            Bytes = TestGame.Save(S => CScriptObjectManager.WriteObjects(S, Objects));
            return CScriptObjectManager.ReadObjects(new MemoryStream(Bytes));
        }

        [Fact]
        public void TweakPrefixSurvivesSaveAndReread()
        {
            TestGame.Setup();
            string Path = TestGame.TempFolder() + "Standard.ntwk";
            // The tweak file holds just this one TWGM object, with its Name and PakPrefix set.
            CTWK.WriteTweaks(new List<CScriptObject>() { TestGame.Object("TWGM", 1, ("Name", "TweakGame"), ("PakPrefix", "Metroid")) }, Path);

            CGameManager.OpenTweaks(Path);
            CScriptObject TweakGame = CGameManager.Tweaks.GetTweakByName("TweakGame");
            // PakPrefix sits at index 2 of the TWGM template, so it is read and changed through
            // that index.
            Assert.Equal("Metroid", TweakGame.Properties[2].Value);
            TweakGame.Properties[2].Value = "Echoes";
            // SaveTweaks writes back to the path given to OpenTweaks; reopening the same path
            // below shows the new value was stored.
            CGameManager.SaveTweaks();

            CGameManager.OpenTweaks(Path);
            Assert.Equal("Echoes", CGameManager.Tweaks.GetTweakByName("TweakGame").Properties[2].Value);
        }

        [Fact]
        public void ObjectsComeBackEqualWithUnknownPartsKeptAsBytes()
        {
            TestGame.Setup();
            // Each value has the type its template property holds: ulong for AreaID, int for
            // LayerNumber and a float array for Position.
            CScriptObject Controller = TestGame.Object("SLCT", 5, ("Name", "Controller"), ("AreaID", 0x1234UL), ("LayerNumber", 3), ("Position", new float[] { 1f, 2f, 3f }));
            Controller.AddConnection("Arrived", "Play", 9u);
            // A property the tables don't know, added to the root struct.
            Controller.Properties.Add(new CScriptObject.CProperty("Unknown", CScriptObject.EPropertyType.UNKNOWN, 0x0BADF00D, new byte[] { 1, 2, 3 }));
            // The first property is boxed as int, so it is cast before one is added; the edited
            // value must survive the round trip.
            Controller.Properties[0].Value = (int)Controller.Properties[0].Value + 1;
            // ZZZZ has no template, so its one property is raw bytes that must come back
            // unchanged.
            CScriptObject Untemplated = new CScriptObject() { Type = "ZZZZ", ID = 6 };
            Untemplated.Properties.Add(new CScriptObject.CProperty("Unknown", CScriptObject.EPropertyType.UNKNOWN, 0xFFFFFFFF, new byte[] { 0, 1, 0xAA, 0xBB, 0xCC, 0xDD }));

            byte[] Bytes;
            List<CScriptObject> Read = RoundTrip(new List<CScriptObject>() { Controller, Untemplated }, out Bytes);

            CScriptObject Back = Read[0];
            Assert.Equal(("SLCT", 5u, "Controller"), (Back.Type, Back.ID, Back.Name));
            Assert.Equal(Controller.Properties.Select(P => (P.Name, P.ID, P.Type)), Back.Properties.Select(P => (P.Name, P.ID, P.Type)));
            Assert.Equal(new float[] { 1f, 2f, 3f }, Back.GetProperty("Position").Value);
            Assert.Equal(new byte[] { 1, 2, 3 }, Back.Properties.Last().Value);
            CScriptObject.CConnection Connection = Assert.Single(Back.Connections);
            // The state must be the ScriptObjectState value for Arrived, and the target the raw ID
            // 9, since no object with that ID was written.
            Assert.Equal((CScriptObjectManager.EnumList["ScriptObjectState"].GetEnumValue("Arrived"), 0x504C4159u, 9u), (Connection.State, Connection.Message, Connection.TargetID));
            Assert.Equal(new byte[] { 0, 1, 0xAA, 0xBB, 0xCC, 0xDD }, Read[1].Properties[0].Value);

            byte[] Again;
            RoundTrip(Read, out Again);
            // Rewriting what was read must give the same bytes, so unknown properties and
            // untemplated objects are kept exactly.
            Assert.Equal(Bytes, Again);
        }

        [Fact]
        public void PropertiesThePatchReadsUnboxAsTheirTypes()
        {
            TestGame.Setup();
            List<CScriptObject> Read = RoundTrip(new List<CScriptObject>()
            {
                TestGame.Object("DOCK", 1, ("DockNumber", 2), ("AreaNumber", 3), ("WorldState", true)),
                TestGame.Object("REAA", 2, ("DarkWorld", true)),
                TestGame.Object("SPFN", 3, ("Function", 62)),
                TestGame.Object("SLCT", 4, ("AreaID", 0x70E48580UL), ("LayerNumber", 1)),
            }, out _);

            // Each cast fails unless the value comes back boxed as exactly that type; indexes 9 to
            // 12 are where these properties sit in each template.
            Assert.Equal((2, false, true), ((int)Read[0].Properties[9].Value, (bool)Read[0].Properties[11].Value, (bool)Read[0].Properties[12].Value));
            Assert.True((bool)Read[1].Properties[9].Value);
            Assert.Equal(62, (int)Read[2].Properties[9].Value);
            Assert.Equal((0x70E48580UL, 1), ((ulong)Read[3].Properties[10].Value, (int)Read[3].Properties[11].Value));
        }

        [Fact]
        public void TemplatesKeepEachObjectsOwnNameAndCounts()
        {
            TestGame.Setup();
            string Folder = TestGame.TempFolder();
            Directory.CreateDirectory(Folder + "MP2");
            // A minimal property table: the root struct, a struct Pair and a long property Value.
            File.WriteAllText(Folder + "MP2/Properties.xml", "<Properties><struct ID=\"0xFFFFFFFF\" name=\"Root\"/><struct ID=\"0x00000001\" name=\"Pair\"/><property ID=\"0x00000002\" name=\"Value\" type=\"long\"/></Properties>");
            File.WriteAllText(Folder + "MP2/MasterTemplate.xml", "<Objects><object ID=\"AAAA\" name=\"First\"/><object ID=\"BBBB\" name=\"Second\"/></Objects>");
            // Laid out as the program's templates are, with space after each count.
            File.WriteAllText(Folder + "MP2/First.xml", "<First><count>1</count> <struct ID=\"0x00000001\"><count>2</count> <property ID=\"0x00000002\"/><property ID=\"0x00000002\"/></struct></First>");
            File.WriteAllText(Folder + "MP2/Second.xml", "<Second><count>2</count> <struct ID=\"0x00000001\"><count>1</count> <property ID=\"0x00000002\"/></struct><property ID=\"0x00000002\"/></Second>");
            // With no assembly set, templates are read as files under Folder instead of the
            // program's embedded resources.
            CXmlManager.InternalAssembly = null;
            CXmlManager.TemplatePath = Folder;
            CXmlManager.ReadProperties();
            // Cleared so that only the two objects of this master template are present.
            CScriptObjectManager.ObjectData.Clear();
            CXmlManager.ReadMasterTemplate();
            CXmlManager.ReadObjectTemplates();

            CScriptObjectManager.CScriptObjectData First = CScriptObjectManager.ObjectData["AAAA"], Second = CScriptObjectManager.ObjectData["BBBB"];
            // Both objects use struct Pair, yet each keeps its own name and counts: 1 then 2 for
            // First, 2 then 1 for Second.
            Assert.Equal(("First", "1", "2"), (First.Properties[0].Name, First.Properties[0].Specification, First.Properties[1].Specification));
            Assert.Equal(("Second", "2", "1"), (Second.Properties[0].Name, Second.Properties[0].Specification, Second.Properties[1].Specification));
            // Setup restores the embedded template path and assembly for the tests that follow.
            TestGame.Setup();
        }

        [Fact]
        public void CopyTakesOverTheIncomingLinks()
        {
            TestGame.Setup();
            CScriptObject Source = TestGame.Object("RELY", 1), Target = TestGame.Object("RELY", 2);
            // Source's one connection targets Target (ID 2), which records it as a foreign
            // connection.
            Source.AddConnection("Zero", "Activate", Target);
            CScriptObject Copy = Target.Copy();
            Copy.ID = 3;

            // Copy takes over the incoming links: Source gains a second connection, to ID 3, and
            // Copy records it as foreign, while Target keeps its own.
            Target.CopyConnections(Copy);
            Assert.Equal(new uint[] { 2, 3 }, Source.Connections.Select(C => C.TargetID));
            Assert.Same(Source, Assert.Single(Copy.ForeignConnections).SourceObject);
            Assert.Single(Target.ForeignConnections);
        }

        [Fact]
        public void UnknownStateOrMessageNameThrows()
        {
            TestGame.Setup();
            CScriptObject Relay = TestGame.Object("RELY", 1);
            // The enum lookup throws KeyNotFoundException for a message name it lacks, and the
            // next line checks the same for a state name.
            Assert.Throws<KeyNotFoundException>(() => Relay.AddConnection("Zero", "Explode", 2u));
            Assert.Throws<KeyNotFoundException>(() => Relay.AddConnection("Sleeping", "Activate", 2u));
        }
    }
}
