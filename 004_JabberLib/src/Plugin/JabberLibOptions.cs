/*
 * Describes the four settings the host shows for this protocol: server, port, domain and resource.
 * Port and resource start at the defaults. JabberLibPlugin reads the same defaults before any
 * settings load, and reads the stored values back by key in LoadConfig.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace renvevio.shaim.JabberLib
{
    public class JabberLibOptions : IShaimConfigObject
    {
        public const int DEFAULT_PORT = 5222;
        public const string DEFAULT_RESOURCE = "Home";

        /// <summary>
        /// Built once in the constructor and exposed read-only, so the set of options cannot change
        /// after construction.
        /// </summary>
        private readonly ReadOnlyCollection<ShaimPluginOption> options;

        public JabberLibOptions()
        {
            var opts = new List<ShaimPluginOption>();
            opts.Add(new ShaimPluginOption("Server",
                "Jabber server", "", null, null));
            opts.Add(new ShaimPluginOption("Port",
                "Port", DEFAULT_PORT, null, null));
            opts.Add(new ShaimPluginOption("Domain",
                "Domain", "", null, null));
            opts.Add(new ShaimPluginOption("Resource",
                "Resource", DEFAULT_RESOURCE, null, null));
            // The preference keys given here are the ones LoadConfig matches, compared in lower
            // case.
            this.options = new ReadOnlyCollection<ShaimPluginOption>(opts);
        }

        #region IShaimConfigObject Members

        public void ShowCustomConfiguration(ICore shaimCore)
        {
        }
        public string PreferenceCategory
        {
            get { return "JabberLib"; }
        }
        public ReadOnlyCollection<ShaimPluginOption> ConfigurationOptions
        {
            get { return this.options; }
        }

        #endregion
    }
}
