/*
 * Parses the start of a collision block from a memory stream. The header holds a fixed magic
 * value, a version, six bounding-box floats and one more int. A length-prefixed raw octree blob
 * follows, then a count-prefixed list of collision property bit arrays whose width depends on the
 * version. All reading happens in the constructor in stream order, so each step relies on the one
 * before it leaving the position at the next field.
 */
using Retro.Structures;
using System;
using System.Collections.Generic;
using System.IO;

namespace Retro.Files.Mrea
{
    class MREA_COLI
    {
        #region Variables
        // Header
        uint Always_0x01000000;
        int Size;
        uint Magic;
        ECollisionVersion Version;
        float[] AABB;
        int Unknown2;
        
        // Octree
        int OctreeSize;
        byte[] Octree;

        // Collision Properties
        int CollisionPropertyCount;
        List<bool[]> CollisionProperties = new List<bool[]>();

        // Counts
        int PropertyIndexVertexesCount;
        int PropertyIndexLinesCount;
        int PropertyIndexFacesCount;
        int LinesCount;
        int FacesCount;
        int ConnectedFacesCount;
        int VertexesCount;

        // Vectors
        List<byte> PropertyIndexVertexes = new List<byte>();
        List<byte> PropertyIndexLines = new List<byte>();
        List<byte> PropertyIndexFaces = new List<byte>();
        List<short[]> Lines = new List<short[]>();
        List<short[]> Faces = new List<short[]>();
        List<short[]> ConnectedFaces = new List<short[]>();
        List<float[]> Vertexes = new List<float[]>();
        #endregion

        #region Constructors
        public MREA_COLI(MemoryStream Reader)
        {
            Always_0x01000000 = Reader.ReadUInt();
            // The int after the first word is read only to advance the stream by four bytes.
            Reader.ReadInt();

            Magic = Reader.ReadUInt();
            // Any other value throws WrongFileException before the rest of the block is read.
            if (Magic != 0xDEAFBABE)
                throw new Misc.WrongFileException();

            // Casting does not check the value, so an undefined version still parses here; only
            // the property width below depends on it.
            Version = (ECollisionVersion)Reader.ReadInt();
            AABB    = Reader.ReadVec(6);
            Unknown2 = Reader.ReadInt();
            
            ReadOctree(Reader);
            
            CollisionPropertyCount = Reader.ReadInt();
            int PropertySize = 0;
            // Prime uses 32 bits per property entry, and Echoes and Returns use 64; a version
            // outside these three leaves PropertySize at 0.
            switch (Version)
            {
                case ECollisionVersion.Prime:
                    PropertySize = 32;
                    break;
                case ECollisionVersion.Echoes:
                    PropertySize = 64;
                    break;
                case ECollisionVersion.Returns:
                    PropertySize = 64;
                    break;
            }
            for (int z = 0; z < CollisionPropertyCount; z++)
            {
                CollisionProperties.Add(Reader.ReadBitArray(PropertySize));
            }
        }
        #endregion
        
        #region Methods (void)
        #region Prime
        /// <summary>
        /// Reads an int byte count, then exactly that many bytes; the blob is stored without being
        /// parsed.
        /// </summary>
        void ReadOctree(MemoryStream Reader)
        {
            OctreeSize = Reader.ReadInt();
            Octree     = Reader.ReadBytes(OctreeSize);
        }
        #endregion
        #endregion

        #region Methods (CCollision)
        CCollision OpenCollision(MemoryStream Reader)
        {
            CCollision Collision = new CCollision();

            return Collision;
        }
        #endregion

        #region Enums
        enum ECollisionVersion
        {
            Prime    = 3,
            Echoes   = 4,
            Returns  = 5
        }
        #endregion
    }
}
