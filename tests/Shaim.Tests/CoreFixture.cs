using System;
using System.IO;
using System.Threading;

using renvevio.shaim;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shaim.Tests
{
  /// <summary>Starts a core as shaim.exe does, from a command line, with a fresh preference folder.</summary>
  public static class CoreFixture
  {
    public static string NewPrefDir(string prefs = "<UISet>StandInUI.dll</UISet>")
    {
      // A new folder per call gives each core its own Prefs.xml, logs and account list. Nothing
      // here deletes it.
      string dir = Path.Combine(Path.GetTempPath(), "shaim-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      File.WriteAllText(Path.Combine(dir, "Prefs.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><shaim><Core>" + prefs + "</Core></shaim>");
      return dir;
    }

    public static Core Start(string prefDir)
    {
      // The protocol libraries hold pool threads while connected; many cores in one test process would starve the pool
      ThreadPool.SetMinThreads(64, 64);
      Core core = new Core(false);
      // The core parses a whole command line, program name first, as shaim.exe receives it.
      core.Start("shaim.exe -prefs:" + prefDir + " -logs:" + Path.Combine(prefDir, "logs"));
      return core;
    }

    public static Core Start()
    {
      return Start(NewPrefDir());
    }
  }
}
