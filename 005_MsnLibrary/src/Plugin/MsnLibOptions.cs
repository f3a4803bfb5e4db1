/*
 * Declares the plugin's settings to the core: a Server option and a Port option (default 1863)
 * under the "MsnLib" preference category. There is no custom configuration dialog.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using renvevio.shaim;

namespace MsnLib
{
    public class MsnLibOptions : IShaimConfigObject
    {
        /// <summary>
        /// Built once in the constructor and handed out read-only, so callers cannot add or remove
        /// options.
        /// </summary>
        private readonly ReadOnlyCollection<ShaimPluginOption> options;

        public MsnLibOptions()
        {
            List<ShaimPluginOption> configoptions = new List<ShaimPluginOption>();
            configoptions.Add(new ShaimPluginOption("Server", "Login server", "messenger.hotmail.com", null, null));
            configoptions.Add(new ShaimPluginOption("Port", "Port", 1863, null, null));
            options = new ReadOnlyCollection<ShaimPluginOption>(configoptions);
        }

        public string PreferenceCategory { get { return "MsnLib"; } }
        public ReadOnlyCollection<ShaimPluginOption> ConfigurationOptions { get { return options; } }

        /// <summary>
        /// Left empty because the generic options list covers everything.
        /// </summary>
        public void ShowCustomConfiguration(ICore shaimCore) {} 
    }
}
