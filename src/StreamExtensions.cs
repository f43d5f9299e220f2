/*
 * Extension methods that read and write big-endian values, strings, padding and length fields on
 * any Stream, plus a small XML lookup. Multi-byte numbers are byte-reversed around BitConverter,
 * so they come out big-endian on a little-endian host. Readers and writers come in matching pairs.
 * Asset IDs take their width from CAssetManager.AssetIDLength, so both sides must run under the
 * same setting. Length fields are written in two steps: reserve a zero placeholder, write the
 * body, then seek back and fill in the size.
 */
using Retro.Managers;
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Retro
{
    public static class StreamExtensions
    {
        #region Generic methods

        public static byte ReadAByte(this Stream Stream)
        {
            // At the end of the stream ReadByte returns -1, which this cast turns into 255.
            return (byte)Stream.ReadByte();
        }

        public static byte[] ReadBytes(this Stream Stream, int byteCount)
        {
            // Uses one Read call. If fewer bytes are available, the array keeps its full length
            // and the unread tail stays zero.
            byte[] bytes = new byte[byteCount];
            Stream.Read(bytes, 0, bytes.Length);

            return bytes;
        }

        private static byte[] ReadBytesReverse(this Stream Stream, int byteCount)
        {
            byte[] bytes = new byte[byteCount];
            Stream.Read(bytes, 0, bytes.Length);

            return bytes.Reverse().ToArray();
        }

        public static byte[] ReadRemainder(this Stream Stream)
        {
            // Reads everything from the current position to the end. The length is narrowed to
            // int.
            return Stream.ReadBytes((int)(Stream.Length - Stream.Position));
        }

        public static bool[] ReadBitArray(this Stream Stream, int BitCount)
        {
            // Reads ceil(BitCount/8) bytes and reverses them, so the last stream byte supplies
            // bits 0 to 7, lowest bit first. For 10 bits from bytes A, B, bits 0 to 7 come from B
            // and bits 8 and 9 from A's two lowest bits.
            byte[] Bytes = Stream.ReadBytes(Misc.RoundUp(BitCount, 8)/8).Reverse().ToArray();
            BitArray BitArray = new BitArray(Bytes);
            BitArray.Length = BitCount;

            bool[] Output = new bool[BitArray.Length];
            BitArray.CopyTo(Output, 0);
            return Output;
        }

        public static char ReadChar(this Stream Stream)
        {
            // One byte becomes one char from 0 to 255. At the end of the stream, -1 makes
            // Convert.ToChar throw an OverflowException.
            return Convert.ToChar(Stream.ReadByte());
        }

        public static bool ReadBool(this Stream Stream)
        {
            // Any nonzero byte is true, including the -1 returned at the end of the stream.
            return Convert.ToBoolean(Stream.ReadByte());
        }

        public static int ReadInt(this Stream Stream)
        {
            return BitConverter.ToInt32(Stream.ReadBytesReverse(4), 0);
        }

        //No backwards read for 3-byte
        public static int ReadInt(this Stream Stream, int ByteCount)
        {
            // Places the bytes in the low end of a 4-byte value, high byte first. The bytes 01 02
            // 03 become 0x00010203. A count above 4 throws.
            byte[] bytes = new byte[4];
            Array.Copy(Stream.ReadBytes(ByteCount), 0, bytes, 4 - ByteCount, ByteCount);
            return BitConverter.ToInt32(bytes.Reverse().ToArray(), 0);
        }

        public static uint ReadUInt(this Stream Stream)
        {
            return BitConverter.ToUInt32(Stream.ReadBytesReverse(4), 0);
        }

        public static short ReadShort(this Stream Stream)
        {
            return BitConverter.ToInt16(Stream.ReadBytesReverse(2), 0);
        }

        public static ushort ReadUShort(this Stream Stream)
        {
            return BitConverter.ToUInt16(Stream.ReadBytesReverse(2), 0);
        }

        public static long ReadLong(this Stream Stream)
        {
            return BitConverter.ToInt64(Stream.ReadBytesReverse(8), 0);
        }

        public static ulong ReadULong(this Stream Stream)
        {
            return BitConverter.ToUInt64(Stream.ReadBytesReverse(8), 0);
        }

        public static float ReadFloat(this Stream Stream)
        {
            return BitConverter.ToSingle(Stream.ReadBytesReverse(4), 0);
        }

        public static float[] ReadVec(this Stream Stream, int count)
        {
            float[] vec = new float[count];
            for(int i = 0; i < vec.Length; i++)
            {
                vec[i] = Stream.ReadFloat();
            }
            return vec;
        }

        public static Color ReadColor(this Stream Stream)
        {
            // The stream holds R, G, B and A as floats from 0 to 1, each scaled to 0 to 255.
            // Math.Round rounds halves to even, so 0.5 gives 128. A float above 1 makes
            // Color.FromArgb throw.
            float[] RGBA = Stream.ReadVec(4);
            int[] a = new int[4];
            for(int i = 0; i < 4; i++)
            {
                a[i] = (int)Math.Round(RGBA[i]*255d);
            }
            return Color.FromArgb(a[3], a[0], a[1], a[2]);
        }

        public static string ReadString(this Stream Stream)
        {
            // One byte per char up to a zero byte. The terminator is consumed but not included.
            char Terminator = Convert.ToChar(0);

            StringBuilder Builder = new StringBuilder();

            while(true)
            {
                char Next = Stream.ReadChar();
                if(Next.Equals(Terminator))
                    break;
                else
                    Builder.Append(Next);
            }

            return Builder.ToString();
        }

        public static string ReadString16(this Stream Stream)
        {
            StringBuilder Builder = new StringBuilder();
            while(true)
            {
                // Big-endian 16-bit units up to a zero unit.
                ushort Next = Stream.ReadUShort();
                if(Next == 0)
                    break;
                else
                    Builder.Append(Convert.ToChar(Next));
            }

            return Builder.ToString();
        }

        /// <summary>
        /// Reads exactly this many bytes, with no terminator handling, so zero bytes become part of
        /// the string.
        /// </summary>
        public static string ReadString(this Stream Stream, int length)
        {
            StringBuilder Builder = new StringBuilder();
            for(int i = 0; i < length; i++)
                Builder.Append(Stream.ReadChar());

            return Builder.ToString();
        }

        public static string ReadType(this Stream Stream)
        {
            return Stream.ReadString(4);
        }

        public static ulong ReadAssetID(this Stream Stream)
        {
            // A 4-byte ID is widened to ulong. Any other length setting throws.
            switch(CAssetManager.AssetIDLength)
            {
                case CAssetManager.EAssetIDLength.Four:
                return Stream.ReadUInt();
                case CAssetManager.EAssetIDLength.Eight:
                return Stream.ReadULong();
                default: throw new Exception();
            }
        }

        public static byte[] ReadPadding(this Stream Stream, int PaddedTo)
        {
            // Aligns by the stream position: at position 37 with a PaddedTo of 32, it reads 27
            // bytes. It reads nothing when already aligned.
            if(Stream.Position % PaddedTo != 0)
            {
                return Stream.ReadBytes(PaddedTo - (int)(Stream.Position % PaddedTo));
            }

            return new byte[0];
        }

        public static byte[] ReadPadding(this Stream Stream, int Length, int PaddedTo)
        {
            // Aligns by a given length instead of the position: a length of 10 padded to 4 reads 2
            // bytes.
            if(Length % PaddedTo != 0)
            {
                return Stream.ReadBytes(PaddedTo - (Length % PaddedTo));
            }
            return new byte[0];
        }

        //Writers

        public static void WriteAByte(this Stream Stream, byte value)
        {
            Stream.WriteByte(value);
        }

        public static void WriteBytes(this Stream Stream, byte[] value)
        {
            Stream.Write(value, 0, value.Length);
        }

        private static void WriteBytesReverse(this Stream Stream, byte[] value)
        {
            Stream.Write(value.Reverse().ToArray(), 0, value.Length);
        }

        public static void WriteChar(this Stream Stream, char value)
        {
            // Writes only the low byte of the UTF-16 unit, so 0x0141 is written as 0x41.
            Stream.WriteByte(BitConverter.GetBytes(value)[0]);
        }

        public static void WriteBool(this Stream Stream, bool value)
        {
            // BitConverter gives one byte, 1 or 0, so reversing it changes nothing.
            Stream.WriteBytesReverse(BitConverter.GetBytes(value));
        }

        public static void WriteInt(this Stream Stream, int value)
        {
            Stream.WriteBytesReverse(BitConverter.GetBytes(value));
        }

        public static void WriteUInt(this Stream Stream, uint value)
        {
            Stream.WriteBytesReverse(BitConverter.GetBytes(value));
        }

        public static void WriteShort(this Stream Stream, short value)
        {
            Stream.WriteBytesReverse(BitConverter.GetBytes(value));
        }

        public static void WriteUShort(this Stream Stream, ushort value)
        {
            Stream.WriteBytesReverse(BitConverter.GetBytes(value));
        }

        public static void WriteLong(this Stream Stream, long value)
        {
            Stream.WriteBytesReverse(BitConverter.GetBytes(value));
        }

        public static void WriteULong(this Stream Stream, ulong value)
        {
            Stream.WriteBytesReverse(BitConverter.GetBytes(value));
        }

        public static void WriteFloat(this Stream Stream, float value)
        {
            Stream.WriteBytesReverse(BitConverter.GetBytes(value));
        }

        public static void WriteVec(this Stream Stream, float[] value)
        {
            foreach(float f in value)
            {
                Stream.WriteFloat(f);
            }
        }

        public static void WriteColor(this Stream Stream, Color value)
        {
            float[] RGBA = new float[4];
            // This is the reverse of ReadColor: each 0 to 255 channel becomes a fraction, written
            // in R, G, B, A order.
            RGBA[0] = (float)value.R / 255;
            RGBA[1] = (float)value.G / 255;
            RGBA[2] = (float)value.B / 255;
            RGBA[3] = (float)value.A / 255;

            Stream.WriteVec(RGBA);
            return;
        }

        public static void WriteString(this Stream Stream, string value)
        {
            char[] chars = value.ToCharArray();
            foreach(char c in chars)
                Stream.WriteChar(c);

            // Adds a zero byte unless the string already ends in '\0', so an explicit terminator
            // is not doubled. An empty string writes one zero byte.
            if(value.Length == 0 || !chars.Last().Equals(Convert.ToChar(0)))
                Stream.WriteChar(Convert.ToChar(0));
        }

        public static void WriteString16(this Stream Stream, string Value)
        {
            char[] chars = Value.ToCharArray();
            foreach(char c in chars)
                Stream.WriteBytes(BitConverter.GetBytes(c).Reverse().ToArray());
                

            if(Value.Length == 0 || !chars.Last().Equals(Convert.ToChar(0)))
                Stream.WriteBytes(new byte[2]);
        }

        public static void WriteStringNoNull(this Stream Stream, string value)
        {
            char[] chars = value.ToCharArray();
            foreach(char c in chars)
                Stream.WriteChar(c);
        }

        /// <summary>
        /// Writes the tag's characters with no terminator, matching ReadType, which reads back
        /// exactly 4.
        /// </summary>
        public static void WriteType(this Stream Stream, string value)
        {
            Stream.WriteStringNoNull(value);
        }

        public static void WriteAssetID(this Stream Stream, ulong value)
        {
            switch(CAssetManager.AssetIDLength)
            {
                case CAssetManager.EAssetIDLength.Four:
                // In 4-byte mode only the low 32 bits of the ID are written.
                Stream.WriteUInt((uint)value); break;
                case CAssetManager.EAssetIDLength.Eight:
                Stream.WriteULong(value); break;
                default: throw new Exception();
            }
        }

        public static void WritePadding(this Stream Stream, int PaddedTo)
        {
            Stream.WritePadding(PaddedTo, 0);
        }

        public static void WritePadding(this Stream Stream, int PaddedTo, byte PadValue)
        {
            // At position 37 with a PaddedTo of 32, it writes 27 pad bytes. It writes nothing when
            // already aligned.
            if(Stream.Position % PaddedTo != 0)
            {
                long Padding = PaddedTo - (Stream.Position % PaddedTo);
                for(int i = 0; i < Padding; i++)
                    Stream.WriteByte(PadValue);
            }
        }

        public static void WritePadding(this Stream Stream, int Length, int PaddedTo, byte PadValue)
        {
            // Aligns by a given length rather than the position: a length of 10 padded to 4 writes
            // 2 bytes.
            if(Length % PaddedTo != 0)
            {
                int Padding = PaddedTo - (Length % PaddedTo);
                for(int i = 0; i < Padding; i ++)
                    Stream.WriteByte(PadValue);
            }
        }

        public static void WriteBitArray(this Stream Stream, bool[] value)
        {
            // This is the reverse of ReadBitArray: bits are packed lowest-first into bytes, then
            // the byte order is reversed.
            BitArray bArray = new BitArray(value);
            byte[] Bytes = new byte[Misc.RoundUp(value.Length, 8)/8];
            bArray.CopyTo(Bytes, 0);

            Stream.Write(Bytes.Reverse().ToArray(), 0, Bytes.Length);
        }

        //Arbitrary Length
        public static long GetLengthStartShort(this Stream Stream)
        {
            // Writes a 2-byte zero placeholder and returns its offset. Pass that offset to
            // WriteLengthShort after the body is written.
            long Position = Stream.Position;
            Stream.WriteUShort(0);
            return Position;
        }

        public static void WriteLengthShort(this Stream Stream, long startValue)
        {
            long Position = Stream.Position;
            Stream.Seek(startValue, SeekOrigin.Begin);
            // The stored value counts the bytes after the placeholder. With the placeholder at 10
            // and the end at 30, it stores 18. The stream must support seeking.
            Stream.WriteUShort((ushort)(Position - Stream.Position - 2));
            Stream.Position = Position;
        }    

        public static long GetLengthStartInt(this Stream Stream)
        {
            long Position = Stream.Position;
            Stream.WriteUInt(0);
            return Position;
        }

        public static void WriteLengthInt(this Stream Stream, long StartValue)
        {
            long Position = Stream.Position;
            Stream.Seek(StartValue, SeekOrigin.Begin);
            // Same as the short form, with a 4-byte field: a start of 10 and an end of 30 store
            // 16.
            Stream.WriteUInt((uint)(Position - (Stream.Position)) - 4);
            Stream.Position = Position;
        }

        #endregion

        public static XmlNode GetNode(this XmlNode Node, string Name)
        {
            // Checks only direct children and returns the first whose name matches exactly. It
            // throws if none matches.
            foreach(XmlNode _Node in Node.ChildNodes)
            {
                if(_Node.Name == Name)
                    return _Node;
            }
            throw new Exception("The given node was not found.");
        }
    }
}
