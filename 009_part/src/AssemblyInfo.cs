using renvevio.shaim;

[assembly: ShaimFunctionalityPluginData(typeof(RemoteControl.Plugin), "RemoteControl", "Remote control of Shaim over WCF net.tcp", "renvevio", false, false, false)]
