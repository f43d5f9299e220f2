/*
 * Declares the internal class New_CScriptObjectManager, which has no members or behavior.
 */
using Retro.Structures;
using static Retro.Misc;

namespace Retro.Managers
{
	internal class New_CScriptObjectManager
	{

	}
}
