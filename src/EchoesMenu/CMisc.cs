using Retro;
using Retro.Managers;
using Retro.Structures;

namespace EchoesMenu
{
    /// <summary>
    /// The program's helpers; the console and number helpers come from Retro.Misc.
    /// </summary>
    class CMisc : Misc
    {
        /// <summary>
        /// Makes whatever sends Conn also reach Target with Message: a relay placed in Layer is
        /// zeroed by Conn's source under Conn's state, and sends Message to Target on Zero.
        /// </summary>
        public static void Connect(CScriptLayer Layer, CScriptObject.CConnection Conn, CScriptObject Target, uint Message)
        {
            CScriptObject Relay = CMenuInstances.GetRelay();
            Relay.SetName("Connect " + Conn.SourceObject.Name + " to " + Target.Name);
            Layer.AddInstance(Relay);

            uint SetToZero = CScriptObjectManager.EnumList["ScriptObjectMessage"].GetEnumValue("SetToZero");
            uint Zero = CScriptObjectManager.EnumList["ScriptObjectState"].GetEnumValue("Zero");
            Conn.SourceObject.AddConnection(Conn.State, SetToZero, Relay);
            Relay.AddConnection(Zero, Message, Target);
        }
    }
}
