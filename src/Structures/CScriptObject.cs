/*
 * Models one script instance with a type, ID, name, typed properties and links both ways:
 * Connections are links it sends and ForeignConnections are links other objects send to it. Links
 * built from object references are registered on both ends, while ID-only links leave TargetObject
 * null until CArea.SetupObjectConnections resolves them. Removing from either side also updates
 * the other side when that object is known. Copy duplicates the properties but reuses the same
 * CConnection objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Retro.Managers;

namespace Retro.Structures
{
    public class CScriptObject
    {
        /// <summary>
        /// A cached copy of the "Name" property; UpdateName and SetName keep the two in step.
        /// </summary>
        public string Name;

        public string Type { get; set; }
        public uint ID { get; set; }
        public List<CProperty> Properties { get; set; }

        public List<CConnection> Connections;
        public List<CConnection> ForeignConnections;

        /// <summary>
        /// ID-only link: TargetObject and SourceObject stay null, and the target's
        /// ForeignConnections is not touched.
        /// </summary>
        public void AddConnection(uint State, uint Message, uint TargetID)
        {
            CConnection Connection = new CConnection(State, Message, TargetID, this.ID);
            this.Connections.Add(Connection);
        }

        public void AddConnection(string State, string Message, uint TargetID)
        {
            // Names are looked up in the "ScriptObjectState" and "ScriptObjectMessage" enums; if
            // either key is missing from EnumList, this throws KeyNotFoundException before
            // anything is added.
            CScriptObjectManager.CScriptObjectEnum StateList = CScriptObjectManager.EnumList["ScriptObjectState"];
            CScriptObjectManager.CScriptObjectEnum MessageList = CScriptObjectManager.EnumList["ScriptObjectMessage"];

            this.AddConnection(StateList.GetEnumValue(State), MessageList.GetEnumValue(Message), TargetID);
        }

        public void AddConnection(uint State, uint Message, CScriptObject TargetObject)
        {
            CConnection Connection = new CConnection(State, Message, TargetObject, this);
            this.Connections.Add(Connection);
            // TargetObject must not be null, because the constructor reads its ID.
            TargetObject.AddForeignConnection(Connection);
        }

        public void AddConnection(string State, string Message, CScriptObject TargetObject)
        {
            CScriptObjectManager.CScriptObjectEnum StateList = CScriptObjectManager.EnumList["ScriptObjectState"];
            CScriptObjectManager.CScriptObjectEnum MessageList = CScriptObjectManager.EnumList["ScriptObjectMessage"];

            this.AddConnection(StateList.GetEnumValue(State), MessageList.GetEnumValue(Message), TargetObject);
        }

        public void RemoveConnection(CConnection Connection)
        {
            this.Connections.Remove(Connection);

            // For an ID-only link TargetObject is null, so only this object's list changes.
            if (Connection.TargetObject != null)
                Connection.TargetObject.ForeignConnections.Remove(Connection);
        }

        public void RemoveConnections()
        {
            // Takes the first connection each time, because RemoveConnection changes the list
            // being walked.
            while (this.Connections.Count > 0)
                this.RemoveConnection(this.Connections.First());
        }

        public void AddForeignConnection(CConnection Connection)
        {
            this.ForeignConnections.Add(Connection);
        }

        /// <summary>
        /// Mirrors RemoveConnection from the receiving end: the link leaves this object's incoming
        /// list and, when the sender is known, the sender's outgoing list.
        /// </summary>
        public void RemoveForeignConnection(CConnection Connection)
        {
            this.ForeignConnections.Remove(Connection);

            if (Connection.SourceObject != null)
                Connection.SourceObject.Connections.Remove(Connection);
        }

        public void RemoveForeignConnections()
        {
            while (this.ForeignConnections.Count > 0)
                this.RemoveForeignConnection(this.ForeignConnections.First());
        }

        public void CopyConnections(CScriptObject DestinationObject)
        {
            // Each known sender gains a new link with the same state and message pointing at
            // DestinationObject, which also lands in DestinationObject's ForeignConnections
            // through AddConnection.
            foreach (CConnection Connection in this.ForeignConnections)
                if (Connection.SourceObject != null)
                    Connection.SourceObject.AddConnection(Connection.State, Connection.Message, DestinationObject);

            // Outgoing links are copied as the same CConnection objects, so their SourceObject and
            // SourceID still name this object.
            DestinationObject.Connections = new List<CConnection>(this.Connections);
        }

        public CScriptObject()
        {
            this.Connections = new List<CConnection>();
            this.ForeignConnections = new List<CConnection>();
            this.Properties = new List<CProperty>();
        }

        public CScriptObject Copy()
        {
            // The parameterless form copies outgoing connections.
            return this.Copy(true);
        }

        /// <summary>
        /// The copy starts with no incoming links (CopyConnections gives it the original's). Copied
        /// connections are the same CConnection objects as the original's.
        /// </summary>
        public CScriptObject Copy(bool CopyConnections)
        {
            // Shallow copy the object
            CScriptObject NewObject = (CScriptObject)this.MemberwiseClone();

            // Set deep copies of the necessary properties
            NewObject.ForeignConnections = new List<CConnection>();
            // With false the copy has no links in either direction.
            if (CopyConnections)
                NewObject.Connections = new List<CConnection>(this.Connections);
            else
                NewObject.Connections = new List<CConnection>();

            // Each property is a new CProperty, but Value is passed as it is, so a mutable object
            // stored in Value is shared with the original.
            NewObject.Properties = this.CopyProperties();

            return NewObject;
        }

        public List<CProperty> CopyProperties()
        {
            List<CProperty> CopiedProperties = new List<CProperty>();

            foreach (CProperty Prop in this.Properties)
                CopiedProperties.Add(new CProperty(Prop.Name, Prop.Type, Prop.ID, Prop.Value, Prop.Specification));

            return CopiedProperties;
        }

        /// <summary>
        /// Matches the name exactly and case-sensitively, and throws a plain Exception when no
        /// property has it.
        /// </summary>
        public CProperty GetProperty(string PropertyName)
        {
            foreach (CProperty Prop in this.Properties)
                if (Prop.Name.Equals(PropertyName))
                    return Prop;

            throw new Exception();
        }

        /// <summary>
        /// Without a "Name" property, Name keeps its old value and that is returned; a non-string
        /// Value throws InvalidCastException.
        /// </summary>
        public string UpdateName()
        {
            foreach (CProperty Prop in this.Properties)
            {
                if (Prop.Name.Equals("Name"))
                {
                    this.Name = ((string)Prop.Value);
                    break;
                }
            }

            return this.Name;
        }

        public void SetName(string Name)
        {
            // The field is set even when no "Name" property exists to carry the value.
            this.Name = Name;

            foreach (CProperty Prop in this.Properties)
            {
                if (Prop.Name.Equals("Name"))
                {
                    Prop.Value = Name;
                    break;
                }
            }
        }

        /// <summary>
        /// Edits only this object's list; the targets keep the removed links in their
        /// ForeignConnections.
        /// </summary>
        public void RemoveConnections(uint TargetID)
        {
            List<CConnection> ConnectionsToRemove = new List<CConnection>();

            foreach (CConnection Connection in this.Connections)
                if (Connection.TargetID == TargetID)
                    ConnectionsToRemove.Add(Connection);

            foreach (CConnection Connection in ConnectionsToRemove)
                this.Connections.Remove(Connection);
        }

        /// <summary>
        /// The ID fields are always set; the object references are set only by the object
        /// constructor or later resolution.
        /// </summary>
        public class CConnection
        {
            public uint State;
            public uint Message;

            public uint TargetID;
            public CScriptObject TargetObject;

            public uint SourceID;
            public CScriptObject SourceObject;

            public CConnection(uint State, uint Message, uint TargetID, uint SourceID)
            {
                this.State = State;
                this.Message = Message;
                this.TargetID = TargetID;
                this.SourceID = SourceID;
            }

            public CConnection(uint State, uint Message, CScriptObject TargetObject, CScriptObject SourceObject)
            {
                this.State = State;
                this.Message = Message;
                this.TargetObject = TargetObject;
                this.SourceObject = SourceObject;
                // IDs are read once here, so changing an object's ID later leaves TargetID and
                // SourceID at the old values.
                this.TargetID = TargetObject.ID;
                this.SourceID = SourceObject.ID;
            }
        }

        public class CProperty
        {
            public string Name { get; set; }
            public EPropertyType Type { get; set; }
            public string Specification { get; set; }
            public uint ID { get; set; }
            public Object Value { get; set; }

            public CProperty()
            {
            }

            public CProperty(string Name, EPropertyType Type, uint ID, Object Value)
            {
                this.Name = Name;
                this.Type = Type;
                this.ID = ID;
                this.Value = Value;
            }

            public CProperty(string Name, EPropertyType Type, Object Value)
            {
                this.Name = Name;
                this.Type = Type;
                // ID here refers to the property itself, so a property built this way keeps ID 0.
                this.ID = ID;
                this.Value = Value;
            }

            public CProperty(string Name, EPropertyType Type, uint ID, Object Value, string Specification)
            {
                this.Name = Name;
                this.Type = Type;
                this.ID = ID;
                this.Value = Value;
                this.Specification = Specification;
            }
        }

        public enum EPropertyType
        {
            Struct = 0x0,
            StructNoCount = 0x1,
            Long = 0x2,
            Float = 0x3,
            Vector3f = 0x4,
            Bool = 0x5,
            String = 0x6,
            Color = 0x7,
            File = 0x8,
            Sound = 0x9,
            Enum = 0xA,
            BitArray = 0xB,
            Array = 0xC,
            UNKNOWN = 0xD
        }   // Type indicators for script instances
    }
}
