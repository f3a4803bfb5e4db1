/*
 * Event arguments that carry one ContactGroupEventType, fixed at construction and exposed
 * read-only.
 */
using System;

namespace DefaultUI
{
	public class ContactGroupEventArgs : EventArgs
	{
		private ContactGroupEventType eventType;

		public ContactGroupEventArgs(ContactGroupEventType eventType)
		{
			this.eventType = eventType;
		}

		public ContactGroupEventType EventType
		{
			get { return this.eventType; }
		}
	}
}
