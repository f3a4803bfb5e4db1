using renvevio.shaim;

[assembly: ShaimFunctionalityPluginData(typeof(GaimEmoticons.Emoticons), "Emoticons", "Shows emoticons from a Gaim emoticon theme", "Shaim", true, true, false)]
[assembly: ShaimPluginConfigObject(typeof(GaimEmoticons.GaimEmoticonsOptions))]
