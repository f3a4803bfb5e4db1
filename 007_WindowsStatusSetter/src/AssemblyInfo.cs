using renvevio.shaim;

[assembly: ShaimFunctionalityPluginData(typeof(WindowsStatusSetter.StatusSetter), "StatusSetter", "Sets idle time and away messages when Windows is idle or locked", "renvevio", true, false, false)]
[assembly: ShaimPluginConfigObject(typeof(WindowsStatusSetter.StatusSetterOptions))]
