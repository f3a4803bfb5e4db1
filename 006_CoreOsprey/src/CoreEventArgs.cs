using System;
using System.Collections.ObjectModel;
namespace renvevio.shaim
{
	/// <summary>
	/// Describes a name-value event from the core.
	/// </summary>
	public class InternalEventArgs : EventArgs
	{
		/// <summary>
		/// Both values are stored as given with no checks, so EventName may be null and Parameters
		/// may be empty.
		/// </summary>
		private readonly string eventName;
		private readonly ReadOnlyCollection<object> parameters;
		/// <summary>
		/// Create a new <see cref="InternalEventArgs"/>
		/// </summary>
		public InternalEventArgs(string eventName, object[] parameters)
		{
			this.eventName = eventName;
			// ReadOnlyCollection wraps the passed array instead of copying it, so later writes to
			// that array by the caller show through Parameters. A null array throws
			// ArgumentNullException here.
			this.parameters = new ReadOnlyCollection<object>(parameters);
		}
		/// <summary>
		/// The name of the event
		/// </summary>
		public string EventName
		{
			get { return eventName; }
		}
		/// <summary>
		/// An array of parameters passed with the event
		/// </summary>
		public ReadOnlyCollection<object> Parameters
		{
			get { return parameters; }
		}
	}
	/// <summary>
	/// Describes a preference change event from the core.
	/// </summary>
	public class PreferencesUpdatedEventArgs : EventArgs
	{
		private readonly string category;
		private readonly string setting;
		/// <summary>
		/// Create a new <see cref="PreferencesUpdatedEventArgs"/>
		/// </summary>
		/// <param name="category">The category of the setting that was updated</param>
		/// <param name="setting">The preference that was updated</param>
		public PreferencesUpdatedEventArgs(string category, string setting)
		{
			this.category = category;
			this.setting = setting;
		}
		/// <summary>
		/// The category that has been updated
		/// </summary>
		public string Category
		{
			get { return category; }
		}
		/// <summary>
		/// The setting within this category that has been updated
		/// </summary>
		public string Setting
		{
			get { return setting; }
		}
	}
	/// <summary>
	/// Describes an available status change event from the core.
	/// </summary>
	public class AvailableStatusEventArgs : EventArgs
	{
		private readonly ShaimStatusMessage currentStatusMessage;
		/// <summary>
		/// Create a new <see cref="AvailableStatusEventArgs"/>
		/// </summary>
		/// <param name="current">The current status message</param>
		public AvailableStatusEventArgs(ShaimStatusMessage current)
		{
			currentStatusMessage = current;
		}
		/// <summary>
		/// The current status message
		/// </summary>
		public ShaimStatusMessage CurrentStatusMessage
		{
			get { return currentStatusMessage; }
		}
	}
}
