/*
 * Exception for when shaim is not connected to the network. It can carry the contact that hit the
 * failure, whose display name and protocol plugin name then make up the message, and that contact
 * is written to serialization data under "Contact".
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Permissions;
namespace renvevio.shaim
{
	/// <summary>
	/// Class representing an exception pertaining to the Shaim client not being logged in
	/// </summary>
	[Serializable]
	public class ShaimNotLoggedInException : Exception
	{
		/// <summary>
		/// Set only by the contact constructor. Message and GetObjectData read it.
		/// </summary>
		private readonly ShaimContact _target;
		public ShaimNotLoggedInException()
			: base("shaim is not connected to the network")
		{
		}
		/// <summary>
		/// No text goes to the base class, so a null target leaves Message on the default Exception
		/// text, not the not-connected text.
		/// </summary>
		public ShaimNotLoggedInException(ShaimContact target)
		{
			_target = target;
		}
		public ShaimNotLoggedInException(string reason)
			: base(reason)
		{
		}
		public ShaimNotLoggedInException(string reason, Exception innerException)
			: base(reason, innerException)
		{
		}
		protected ShaimNotLoggedInException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info != null)
				info.AddValue("Contact", _target);
			base.GetObjectData(info, context);
		}
		public override string Message
		{
			get
			{
				if (_target == null)
					return base.Message;
				// For example, contact "X" on a plugin shown as "Y" gives "X is not connected to
				// the Y network".
				return string.Format(CultureInfo.CurrentCulture,
				                     "{0} is not connected to the {1} network",
				                     _target.DisplayName,
				                     _target.Protocol.PluginInfo.DisplayName);
			}
		}
		/// <summary>
		/// The contact (if any) that raised this exception
		/// </summary>
		public ShaimContact Contact
		{
			get { return _target; }
		}
	}
}
