/*
 * Plain settable holder for one player variable, used to pass check-in response values to the
 * manager.
 */
using System;

namespace TorroRen.Player
{
	internal class PlayerVariable : IPlayerVariable
	{
		#region IPlayerVariable Implementation

		public Guid PlayerVariableID { get; set; }

		public string Name { get; set; }

		public string Value { get; set; }

		#endregion IPlayerVariable Implementation
	}
}
