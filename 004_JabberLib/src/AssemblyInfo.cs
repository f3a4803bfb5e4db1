using renvevio.shaim;
using renvevio.shaim.JabberLib;

[assembly: ShaimProtocolPluginData(typeof(JabberLibPlugin), "JabberLib", "XMPP (Jabber) protocol", "renvevio", "Jabber", "1.0")]
[assembly: ShaimPluginConfigObject(typeof(JabberLibOptions))]
