using renvevio.shaim;
using MsnLib;

[assembly: ShaimProtocolPluginData(typeof(MsnLib.MsnLib), "MsnLib", "MSN Messenger protocol", "renvevio", "MSN", "1.0")]
[assembly: ShaimPluginConfigObject(typeof(MsnLibOptions))]
