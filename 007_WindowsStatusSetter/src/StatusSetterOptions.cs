/*
 * Describes the plugin's settings to the host as four options, built once in the constructor. The
 * two away-message options supply callbacks instead of a fixed value. The choices callbacks list
 * the account's status messages and preselect the one already tagged. The action callbacks record
 * a choice by tagging that status message's Extra collection with "AwayOnLock" or "AwayOnIdle".
 * Both kinds of callback do nothing with the account when the user is not signed in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using renvevio.shaim;

namespace WindowsStatusSetter
{
  public class StatusSetterOptions : IShaimConfigObject
  {
    #region IShaimConfigObject members
    public string PreferenceCategory
    {
      get { return "StatusSetter"; }
    }

    readonly ReadOnlyCollection<ShaimPluginOption> options;
    public ReadOnlyCollection<ShaimPluginOption> ConfigurationOptions
    {
      get { return options; }
    }

    public StatusSetterOptions()
    {
      List<ShaimPluginOption> opts = new List<ShaimPluginOption>();

      // The idle threshold is in minutes and defaults to StatusSetter.DEFAULTIDLE.
      opts.Add(new ShaimPluginOption("idletime", "Minutes before setting idle", StatusSetter.DEFAULTIDLE, null, null));

      // The key is empty because the chosen message is recorded as a tag on the account's status
      // message through the callbacks.
      ShaimPluginOption awaylock = new ShaimPluginOption(
        "",
        "Set this message on Windows lock",
        "[ No message ]",
        lockoption_CustomAction,
        lockoption_ChoicesList);

      ShaimPluginOption awayidle = new ShaimPluginOption(
        "",
        "Set this message on Windows idle",
        "[ No message ]",
        idleoption_CustomAction,
        idleoption_ChoicesList);

      opts.Add(awaylock);
      opts.Add(awayidle);

      opts.Add(new ShaimPluginOption("restorestatus", "Restore idle setting and status message after disconnect", true, null, null));

      options = new ReadOnlyCollection<ShaimPluginOption>(opts);
    }

    public void ShowCustomConfiguration(ICore shaimCore)
    {
    }
    #endregion

    #region Plugin options event handlers
    private static bool idleoption_CustomAction(ICore core, string preferencekey, object value)
    {
      SaveAwayMessageSelection(core, value as string, "AwayOnIdle");
      return true;
    }

    private static bool lockoption_CustomAction(ICore core, string preferencekey, object value)
    {
      SaveAwayMessageSelection(core, value as string, "AwayOnLock");
      return true;
    }

    private static Collection<string> idleoption_ChoicesList(ICore core, ref int selectedindex)
    {
      return ListAwayMessages(core, "AwayOnIdle", ref selectedindex);
    }

    private static Collection<string> lockoption_ChoicesList(ICore core, ref int selectedindex)
    {
      return ListAwayMessages(core, "AwayOnLock", ref selectedindex);
    }

    /// <summary>
    /// Always reports success to the host, even when nothing is signed in and nothing is stored.
    /// </summary>
    private static void SaveAwayMessageSelection(ICore core, string target, string extra)
    {
      if (core.IsSignedIn)
      {
        foreach (ShaimStatusMessage msg in core.ActiveAccount.StatusMessages)
        {
          // Stripping the tag from every message before re-adding it leaves only messages named
          // target tagged. Choosing "[ No message ]" therefore clears the tag from every message.
          msg.Extra.Remove(extra);

          if (msg.Name == target)
          {
            msg.Extra.Add(extra);
            core.SaveAccountInformation(core.ActiveAccount);
          }
        }
      }
    }

    private static Collection<string> ListAwayMessages(ICore core, string extra, ref int selectedindex)
    {
      selectedindex = 0;
      Collection<string> retval = new Collection<string>();
      retval.Add("[ No message ]");

      if (core.IsSignedIn)
      {
        foreach (ShaimStatusMessage msg in core.ActiveAccount.StatusMessages)
        {
          retval.Add(msg.Name);

          if (msg.Extra.Contains(extra))
          {
            // The +1 skips the leading placeholder, so a tagged message at index 2 selects choice
            // 3. If several messages are tagged, the last one wins.
            selectedindex = core.ActiveAccount.StatusMessages.IndexOf(msg) + 1;
          }
        }
      }
      return retval;
    }
    #endregion
  }
}
