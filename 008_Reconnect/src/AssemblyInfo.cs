using renvevio.shaim;

[assembly: ShaimFunctionalityPluginData(typeof(Reconnect.ReconnectPlugin), "Reconnect", "Reconnects protocols after a protocol error", "renvevio", true, true, false)]
[assembly: ShaimPluginConfigObject(typeof(Reconnect.ReconnectOptions))]
