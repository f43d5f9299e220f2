using Retro.Structures;
using Retro.Misc;

namespace Retro.Managers
{
	/// <summary>
	/// Empty; it holds nothing yet.
	/// </summary>
	internal class New_CScriptObjectManager
	{

	}
}
