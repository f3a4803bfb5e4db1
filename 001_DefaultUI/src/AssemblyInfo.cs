using System.Runtime.CompilerServices;

using renvevio.shaim;

[assembly: ShaimUIPluginData(typeof(DefaultUI.DefaultUISet), "DefaultUI", "The default WPF user interface: contact list, conversations, preferences and dialogs", "Shaim")]
[assembly: InternalsVisibleTo("Shaim.Tests")]
