/*
 * Event arguments that carry one MetaContactEventType, fixed at construction and exposed
 * read-only.
 */
using System;

namespace DefaultUI
{
	public class MetaContactEventArgs : EventArgs
	{
		private MetaContactEventType eventType;

		public MetaContactEventArgs(MetaContactEventType eventType)
		{
			this.eventType = eventType;
		}

		public MetaContactEventType EventType
		{
			get { return this.eventType; }
		}
	}
}
