using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.IO.Compression;

using Retro.Files;
using Retro.Structures;
using Retro.Managers;

namespace Retro
{
    /// <summary>
    /// Shared helpers for padding, rounding, console output, colour conversion, rotation and number
    /// parsing.
    /// </summary>
    public class Misc
    {
        public class UnsupportedVersionException : Exception
        {
            public UnsupportedVersionException() { }
            public UnsupportedVersionException(string message) : base(message) { }
            public UnsupportedVersionException(string message, Exception inner) : base(message, inner) { }
        }

        public class WrongFileException : Exception
        {
            public WrongFileException() { }
            public WrongFileException(string message) : base(message) { }
            public WrongFileException(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// Rounds value up in place to the next multiple of round_to, e.g. 13 with 4 becomes 16. A
        /// round_to of zero throws DivideByZeroException.
        /// </summary>
        public static void roundUp(ref int value, int round_to)
        {
            if (value % round_to != 0)
                value += round_to - (value % round_to);
        }

        /// <summary>
        /// Returns value rounded up to a multiple of roundTo, e.g. RoundUp(33, 32) is 64 and
        /// RoundUp(32, 32) stays 32.
        /// </summary>
        public static int RoundUp(int value, int roundTo)
        {
            if (value % roundTo != 0)
                value += roundTo - (value % roundTo);

            return value;
        }

        /// <summary>
        /// Unsigned overload; a value near uint.MaxValue wraps around when rounded up.
        /// </summary>
        public static uint RoundUp(uint Value, uint RoundTo)
        {
            if (Value % RoundTo != 0)
                Value += RoundTo - (Value % RoundTo);

            return Value;
        }

        /// <summary>
        /// Converts backslashes to forward slashes and ensures exactly one trailing slash, e.g.
        /// "a\\b" becomes "a/b/".
        /// </summary>
        public static string FixFolder(string folder)
        {
            folder = folder.Replace("\\", "/");
            if (!folder.EndsWith("/")) folder += "/";
            return folder;
        }

        /// <summary>
        /// Overwrites the current console line: 79 spaces blank out the previous text, then the
        /// carriage return restarts the line for the new text.
        /// </summary>
        public static void WriteToConsole(string Line)
        {
            int Len = 79;
            string Note = "";
            for (int x = 0; x < Len; x++)
            {
                Note += " ";
            }
            Console.Write("\r" + Note);
            Console.Write("\r" + Line);
        }

        /// <summary>
        /// Returns the number of bytes needed to pad the provided value to a specific
        /// number of bytes
        /// </summary>
        /// <param name="CurrentSize">The original unsigned integer value</param>
        /// <param name="PaddedTo">The amount of bytes that the value needs to be multiple of</param>
        /// <returns>The number of bytes needed to pad the value to its multiple</returns>
        public static int GetPaddingLength(int CurrentSize, int PaddedTo)
        {
            if (CurrentSize % PaddedTo != 0)
                return PaddedTo - (CurrentSize % PaddedTo);
            else
                return 0;
        }

        /// <summary>
        /// Returns an array of bytes that can be used to pad a specific value to 
        /// a multiple of a certain number of bytes
        /// </summary>
        /// <param name="CurrentSize">The original unsigned integer value</param>
        /// <param name="PaddedTo">The amount of bytes that the value needs to be multiple of</param>
        /// <param name="PadValue">The value to fill the padding bytes with</param>
        /// <returns>An array of bytes that can be used to pad the provided value to a multiple 
        /// of a specific number of bytes</returns>
        public static byte[] GetPaddingBytes(int CurrentSize, int PaddedTo, byte PadValue)
        {
            // With CurrentSize 10 and PaddedTo 16 this is 6; an already aligned size gives an
            // empty array.
            int amount = GetPaddingLength(CurrentSize, PaddedTo);

            byte[] bytes = new byte[amount];
            for (int x = 0; x < bytes.Length; x++)
                bytes[x] = PadValue;

            return bytes;
        }

        public static ulong HashString(string Source)
        {
            switch (CAssetManager.AssetIDLength)
            {
                case CAssetManager.EAssetIDLength.Four:
                    {
                        return 0x544F444F;
                    }

                case CAssetManager.EAssetIDLength.Eight:
                    {
                        return 0x544F444F544F444F;
                    }
            }

            return 0;
        }

        /// <summary>
        /// Copies the whole remaining stream into memory, so the source can be non-seekable, e.g. a
        /// decompression stream.
        /// </summary>
        public static MemoryStream ConvertStreamToMemoryStream(Stream Stream)
        {
            MemoryStream DecompressedStream = new MemoryStream();
            Stream.CopyTo(DecompressedStream);

            // Returns a fresh stream positioned at zero rather than the copy target, whose
            // position sits at its end.
            return new MemoryStream(DecompressedStream.ToArray());
        }

        /// <summary>
        /// Maps 0..1 channel floats to 0..255, e.g. 0.5 becomes 128. Values outside 0..1 make
        /// Color.FromArgb throw.
        /// </summary>
        public static Color GetColor(float Red, float Green, float Blue, float Alpha)
        {
            int R = (int)Math.Round(Red * 255, 0);
            int G = (int)Math.Round(Green * 255, 0);
            int B = (int)Math.Round(Blue * 255, 0);
            int A = (int)Math.Round(Alpha * 255, 0);

            return Color.FromArgb(A, R, G, B);
        }

        public static float[] Rotate(float[] Coordinate, float[] Rotation, float[] Center)
        {
            // Works on a copy so the caller's array stays untouched.
            float[] Co = Coordinate.ToArray();
            return Rotate(ref Co, Rotation, Center);
        }

        /// <summary>
        /// Rotates in place and also returns the same array. Rotation is in degrees, applied about
        /// X, then Y, then Z. Arrays need at least three elements.
        /// </summary>
        public static float[] Rotate(ref float[] Coordinate, float[] Rotation, float[] Center)
        {
            // First translate all points to the origin of the rotation
            for (int x = 0; x < 3; x++)
                Coordinate[x] -= Center[x];

            // Second, rotate all points separately around each axis
            for (int x = 0; x < 3; x++)
            {
                // Save the sin and cos for a faster calculation
                float s = (float)Math.Sin((Rotation[x] * Math.PI) / 180f);
                float c = (float)Math.Cos((Rotation[x] * Math.PI) / 180f);

                // Save the coordinates of the rotation to 2 of the 3 values
                float[] Co = new float[] { Coordinate[0], Coordinate[1], Coordinate[2] };
                // For axis x, rotate the plane of the other two axes: x=0 uses Y/Z, x=1 uses Z/X,
                // x=2 uses X/Y.
                int y = (x + 1) % 3;
                int z = (x + 2) % 3;

                // Rotate around the current axis
                Coordinate[y] = (Co[y] * c) - (Co[z] * s);
                // Uses the saved Co values so the first assignment does not affect this one.
                Coordinate[z] = (Co[y] * s) + (Co[z] * c);
            }

            // Lastly translate back the points
            for (int x = 0; x < 3; x++)
                Coordinate[x] += Center[x];

            // Return the edited coordinate
            return Coordinate;
        }

        /// <summary>
        /// Accepts decimal or lowercase "0x"-prefixed hex, e.g. "0x10" is 16. An uppercase "0X"
        /// prefix falls through to decimal parsing and throws.
        /// </summary>
        public static uint ConvertToUInt(string Value)
        {
            return ((Value.StartsWith("0x")) ? (uint.Parse(Value.Substring(2), NumberStyles.HexNumber)) : (uint.Parse(Value)));
        }

        public static int ConvertToInt(string Value)
        {
            // A hex value above 0x7FFFFFFF parses as negative, e.g. "0xFFFFFFFF" is -1.
            return ((Value.StartsWith("0x")) ? (int.Parse(Value.Substring(2), NumberStyles.HexNumber)) : (int.Parse(Value)));
        }
    }
}
