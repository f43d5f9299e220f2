/*
 * Implements the codec with zlib through native calls into zlib1.dll. Compression uses level 9 and
 * a buffer sized by zlib's own bound. Any failure in either direction is rethrown as a generic
 * exception, and no native state is held between calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Retro.Compression
{
    public class ZLIB : Compression
    {
        private const string ZlibPath = "zlib1.dll";

        [DllImport(ZlibPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern int uncompress(byte[] destBuffer, ref uint destLen, byte[] sourceBuffer, uint sourceLen);

        [DllImport(ZlibPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern int compress2(byte[] destBuffer, ref uint destLen, byte[] sourceBuffer, uint sourceLen, int level);

        [DllImport(ZlibPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint compressBound(uint sourceLen);

        public ZLIB()
        {

        }

		public override byte[] Decompress(byte[] Source, int DecompressedSize)
        {
            try
            {
                byte[] Output = new byte[DecompressedSize];
                uint OutputSize = (uint)DecompressedSize;
                // zlib reports errors as negative codes. destLen goes in as the buffer size and
                // comes back as the bytes written.
                if(uncompress(Output, ref OutputSize, Source, (uint)Source.Length) < 0)
                {
                    throw new Exception();
                }

                return Output;
            }
            catch
            {
                throw new Exception("An error occured when attempting to decompress.");
            }
		}


		public override byte[] Compress(byte[] Source)
        {
            try
            {
                // zlib's own bound leaves room for its overhead on data that does not compress.
                byte[] Output = new byte[compressBound((uint)Source.Length)];
                uint OutputSize = (uint)Output.Length;
                // Level 9 is zlib's slowest and strongest setting.
                if(compress2(Output, ref OutputSize, Source, (uint)Source.Length, 9) < 0)
                {
                    throw new Exception();
                }

                // Shrinks the bound-sized buffer to the length zlib reports.
                Array.Resize(ref Output, (int)OutputSize);

                return Output;
            }
            catch
            {
                throw new Exception("An error occured when attempting to compress.");
            }
		}

		/// <summary>
		/// Nothing to release, since zlib is called without persistent state.
		/// </summary>
		public override void Close()
		{
            
		}
    }
}
