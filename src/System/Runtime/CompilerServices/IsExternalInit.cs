using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
	/// <summary>
	/// Used by compiler to mark external init properties.
	/// </summary>
	internal class IsExternalInit
	{
	}
}
