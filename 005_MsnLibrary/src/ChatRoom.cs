using renvevio.MsnLib.Utility;

namespace renvevio.MsnLib
{
	/// <summary>
	/// A conversation of more than two users, held on one switchboard
	/// </summary>
	public class ChatRoom
	{
		/// <summary>
		/// Fixed for the room's whole lifetime.
		/// </summary>
		private readonly Switchboard _switchboard;

		public ChatRoom(Switchboard switchboard)
		{
			_switchboard = switchboard;
		}

		public Switchboard Switchboard
		{
			get { return _switchboard; }
		}
	}
}
