using System;
using System.Windows.Forms;

namespace renvevio.shaim
{
  static class Program
  {
    /// <summary>The start of shaim.exe: the Core is the application context.</summary>
    [STAThread]
    static void Main()
    {
      Application.Run(new Core(true));
    }
  }
}
