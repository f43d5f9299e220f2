/*
 * Holds one area's loaded contents: its name table, transform, bounds, links to other areas,
 * dependencies, docks and script layers. Reading and writing go through an MREA file object,
 * either a kept backing object or a temporary one built from the asset ID. Close drops the
 * contents and Open refills them, with Opened guarding against a second load.
 * SetupObjectConnections runs over the filled layers and turns each connection's target ID into
 * object references across all layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Retro.Files;
using Retro.Managers;

namespace Retro.Structures
{
    public class CArea : CStructure
    {
        /// <summary>
        /// Set only after a successful load; Open does nothing while it is true, which is why Close
        /// must reset it before a reload.
        /// </summary>
        public bool Opened = false;
        /// <summary>
        /// When set, Open and Save reuse this MREA object and never close it here.
        /// </summary>
        private MREA MREABacking;

        public CStringTable Name;
        public ulong AreaID;
        public float[] TransformationMatrix;
        public float[] BoundingBox;
        public List<ulong> ConnectedAreas;
        public int unknown;

        public List<CDependency> Assets;
        public List<CDock> Docks;
        public int unknownReturns;
        public string InternalName;

        public List<CScriptLayer> Layers;
        public CScriptLayer GeneratedObjects;

        public CArea(ulong AssetID)
        {
            this.AssetID = AssetID;
            this.Type = "MREA";
            this.TransformationMatrix = new float[12];
            this.BoundingBox = new float[6];
            this.Assets = new List<CDependency>();
            this.Docks = new List<CDock>();
            this.Layers = new List<CScriptLayer>();
            this.ConnectedAreas = new List<ulong>();
        }

        public override void Open()
        {
            if (!this.Opened)
            {
                // A backing object takes precedence over the asset manager, so an area bound with
                // SetMREABacking is read from that object even if its asset ID is unknown.
                if (this.MREABacking != null)
                {
                    this.MREABacking.OpenArea(this);
                    this.Opened = true;

                    return;
                }

                // When the asset manager does not know the ID, nothing is loaded and Opened stays
                // false, so a later Open tries again.
                if (CAssetManager.AssetExists(this.AssetID))
                {
                    MREA MREA = new MREA(this.AssetID);
                    MREA.OpenArea(this);

                    MREA.Close();
                    this.Opened = true;
                }
            }
        }

        /// <summary>
        /// Builds a new MREA from the ID; the area keeps it for every later Open and Save.
        /// </summary>
        public void SetMREABacking(ulong AssetID)
        {
            this.MREABacking = new MREA(AssetID);
        }

        public void SetMREABacking(Retro.Files.MREA MREA)
        {
            this.MREABacking = MREA;
        }

        public MREA GetMREABacking()
        {
            return this.MREABacking;
        }

        /// <summary>
        /// The area is first copied into the MREA by SaveArea, then Write sends it to the stream,
        /// compressed or not according to the global CGameManager.CompressAreas setting.
        /// </summary>
        public override void Save(Stream Writer)
        {
            MREA MREA;

            if (this.MREABacking == null)
                MREA = new MREA(this.AssetID);
            else
                MREA = this.MREABacking;

            MREA.SaveArea(this);
            MREA.Write(Writer, CGameManager.CompressAreas);

            // Like Open, a temporary MREA is closed once used.
            if (this.MREABacking == null)
                MREA.Close();
        }

        /// <summary>
        /// Layers are closed before they are dropped, because Close on a layer releases its own
        /// lists. After this the area must be reopened; Open refills the empty layer list.
        /// </summary>
        public override void Close()
        {
            this.Name = null;
            this.TransformationMatrix = null;
            this.BoundingBox = null;
            this.ConnectedAreas = null;
            this.Assets = null;
            this.Docks = null;
            this.InternalName = null;

            foreach (CScriptLayer Layer in this.Layers)
                Layer.Close();

            if (this.GeneratedObjects != null)
                this.GeneratedObjects.Close();

            this.Layers = new List<CScriptLayer>();
            this.GeneratedObjects = null;
            this.Opened = false;
        }

        // This can be called to return a name for this area.
        // Will return a string preceded with '!!' if there's no name string available
        public string GetName()
        {
            // Any failure reading the first string falls through to the catch, including a null
            // Name or an empty table.
            try
            {
                return this.Name.GetString(0);
            }
            catch
            {
                // The plain "No Name" text is used only when InternalName is also null.
                if (this.InternalName != null)
                    return "!!" + this.InternalName;
                else
                    return "No Name";
            }
        }

        public CScriptLayer GetLayer(string LayerName)
        {
            // Layer names must match exactly and case-sensitively.
            try
            {
                foreach (CScriptLayer Layer in this.Layers)
                    if (Layer.Name.Equals(LayerName))
                        return Layer;

                throw new Exception();
            }
            catch
            {
                // Every miss, and any exception inside the loop such as a null Layers list or a
                // layer with a null Name, ends as a plain Exception with no message.
                throw new Exception();
            }
        }

        /// <summary>
        /// An index outside Layers throws from the list indexer before anything is removed.
        /// </summary>
        public void DeleteLayer(int LayerNo)
        {
            this.DeleteLayer(this.Layers[LayerNo]);
        }

        public void DeleteLayer(CScriptLayer Layer)
        {
            // A layer that is not part of this area is ignored; otherwise each instance has its
            // outgoing connections removed before the layer leaves the list.
            if (this.Layers.Contains(Layer))
            {
                Layer.RemoveAllInstances();
                this.Layers.Remove(Layer);
            }
        }

        public void SetupObjectConnections()
        {
            // Maps instance IDs to objects over every layer and then the generated objects; when
            // two objects share an ID, the first one found keeps the slot and the other's
            // connections are never resolved.
            Dictionary<uint, CScriptObject> Links = new Dictionary<uint, CScriptObject>();

            foreach (CScriptLayer Layer in this.Layers)
                foreach (CScriptObject Object in Layer.Instances)
                    if (!Links.ContainsKey(Object.ID))
                        Links.Add(Object.ID, Object);

            if (this.GeneratedObjects != null)
                foreach (CScriptObject Object in this.GeneratedObjects.Instances)
                    if (!Links.ContainsKey(Object.ID))
                        Links.Add(Object.ID, Object);

            foreach (KeyValuePair<uint, CScriptObject> Pair in Links)
            {
                for (int x = 0; x < Pair.Value.Connections.Count; x++)
                {
                    CScriptObject.CConnection Connection = Pair.Value.Connections[x];
                    // The source is set for every connection, even when its target is not found.
                    Connection.SourceObject = Pair.Value;

                    // Each call appends to the target's ForeignConnections without checking, so
                    // running this twice over the same objects lists each link twice.
                    try
                    {
                        // A TargetID with no matching instance throws KeyNotFoundException here,
                        // which is swallowed, leaving TargetObject as it was.
                        CScriptObject TargetObject = Links[Connection.TargetID];
                        Connection.TargetObject = TargetObject;
                        TargetObject.ForeignConnections.Add(Connection);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// A dock holds point coordinates plus links; each DockConnection names an area by ID and a
        /// dock by number.
        /// </summary>
        public class CDock
        {
            public List<DockConnection> Connections;
            public List<float[]> Coordinates;

            public CDock()
            {
                this.Connections = new List<DockConnection>();
                this.Coordinates = new List<float[]>();
            }

            public class DockConnection
            {
                public ulong AreaID;
                public int DockNumber;

                public DockConnection() { }

                public DockConnection(ulong AreaID, int DockNumber)
                {
                    this.AreaID = AreaID;
                    this.DockNumber = DockNumber;
                }
            }
        }
    }
}
