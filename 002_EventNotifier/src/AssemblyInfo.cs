using renvevio.shaim;

[assembly: ShaimFunctionalityPluginData(typeof(EventNotifier.EventNotifierPlugin), "EventNotifier", "Plays a sound and shows a line in the conversation when contacts sign in or out, change status, or messages come and go", "Shaim", true, true, true)]
[assembly: ShaimPluginConfigObject(typeof(EventNotifier.EventNotifierOptions))]
