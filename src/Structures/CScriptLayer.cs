/*
 * A named group of script instances with its own asset dependency list, an active flag and two
 * string lists. Removing an instance first unlinks the connections it sends; Close nulls every
 * list, so the layer cannot be used afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Retro.Structures
{
    public class CScriptLayer
    {
        public string Name { get; set; }
        public byte[] ID { get; set; }
        public List<CDependency> Assets { get; set; }
        public bool Active { get; set; }
        public List<CScriptObject> Instances;
        public List<String> RelList1;
        public List<String> RelList2;

        public CScriptLayer()
        {
            // New layers start active, with an empty name and empty lists.
            this.Name = "";
            this.Active = true;
            this.Assets = new List<CDependency>();
            this.Instances = new List<CScriptObject>();
            this.RelList1 = new List<string>();
            this.RelList2 = new List<string>();
        }

        public void Close()
        {
            this.Name = null;
            this.ID = null;
            this.Assets = null;
            this.Instances = null;
            this.RelList1 = null;
            this.RelList2 = null;
        }

        /// <summary>
        /// A miss returns a fresh empty object with ID 0 instead of null, so callers cannot detect
        /// a miss by a null check.
        /// </summary>
        public CScriptObject GetInstanceByID(uint InstanceID)
        {
            foreach (CScriptObject Object in this.Instances)
                if (Object.ID == InstanceID)
                    return Object;

            return new CScriptObject();
        }

        /// <summary>
        /// Returns -1 when the instance is not in this layer and 0 after removal; only its outgoing
        /// connections are removed, so links other objects send to it stay in their lists.
        /// </summary>
        public int RemoveInstance(CScriptObject Instance)
        {
            if (!this.Instances.Contains(Instance))
                return -1;
            else
            {
                Instance.RemoveConnections();
                this.Instances.Remove(Instance);
                return 0;
            }
        }

        public void RemoveAllInstances()
        {
            // Takes the first instance each time until none remain, because removing inside a
            // foreach would break the enumeration.
            while (this.Instances.Count > 0)
                this.RemoveInstance(this.Instances.First());
        }

        public int RemoveInstanceByID(uint InstanceID)
        {
            foreach (CScriptObject Object in this.Instances)
            {
                if (Object.ID == InstanceID)
                {
                    Object.RemoveConnections();
                    // Returning right after Remove is what keeps the foreach valid after the list
                    // has changed.
                    this.Instances.Remove(Object);

                    return 0;
                }
            }

            return -1;
        }

        /// <summary>
        /// Appends without checking for duplicates or clashing IDs.
        /// </summary>
        public void AddInstance(CScriptObject Instance)
        {
            this.Instances.Add(Instance);
        }

        public void AddAsset(ulong AssetID, string Type)
        {
            this.Assets.Add(new CDependency(AssetID, Type));
        }
    }
}
