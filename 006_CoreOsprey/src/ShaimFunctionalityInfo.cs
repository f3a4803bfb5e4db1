namespace renvevio.shaim
{
	/// <summary>
	/// ShaimFunctionalityInfo represents a background functionality plugin (e.g. Growl Dispatch).
	/// </summary>
	public class ShaimFunctionalityInfo
	{
		private readonly ShaimFunctionalityPluginInfo pluginInfo;
		/// <summary>
		/// Starts null and only code in this assembly can assign it through the internal setter, so
		/// readers of Plugin must allow for null.
		/// </summary>
		private IFunctionalityPlugin _plugin;
		/// <summary>
		/// Create a new <see cref="ShaimFunctionalityInfo"/>
		/// </summary>
		/// <param name="plugininfo">The plugin information that describes the IFunctionalityPlugin object that this ShaimFunctionalityInfo manages</param>
		public ShaimFunctionalityInfo(ShaimFunctionalityPluginInfo plugininfo)
		{
			pluginInfo = plugininfo;
		}
		/// <summary>
		/// Contains descriptive information about the plugin this object wraps
		/// </summary>
		public ShaimFunctionalityPluginInfo PluginInfo
		{
			get { return pluginInfo; }
		}
		/// <summary>
		/// The IFunctionalityPlugin that this FunctionalityInfo describes
		/// </summary>
		public IFunctionalityPlugin Plugin
		{
			get { return _plugin; }
			internal set { _plugin = value; }
		}
	}
}
