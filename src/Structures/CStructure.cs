/*
 * Base for asset wrappers: it holds an asset ID, a type tag and a CanClose flag, with Open, Save
 * and Close doing nothing unless overridden. Update reports this ID to the asset manager as
 * changed.
 */
using System;
using System.IO;

using Retro.Files;
using Retro.Managers;

namespace Retro.Structures
{
    public class CStructure
    {
        public ulong AssetID;
        public string Type;
        public bool CanClose = true;

        public CStructure(ulong AssetID)
        {
            this.AssetID = AssetID;
            this.Type = "NONE";
        }

        public CStructure() { }

        public virtual void Open() { }

        public virtual void Save(System.IO.Stream Stream) { }
        public virtual void Close() { }

        public void Update()
        {
            CAssetManager.SetAssetUpdatedStructure(this.AssetID);
        }
    }
}
