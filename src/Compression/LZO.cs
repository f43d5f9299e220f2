/*
 * Implements the codec with LZO through native calls into lzo2.dll. The constructor initialises
 * the library and allocates an unmanaged work buffer. Compress uses that buffer, and Close must
 * release it.
 */
using System;
using System.Runtime.InteropServices;

namespace Retro.Compression
{
    public class LZO : Compression
    {
        private const string LzoPath = "lzo2.dll";
        
        /// <summary>
        /// Unmanaged work buffer used only by the compressor and freed in Close.
        /// </summary>
        IntPtr Memory;

        [DllImport(LzoPath, CallingConvention=CallingConvention.Cdecl)]
        private static extern int __lzo_init_v2(uint v, int s1, int s2, int s3, int s4, int s5, int s6, int s7, int s8, int s9);

        [DllImport(LzoPath, CallingConvention=CallingConvention.Cdecl)]
        private static extern int lzo1x_decompress_safe(byte[] src, int src_len, byte[] dst, ref int dst_len, IntPtr wrkmem);

        [DllImport(LzoPath, CallingConvention=CallingConvention.Cdecl)]
        private static extern int lzo1x_999_compress(byte[] src, int src_len, byte[] dst, ref int dst_len, IntPtr memory);

        public LZO()
        {
            Memory = Marshal.AllocHGlobal(0x70000);

            // Initialisation must happen before any compress or decompress call on this codec.
            __lzo_init_v2(1, -1, -1, -1, -1, -1, -1, -1, -1, -1);
        }

		public override byte[] Decompress(byte[] Source, int DecompressedSize)
        {
            // The output is allocated at the expected size. The native call also updates
            // DecompressedSize by reference.
            byte[] Output = new byte[DecompressedSize];
            // The safe decompressor reports corrupt or truncated data instead of reading or
            // writing past the buffers.
            if (lzo1x_decompress_safe(Source, Source.Length, Output, ref DecompressedSize, IntPtr.Zero) != 0)
                throw new Exception("An error occured when attempting to decompress.");
           
            return Output;
		}


		public override byte[] Compress(byte[] Source)
        {
            // LZO's worst case for data that does not compress: the input, a sixteenth more, and
            // 67 bytes.
            byte[] Output = new byte[Source.Length + Source.Length / 16 + 64 + 3];
            int OutputSize = 0;
            // OutputSize receives the number of bytes actually produced.
            lzo1x_999_compress(Source, Source.Length, Output, ref OutputSize, Memory);
            // Trims the worst-case buffer down to the real compressed length.
            Array.Resize(ref Output, OutputSize);
            return Output;
		}

		public override void Close()
		{
            // After Close this instance must not compress again, because the work buffer is gone.
            Marshal.FreeHGlobal(Memory);
		}
    }
}
