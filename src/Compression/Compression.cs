/*
 * Splits game file data into blocks and compresses or expands them through one shared codec. A
 * static slot holds the active codec, which is a ZLIB or LZO subclass chosen by SetCompressor or
 * created lazily by GetCompressor. DecompressFile reads a leading big-endian word that is either a
 * CMPD marker or the total expanded size. For Prime the rest of the data is one codec call; other
 * versions use 0x4000-byte blocks with signed 2-byte size prefixes. CompressFile writes that same
 * framing, and the Try methods keep a result only when it is smaller.
 */
using System;
using System.IO;
using Retro.Managers;

namespace Retro.Compression
{
	public abstract class Compression
	{
		public enum ECompressionType
		{
            ZLIB,
            LZO
		}

        /// <summary>
        /// At most 16384 expanded bytes per block, so a raw block's negated length still fits the
        /// signed 16-bit prefix, and a kept compressed block is shorter still.
        /// </summary>
        private const int BlockSize = 0x4000;

        private static Compression Compressor = null;
        public static ECompressionType CompressionType = ECompressionType.ZLIB;

		/// <summary>
		/// The old codec is closed before it is replaced, so each LZO instance frees its unmanaged
		/// work buffer exactly once.
		/// </summary>
		public static void SetCompressor(ECompressionType CompressionType)
		{
			if(Compressor != null)
			{
				Compressor.Close();
			}

			Compression.CompressionType = CompressionType;

			switch(CompressionType)
			{
                case ECompressionType.ZLIB: Compressor = new ZLIB(); break;
				case ECompressionType.LZO: Compressor = new LZO(); break;
			}
		}

		public static Compression GetCompressor()
		{
			// Built on first use from CompressionType, which starts as ZLIB.
			if(Compressor == null)
			{
				SetCompressor(CompressionType);
			}

			return Compressor;
		}

        /// <summary>
        /// Expects a codec to exist. Afterwards the next GetCompressor call builds a fresh one.
        /// </summary>
        public static void CloseCompressor()
        {
            Compressor.Close();
            Compressor = null;
        }

        public MemoryStream DecompressFile(Stream Source)
        {
            int Header = Source.ReadInt();
            if(Header == 0x434D5044) //"CMPD"
            {
                return DecompressFileCMPD(Source);
            }

            // Any other header value is taken as the total expanded size.
            return DecompressFile(Source, Header);
        }

        public MemoryStream DecompressFile(Stream Source, int DecompressedSize)
        {
            if(CGameManager.GetVersion() == CGameManager.EGameVersion.Prime)
            {
                // Prime data has no block framing, so the whole rest of the stream goes to the
                // codec at once.
                return new MemoryStream(Decompress(Source.ReadRemainder(), DecompressedSize));
            }

            MemoryStream Output = new MemoryStream(DecompressedSize);
            int Remaining = DecompressedSize;

            // Each block expands to at most BlockSize bytes, so a size of 40000 gives blocks of
            // 16384, 16384 and 7232. The do-while reads at least one block header even when the
            // size is zero.
            do
            {
                int ChunkSize = Math.Min(Remaining, BlockSize);
                short StoredSize = Source.ReadShort();

                //A negative size marks a block stored without compression
                if(StoredSize < 0)
                    Output.WriteBytes(Source.ReadBytes(Math.Abs(StoredSize)));
                else
                    Output.WriteBytes(Decompress(Source.ReadBytes(StoredSize), ChunkSize));

                Remaining -= ChunkSize;
            }
            while(Remaining > 0);

            Output.Position = 0;
            return Output;
        }

        /// <summary>
        /// Each CMPD block header is a skipped byte, a 3-byte big-endian compressed size and a
        /// 4-byte expanded size. Blocks whose two sizes match are copied as they are. Other blocks
        /// go back through DecompressFile with an explicit size, so their data uses the
        /// 2-byte-prefixed framing.
        /// </summary>
        private MemoryStream DecompressFileCMPD(Stream Source)
        {
            if(CGameManager.GetVersion() != CGameManager.EGameVersion.Corruption)
            {
                return new MemoryStream(new byte[64]);
            }

            int BlockCount = Source.ReadInt();
            MemoryStream Output = new MemoryStream();

            for(int i = 0; i < BlockCount; i++)
            {
                Source.ReadAByte();
                int CompressedSize = Source.ReadInt(3);
                int UncompressedSize = Source.ReadInt();
                byte[] Data = Source.ReadBytes(CompressedSize);

                if(CompressedSize == UncompressedSize)
                    Output.WriteBytes(Data);
                else
                    Output.WriteBytes(DecompressFile(new MemoryStream(Data), UncompressedSize).ToArray());
            }

            Output.Position = 0;
            return Output;
        }

        public MemoryStream CompressFile(Stream Source)
        {
            // Rewinds a stream that has been left at its end, for example one that was just
            // written.
            if(Source.Position == Source.Length)
            {
                Source.Position = 0;
            }

            if(CGameManager.GetVersion() == CGameManager.EGameVersion.Prime)
            {
                return new MemoryStream(Compress(Source.ReadRemainder()));
            }

            MemoryStream Output = new MemoryStream();

            // Block sizes are counted from the full Length, which matches reading from position 0.
            for(int Remaining = (int)Source.Length; Remaining > 0; Remaining -= BlockSize)
            {
                byte[] Block = Source.ReadBytes(Math.Min(Remaining, BlockSize));

                // The sign of the prefix mirrors the decompressor: positive means compressed,
                // negated means stored raw.
                if(TryCompress(ref Block))
                    Output.WriteShort((short)Block.Length);
                else
                    Output.WriteShort((short)-Block.Length);

                Output.WriteBytes(Block);
            }

            // The output is returned with its position at the end of the written data.
            return Output;
        }

        public bool TryCompressFile(ref MemoryStream Source)
        {
            MemoryStream Compressed = CompressFile(Source);

            // The compressed length is rounded up to 32 before comparing. A 100-byte source
            // compressing to 70 gives 96, which is kept; compressing to 97 gives 128, which is
            // dropped.
            if(Misc.RoundUp((int)Compressed.Length, 32) < Source.Length)
            {
                // On success the caller's stream is disposed and replaced. On failure the caller
                // keeps its own stream, but it has been read to the end.
                Source.Dispose();
                Source = Compressed;
                return true;
            }

            Compressed.Dispose();
            return false;
        }

        public bool TryCompress(ref byte[] Source)
        {
            byte[] Compressed = Compress(Source);

            // Only a strictly smaller result replaces the array; an equal length keeps the
            // original.
            if(Compressed.Length < Source.Length)
            {
                Source = Compressed;
                return true;
            }

            return false;
        }

		/// <summary>
		/// The expected size is passed in because each codec sizes its output buffer from it up
		/// front.
		/// </summary>
		public abstract byte[] Decompress(byte[] Source, int DecompressedSize);
		public abstract byte[] Compress(byte[] Source);
		public abstract void Close();
	}
}
