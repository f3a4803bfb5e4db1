/*
 * Declares the two settings the reconnect plugin reads under the "Reconnect" preference category,
 * a retry count and the seconds between retries, each defaulting to 30. The list is built once and
 * exposed read-only, and no custom configuration dialog is offered.
 */
namespace Reconnect
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using renvevio.shaim;

    public class ReconnectOptions : IShaimConfigObject
    {
        readonly ReadOnlyCollection<ShaimPluginOption> options;

        public ReconnectOptions()
        {
            var list = new List<ShaimPluginOption>();
            // These keys must match the names passed to LoadSetting in the plugin.
            list.Add(new ShaimPluginOption("Retries", "Number of times to try connecting", 30));
            list.Add(new ShaimPluginOption("TimeBetRetries", "Seconds between reconnect retries", 30));
            options = new ReadOnlyCollection<ShaimPluginOption>(list);
        }

        public void ShowCustomConfiguration(ICore shaimCore) { }

        public string PreferenceCategory
        {
            get { return "Reconnect"; }
        }

        public ReadOnlyCollection<ShaimPluginOption> ConfigurationOptions
        {
            get { return options; }
        }
    }
}
