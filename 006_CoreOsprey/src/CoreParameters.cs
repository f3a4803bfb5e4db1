/*
 * Holds the folder and logging switches of the command line, with defaults for those not given:
 * preferences in a "shaim" folder under the user's application data, logs in a "logs" folder
 * inside the preferences folder. CreateParameterDirectories creates both folders.
 */
using System;
using System.IO;

using RJH.CommandLineHelper;

namespace renvevio.shaim
{
  /// <summary>The command-line switches of shaim.exe.  Filled by the parser before the string table exists.</summary>
  internal class CoreParameters
  {
    private readonly Core core;
    private string preferencesPath;
    private string logPath;
    private bool logToConsole;

    public CoreParameters(Core core)
    {
      this.core = core;
      preferencesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "shaim");
    }

    [CommandLineSwitch("prefs", "The folder that holds Prefs.xml and corelist.xml")]
    public string PreferencesPath
    {
      get { return preferencesPath; }
      // A relative folder is resolved against the current directory at the moment the switch is
      // set.
      set { preferencesPath = Path.GetFullPath(value); }
    }

    [CommandLineSwitch("logs", "The folder that holds shaimCore.log")]
    public string LogPath
    {
      // With no logs switch the log folder follows PreferencesPath, so a prefs switch moves the
      // logs too.
      get { return string.IsNullOrEmpty(logPath) ? Path.Combine(PreferencesPath, "logs") : logPath; }
      set { logPath = Path.GetFullPath(value); }
    }

    [CommandLineSwitch("console", "Log to the console as well")]
    public bool LogToConsole
    {
      get { return logToConsole; }
      set { logToConsole = value; }
    }

    public void CreateParameterDirectories()
    {
      Directory.CreateDirectory(PreferencesPath);
      Directory.CreateDirectory(LogPath);
    }
  }
}
