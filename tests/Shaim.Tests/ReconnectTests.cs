using System.Collections.ObjectModel;
using System.Linq;

using renvevio.shaim;
using Xunit;

namespace Shaim.Tests
{
  /// <summary>Reconnect, as far as it runs without WPF: ReconnectPlugin holds DefaultUI's ProtocolErrorWindow
  /// (a WPF Window), so Mono cannot load that class; the core finds it and offers its options.</summary>
  public class ReconnectTests
  {
    [Fact]
    public void TheCoreFindsReconnectAndOffersRetriesAndTimeBetRetries()
    {
      Core core = CoreFixture.Start();
      // Single throws unless exactly one installed plug-in is named Reconnect.dll.
      ShaimFunctionalityInfo info = core.ListInstalledFunctionalityPlugins().Single(f => f.PluginInfo.PluginName == "Reconnect.dll");
      ReadOnlyCollection<ShaimConfigPrompt> prompts = core.LoadFunctionalitySettings(info);
      Assert.Equal(new[] { "Retries", "TimeBetRetries" }, prompts.Select(p => p.PluginOption.PreferenceKey));
      // Both prompts are long prompts, and each one starts at 30.
      Assert.All(prompts, p => Assert.Equal(30, ((ShaimConfigLongPrompt) p).Value));
      core.Shutdown(null);
    }
  }
}
