using System;
using System.Windows.Forms;

namespace renvevio.shaim
{
  static class Program
  {
    /// <summary>The start of shaim.exe: the Core is the application context; once it has started, the autostart account signs in.</summary>
    [STAThread]
    static void Main()
    {
      Core core = new Core(false);
      core.Started += delegate { core.SignInAutoStartAccount(); };
      core.Start();
      Application.Run(core);
    }
  }
}
