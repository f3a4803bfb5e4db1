/*
 * Drives the EventNotifier plug-in two ways: through its Windows Forms ConfigPanel, opened on a
 * separate STA thread as the UI would open it, and through events raised on a core whose startup
 * list loads the plug-in. ConfigureAndPress finds the form by name in Application.OpenForms,
 * toggles one check box and clicks one button on the form's own thread, then waits for the dialog
 * thread to finish. The first test checks that OK writes the setting to Prefs.xml and that Cancel
 * leaves the file unchanged; the second checks which of sign-in, message and sign-out produce a
 * shown line and a logged sound.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using renvevio.shaim;
using Xunit;

namespace Shaim.Tests
{
  /// <summary>EventNotifier: its ConfigPanel (Windows Forms, under Xvfb) and the plug-in acting on its settings.</summary>
  public class EventNotifierTests
  {
    // Opens the form as the UI would, through the options object, flips one check box and presses one button.
    private static void ConfigureAndPress(Core core, string checkBox, string button)
    {
      IShaimConfigObject options = core.ListInstalledFunctionalityPlugins().Single(f => f.PluginInfo.PluginName == "EventNotifier.dll").PluginInfo.Config;
      // ShowCustomConfiguration runs on its own thread because the test must reach the form while
      // it is open; Windows Forms needs an STA thread, and a background thread cannot keep the
      // process alive if the dialog never closes.
      Thread ui = new Thread(() => options.ShowCustomConfiguration(core));
      ui.SetApartmentState(ApartmentState.STA);
      ui.IsBackground = true;
      ui.Start();

      Form form = null;
      // Waits up to 10 s for a form that has a handle and is visible, since Invoke needs a created
      // handle.
      Assert.True(SpinWait.SpinUntil(() => (form = Application.OpenForms["ConfigPanel"]) != null && form.IsHandleCreated && form.Visible, 10000));
      // The check box and button belong to the ui thread, so they are changed through Invoke.
      form.Invoke(new MethodInvoker(() => {
        CheckBox box = (CheckBox) form.Controls.Find(checkBox, true)[0];
        box.Checked = !box.Checked;
        ((Button) form.Controls.Find(button, true)[0]).PerformClick();
      }));
      // The thread ending within 10 s shows the button closed the dialog and
      // ShowCustomConfiguration returned.
      Assert.True(ui.Join(10000));
    }

    [Fact]
    public void ConfigPanelSavesOnOKAndNothingOnCancel()
    {
      string dir = CoreFixture.NewPrefDir();
      Core core = CoreFixture.Start(dir);
      string prefs = Path.Combine(dir, "Prefs.xml");

      ConfigureAndPress(core, "chkSignInText", "btnOK");
      // The check box started ticked, so one toggle stores No; the default true passed here would
      // only come back if nothing were saved.
      Assert.False(core.LoadSetting("EventNotifier", "SignInText", true));
      // The untouched sound setting still reads back as signin.wav under ShaimDir/sounds.
      Assert.Equal(Path.Combine(core.ShaimDir, "sounds", "signin.wav"), core.LoadSetting("EventNotifier", "SignInSound", ""));
      string saved = File.ReadAllText(prefs);
      Assert.Contains("<SignInText>No</SignInText>", saved);

      ConfigureAndPress(core, "chkSignInText", "btnCancel");
      // The box was toggled again before Cancel, yet the file must match the copy taken after OK.
      Assert.Equal(saved, File.ReadAllText(prefs));
      core.Shutdown(null);
    }

    [Fact]
    public void SignInAndMessagesGetTheirLineAndSoundAndSwitchedOffEventsNothing()
    {
      string dir = CoreFixture.NewPrefDir("<UISet>StandInUI.dll</UISet><LoadAtStartup>EventNotifier.dll</LoadAtStartup>");
      Core core = CoreFixture.Start(dir);
      // Sign-out text and sound are both switched off, so the final offline update should produce
      // neither a line nor a sound.
      core.SaveSetting("EventNotifier", "SignOutText", false);
      core.SaveSetting("EventNotifier", "SignOutSound", "");
      List<ShaimMessageReceivedEvent> shown = new List<ShaimMessageReceivedEvent>();
      // Messages are captured by a handler registered under the UISet, the way the UI would
      // receive them.
      core.RegisterHandler(core.UISet, new ShaimMessageReceivedEvent.Handler(e => shown.Add(e)));

      ShaimContact alice = new ShaimContact(null, "alice");
      ShaimContactUpdateEvent update = new ShaimContactUpdateEvent();
      update.Changes.Add(new ContactChange(alice, ContactChangeTypes.Status));
      // The one update event is reused; the contact's status is changed before each raise so the
      // plug-in sees online, then offline.
      core.ContactList.UpdateContactStatus(alice, ContactStatus.Online);
      core.RaiseShaimEvent(update);
      ShaimMessageReceivedEvent message = new ShaimMessageReceivedEvent();
      message.Contact = alice;
      message.Message = "hello";
      core.RaiseShaimEvent(message);
      core.ContactList.UpdateContactStatus(alice, ContactStatus.Offline);
      core.RaiseShaimEvent(update);
      core.Shutdown(null);

      // the sign-in line (a system line that opens no conversation), then the message; nothing for the sign-out
      Assert.Equal(new[] { "alice has signed in", "hello" }, shown.Select(e => e.Message));
      // The sign-in line carries System and Offline flags, which mark it as a system line.
      Assert.Equal(MessageFlags.System | MessageFlags.Offline, shown[0].Flags);
      string log = File.ReadAllText(Path.Combine(dir, "logs", "shaimCore.log"));
      string sounds = Path.Combine(core.ShaimDir, "sounds");
      Assert.Contains("Playing " + Path.Combine(sounds, "signin.wav"), log);
      Assert.Contains("Playing " + Path.Combine(sounds, "receive.wav"), log);
      Assert.DoesNotContain("signout.wav", log);
    }
  }
}
