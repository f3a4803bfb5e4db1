using System;
using System.Collections.ObjectModel;
namespace renvevio.shaim
{
	/// <summary>
	/// Stores information describing a plugin configuration prompt.
	/// </summary>
	public class ShaimPluginOption
	{
		/// <summary>
		/// Return the string representation of a preference default value.
		/// </summary>
		/// <param name="value">The preference default value</param>
		/// <returns>Its string representation</returns>
		public static string DefaultValueToString(object value)
		{
			if (value == null)
				return "";
			// Strings are returned before the numeric parse, so "007" stays "007".
			if (value is string)
				return value.ToString();
			if (value is bool)
				return (bool)value ? "Yes" : "No";
			long retVal;
			// Other values whose text parses as a long are reformatted, so a byte 7 gives "7". A
			// double 1.5 does not parse and falls through to its own ToString.
			if (long.TryParse(value.ToString(), out retVal))
				return retVal.ToString();
			return value.ToString();
		}
		private readonly CustomActionHandler customAction;
		private readonly ChoicesListHandler choicesList;
		private readonly string preferenceKey;
		private readonly string prompt;
		private readonly object defaultValue;
		/// <summary>
		/// Shorthand for an option with neither a custom action nor a choices list.
		/// </summary>
		public ShaimPluginOption(string preferencekey, string prompt, object defaultvalue)
			: this(preferencekey, prompt, defaultvalue, null, null)
		{
		}
		public ShaimPluginOption(string preferencekey,
								 string prompt,
								 object defaultvalue,
								 CustomActionHandler customActionDelegate,
								 ChoicesListHandler choicesListDelegate)
		{
			this.preferenceKey = preferencekey;
			this.prompt = prompt;
			this.defaultValue = defaultvalue;
			this.customAction = customActionDelegate;
			this.choicesList = choicesListDelegate;
		}
		/// <summary>
		/// Signature of the method that handles a custom action invocation by the plugin option whenever the value changes.
		/// </summary>
		/// <param name="core">The shaim core instance</param>
		/// <param name="preferencekey">The preference being modified</param>
		/// <param name="value">The new value</param>
		/// <returns>Whether the new value was accepted</returns>
		public delegate bool CustomActionHandler(ICore core, string preferencekey, object value);
		/// <summary>
		/// Signature of the method that provides a list of local choices for the plugin property
		/// </summary>
		/// <param name="core">The shaim core instance</param>
		/// <param name="selectedindex">An index to be returned indicating the currently selected value.  This is highlighted in the config prompt UI.</param>
		/// <returns>A collection of string choices for the prompt</returns>
		public delegate Collection<string> ChoicesListHandler(ICore core, ref int selectedindex);
		/// <summary>
		/// Raise the "custom action" event, which indicates the value of this option has changed
		/// </summary>
		/// <param name="core">The shaim core instance</param>
		/// <param name="newvalue">The new value</param>
		/// <returns>Whether the new value was accepted</returns>
		public bool RaiseCustomAction(ICore core, object newvalue)
		{
			// With no handler, every new value counts as rejected.
			return customAction != null && customAction(core, preferenceKey, newvalue);
		}
		/// <summary>
		/// Get a list of strings representing possible values for this option
		/// </summary>
		/// <param name="core">The shaim core instance</param>
		/// <param name="selectedindex">An index to be returned based on the currently selected choice (used to highlight the choice in the config prompt UI)</param>
		/// <returns>A <see cref="Collection{T}"/> of possible strings for the represented preference</returns>
		public Collection<string> GetChoices(ICore core, ref int selectedindex)
		{
			// Returns null, not an empty list, when there is no choices handler. A handler that
			// returns null makes the Collection constructor throw.
			return choicesList == null ? null : new Collection<string>(choicesList(core, ref selectedindex));
		}
		/// <summary>
		/// The preference key for this option (the value to be stored by the core)
		/// </summary>
		public string PreferenceKey
		{
			get { return preferenceKey; }
		}
		/// <summary>
		/// The prompt to be displayed with this option in the UI
		/// </summary>
		public string Prompt
		{
			get { return prompt; }
		}
		/// <summary>
		/// The default value of this option
		/// </summary>
		internal Object DefaultValue
		{
			get { return defaultValue; }
		}
	}
	/// <summary>
	/// Stores a configuration prompt as a base type for a specifically data-typed prompt.
	/// </summary>
	public abstract class ShaimConfigPrompt
	{
		private readonly ShaimPluginOption pluginOption;
		/// <summary>
		/// Create a ShaimConfigPrompt
		/// </summary>
		/// <param name="spo">The ShaimPluginOption behind this prompt</param>
		protected ShaimConfigPrompt(ShaimPluginOption spo)
		{
			// Prompt dereferences this, so spo must not be null.
			this.pluginOption = spo;
		}
		/// <summary>
		/// The prompt to show with this option in the config UI
		/// </summary>
		public string Prompt
		{
			get { return pluginOption.Prompt; }
		}
		/// <summary>
		/// The ShaimPluginOption behind this prompt
		/// </summary>
		public ShaimPluginOption PluginOption
		{
			get { return pluginOption; }
		}
	}
}
