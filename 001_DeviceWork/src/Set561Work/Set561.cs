/*
 * Declares a device type deriving from DeviceBase, adding no members of its own.
 */
using DeviceWork;
using Logging;

namespace Set561Work
{
	/// <summary>
	/// SET-561M
	/// </summary>
	public class Set561 : DeviceBase
	{
		/// <summary>
		/// Parameterless constructor that does no initialization of its own.
		/// </summary>
		public Set561()
		{
		}
	}
}
