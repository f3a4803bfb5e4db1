/*
 * Sets up a fresh preference directory whose Prefs.xml uses the StandInUI, loads Emoticons.dll at
 * startup with a chosen active set, and holds a copy of the shipped Plain theme, then starts the
 * core on it. The test checks the plug-in's effects in turn: status messages and formatted
 * messages get img tags pointing at the copied theme files, and sent messages have those tags
 * turned back into text. It ends by reading the options list, switching to the no-emoticons choice
 * and checking the core log after shutdown.
 */
using System.IO;
using System.Linq;
using System.Threading;

using renvevio.shaim;
using Xunit;

namespace Shaim.Tests
{
  /// <summary>Emoticons, activated by the core from LoadAtStartup with the theme that ships in out/Emoticons.</summary>
  public class EmoticonsTests
  {
    private static Core Start(string activeSet, out string dir)
    {
      // The pref directory is handed back through dir so Img can build the exact paths the plug-in
      // should emit.
      dir = CoreFixture.NewPrefDir();
      File.WriteAllText(Path.Combine(dir, "Prefs.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><shaim><Core><UISet>StandInUI.dll</UISet>" +
        "<LoadAtStartup>Emoticons.dll</LoadAtStartup></Core><GaimEmoticons><ActiveSet>" + activeSet + "</ActiveSet></GaimEmoticons></shaim>");
      // The Plain set is copied from the Emoticons folder beside the core assembly into
      // PrefDir/Emoticons, where the options look for sets.
      string source = Path.Combine(Path.GetDirectoryName(typeof(Core).Assembly.Location), "Emoticons", "Plain");
      Directory.CreateDirectory(Path.Combine(dir, "Emoticons", "Plain"));
      foreach (string file in Directory.GetFiles(source)) {
        File.Copy(file, Path.Combine(dir, "Emoticons", "Plain", Path.GetFileName(file)));
      }
      return CoreFixture.Start(dir);
    }

    private static string Img(string dir, string image)
    {
      // For example, Img(dir, "sad.png") gives an img tag whose src is
      // dir/Emoticons/Plain/sad.png, with a fixed 16 by 16 size.
      return "<img src=\"" + Path.Combine(dir, "Emoticons", "Plain", image) + "\" width=\"16\" height=\"16\" />";
    }

    [Fact]
    public void ThemeImagesGoIntoMessagesAndStatusAndTextGoesOut()
    {
      string dir;
      Core core = Start("Plain", out dir);

      // the plug-in registers on its own thread: the status handler comes last
      ShaimContact bob = new ShaimContact(null, "bob");
      bob.Info.StatusMessage = "away :(";
      ShaimContactUpdateEvent update = new ShaimContactUpdateEvent();
      update.Changes.Add(new ContactChange(bob, ContactChangeTypes.Info_Changed));
      // The same update is raised again on every spin because the status handler may not be
      // registered yet; the loop gives up after 5000 ms.
      Assert.True(SpinWait.SpinUntil(() => { core.RaiseShaimEvent(update); return bob.Info.StatusMessage != "away :("; }, 5000));
      Assert.Equal("away " + Img(dir, "sad.png"), bob.Info.StatusMessage);

      // Both ":-)" and ";)" become images, and the spaces around them are kept.
      Assert.Equal("hi " + Img(dir, "smile.png") + " " + Img(dir, "wink.png"), core.Services.FormatMessage("hi :-) ;)"));

      ShaimMessageSentEvent sent = new ShaimMessageSentEvent();
      sent.Message = "hi " + Img(dir, "smile.png");
      core.RaiseShaimEvent(sent);
      // The smile image goes back out as ":)", not as the ":-)" form.
      Assert.Equal("hi :)", sent.Message);

      // the options offer the sets found in PrefDir/Emoticons
      ShaimFunctionalityInfo info = core.ListInstalledFunctionalityPlugins().Single(f => f.PluginInfo.PluginName == "Emoticons.dll");
      ShaimConfigListPrompt set = (ShaimConfigListPrompt) core.LoadFunctionalitySettings(info)[0];
      // The no-emoticons entry comes first, then one entry per set folder.
      Assert.Equal(new[] { "[ No emoticons ]", "Plain" }, set.Choices);
      Assert.Equal("Plain", set.Value);

      // choosing no emoticons leaves text as it is, and the log says the set could not be loaded
      core.SaveSetting("GaimEmoticons", "ActiveSet", "[ No emoticons ]");
      Assert.Equal("hi :)", core.Services.FormatMessage("hi :)"));
      core.Shutdown(null);
      Assert.Contains("Couldn't load emoticon set [ No emoticons ]", File.ReadAllText(Path.Combine(dir, "logs", "shaimCore.log")));
    }
  }
}
