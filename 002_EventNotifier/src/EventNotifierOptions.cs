using System.Collections.Generic;
using System.Collections.ObjectModel;
using renvevio.shaim;

namespace EventNotifier
{
    /// <summary>
    /// The configuration object of the EventNotifier: its settings are edited in the <see cref="ConfigPanel"/>.
    /// </summary>
    public class EventNotifierOptions : IShaimConfigObject
    {
        /// <summary>
        /// Wraps a list no other code holds, so this collection always stays empty.
        /// </summary>
        private readonly ReadOnlyCollection<ShaimPluginOption> options =
            new ReadOnlyCollection<ShaimPluginOption>(new List<ShaimPluginOption>());

        public string PreferenceCategory
        {
            get { return "EventNotifier"; }
        }

        public ReadOnlyCollection<ShaimPluginOption> ConfigurationOptions
        {
            get { return options; }
        }

        public void ShowCustomConfiguration(ICore shaimCore)
        {
            // The panel is disposed as soon as the modal dialog returns.
            using (ConfigPanel panel = new ConfigPanel(shaimCore))
            {
                // Runs before ShowDialog, which blocks until the dialog is closed.
                panel.LoadSettings();
                panel.ShowDialog();
            }
        }   // ShowCustomConfiguration()
    }   // class EventNotifierOptions
}   // namespace EventNotifier
