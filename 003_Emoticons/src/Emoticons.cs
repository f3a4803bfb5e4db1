/*
 * Turns text emoticon codes into HTML img tags in displayed messages and in contacts' status
 * messages and profiles, and turns those tags back into codes in outgoing messages. The active set
 * is a folder under the preferences directory, named by the ActiveSet setting, whose tab-separated
 * "theme" file lists an image file and its space-separated codes on each line. Two sorted maps
 * hold the shared state: one maps codes to img markup for display, and the other maps image paths
 * to a code for sending. The set is read in the constructor and on each preference update.
 * Activate reads it again on a background thread, then registers the formatter and the sent and
 * contact-update handlers.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;

using renvevio.shaim;
using renvevio.shaim.Services;

namespace GaimEmoticons
{
    public sealed class Emoticons : IFunctionalityPlugin, IDisposable, IMessageFormatter
    {
        /// <summary>
        /// The arguments are the path, width and height, so "a\smile.png", 19 and 19 give &lt;img
        /// src="a\smile.png" width="19" height="19" /&gt;.
        /// </summary>
        private const string IMGFORMAT = @"<img src=""{0}"" width=""{1}"" height=""{2}"" />";
        /// <summary>
        /// {0} is filled either with a capture group, which makes group 2 the src value, or with an
        /// escaped path to match one image.
        /// </summary>
        private const string IMGREGEX = @"<img(.*?)src=""{0}""(.*?)/>";

        /// <summary>
        /// Replacement walks these keys in sorted order, so where one code contains another,
        /// whichever sorts first is replaced first.
        /// </summary>
        private readonly SortedDictionary<string, string> activeEmoticonSet = new SortedDictionary<string, string>();
        /// <summary>
        /// Only the first code met for a file is kept, and only outgoing messages use this map.
        /// </summary>
        private readonly SortedDictionary<string, string> activeReverseSet = new SortedDictionary<string, string>();
        private readonly string emoticonPackDirectory;
        
        /// <summary>
        /// Folder name of the current set, compared with the setting so an unchanged set is not
        /// parsed again.
        /// </summary>
        private string loadedSet;
        private readonly ICore shaimCore;
        /// <summary>
        /// Set once by Activate, and IsInactive reports its inverse.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Gracefully creates an Emoticons instance with the ShaimAPI.
        /// </summary>
        /// <param name="core">The ShaimAPI core to use.</param>
        public Emoticons(ICore core)
        {
            this.shaimCore = core;
            this.emoticonPackDirectory = Path.Combine(core.PrefDir, "Emoticons");

            // Subscribing before the first read means later preference changes reload the set.
            this.shaimCore.PreferencesUpdated += new EventHandler<PreferencesUpdatedEventArgs>(ReadPreferences);
            this.ReadPreferences(this, new PreferencesUpdatedEventArgs("GaimEmoticons", ""));
        }

        private void ReadPreferences(object sender, PreferencesUpdatedEventArgs e)
        {
            // Other categories are ignored, and an empty setting leaves the current set in place.
            if (e.Category == "GaimEmoticons")
            {
                string newset = shaimCore.LoadSetting("GaimEmoticons", "ActiveSet", "");

                if (!string.IsNullOrEmpty(newset))
                {
                    if (newset == loadedSet)
                    {
                        // we already have this set loaded
                        return;
                    }
                    else
                    {
                        loadedSet = newset;
                        ParseGaimSet();
                    }
                }
            }
        }

        private void ParseGaimSet()
        {
            try
            {
                // Only the code map is cleared, so reverse entries from earlier sets remain.
                this.activeEmoticonSet.Clear();
                // the icon of a set loaded before stays open with the toolbar button it was given to
                this.toolbarIcon = null;
                string aLine;

                string emoticonSet = Path.Combine(emoticonPackDirectory, loadedSet);

                // An error opening or reading the file, or loading an image, is logged below, and
                // entries added before it stay in the map.
                using (TextReader tr = File.OpenText(Path.Combine(emoticonSet, "theme")))
                {
                    while ((aLine = tr.ReadLine()) != null)
                    {
                        string[] idandkeys = aLine.Split('\t');

                        // Lines without a tab are skipped. For example, "smile.png\t:) :-)" maps
                        // both codes to smile.png in the set folder.
                        if (idandkeys.Length > 1)
                        {
                            // we now support compound emoticon definitions.
                            // this works because idandkeys[idandkeys.Length - 1] is actually the only set of
                            // keys, since we split on the tab.
                            string keys = idandkeys[idandkeys.Length - 1];

                            string actualImageFile = Path.Combine(emoticonSet, idandkeys[0]);

                            AddKeyValue(keys, actualImageFile);
                        }
                    }
                }

                // The button is built only after the whole theme file has been read.
                RegisterToolbarButton();
            }
            catch (Exception e)
            {
                this.shaimCore.LogMessage(this,
                    ShaimLogLevel.Error,
                    "Couldn't load emoticon set {0} from {1}:\r\n{2}",
                    loadedSet, emoticonPackDirectory, e.Message);
            }
        }

        private void RegisterToolbarButton()
        {
            ShaimToolbarButton tButton = new ShaimToolbarButton(this);
            tButton.Location = ShaimButtonLocation.Both;
            tButton.Action = ShaimButtonAction.Menu;
            tButton.Delegate = null;

            foreach (KeyValuePair<string, string> kvp in this.activeEmoticonSet)
            {
                // Elements are keyed by markup, so when two codes share an image, the one that
                // sorts last is the one kept.
                tButton.Elements[kvp.Value] = kvp.Key;
            }
            // This is null when the set defines neither ":)" nor ":-)".
            tButton.Icon = this.toolbarIcon;
            tButton.Tooltip = "Insert Emoticon";

            this.shaimCore.UISet.AddToolbarButton(tButton);
        }

        private void AddKeyValue(string keys, string file)
        {
            // Missing image files are skipped without logging.
            if (File.Exists(file))
            {
                // The bitmap is opened only to read its size for the tag.
                using (Image image = new Bitmap(file))
                {
                    string[] splitKeys = keys.Split(' ');
                    foreach (string sk in splitKeys)
                    {
                        // The first line that defines a code wins, and later duplicates are
                        // ignored.
                        if (!this.activeEmoticonSet.ContainsKey(sk))
                        {
                            this.activeEmoticonSet.Add(
                                sk,
                                string.Format(CultureInfo.InvariantCulture, IMGFORMAT,
                                file, image.Width, image.Height));
                            if (!this.activeReverseSet.ContainsKey(file))
                            {
                                this.activeReverseSet.Add(file, sk);
                            }
                            // The smile image becomes the toolbar icon, and a later match replaces
                            // and disposes the earlier stream.
                            if (sk == ":)" || sk == ":-)")
                            {
                                if (this.toolbarIcon != null)
                                {
                                    this.toolbarIcon.Dispose();
                                }
                                this.toolbarIcon = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            }
                        }
                    }
                }
            }
        }

        #region IFunctionalityPlugin Implementation

        public bool IsInactive
        {
            get { return !this.initialized; }
        }

        public FunctionalityPluginPriority Placement
        {
            get { return FunctionalityPluginPriority.Top; }
        }

        public void Activate()
        {
            // A second call does nothing.
            if (!this.initialized)
            {
                this.initialized = true;

                // The read here is skipped if the constructor already loaded the same set.
                // Registering comes after it, so formatting starts with the set loaded.
                ThreadStart emoticonInitThreadStart = delegate
                {
                    ReadPreferences(this, new PreferencesUpdatedEventArgs("GaimEmoticons", ""));

                    this.shaimCore.Services.RegisterMessageFormatter(this);
                    this.shaimCore.RegisterHandler(this, new ShaimMessageSentEvent.Handler(ParseOutgoingMessage));
                    this.shaimCore.RegisterHandler(this, new ShaimContactUpdateEvent.Handler(ParseProfileAndMessage));
                };

                Thread emoticonInitThread = new Thread(emoticonInitThreadStart);
                emoticonInitThread.Start();
            }
        }

        #endregion

        #region IMessageFormatter Implementation

        public string FormatMessage(string message)
        {
            return this.ReplaceEmoticons(message);
        }

        /// <summary>
        /// Undoes HideEscapedLessThan after all codes have been replaced.
        /// </summary>
        private static string RestoreEscapedLessThan(string message)
        {
            return message.Replace(@"U#003C", @"&lt;");
        }

        /// <summary>
        /// Hiding the entity stops a code such as ";)" from matching inside "&amp;lt;)".
        /// </summary>
        private static string HideEscapedLessThan(string fragment)
        {
            return fragment.Replace(@"&lt;", @"U#003C");
        }

        /// <summary>
        /// For example, "hi :)" becomes "hi &lt;img src=... /&gt;" with the path and size of the
        /// smile image.
        /// </summary>
        private string ReplaceEmoticons(string fragment)
        {
            fragment = HideEscapedLessThan(fragment);
            foreach (KeyValuePair<string, string> kvp in this.activeEmoticonSet)
            {
                fragment = fragment.Replace(
                    kvp.Key,
                    kvp.Value);
            }
            return RestoreEscapedLessThan(fragment);
        }

        #endregion

        #region Incoming Message Event Handling

        /// <summary>
        /// Only changes flagged Info_Changed are handled. Null or empty texts are skipped, and the
        /// rest are rewritten in place on the contact.
        /// </summary>
        private void ParseProfileAndMessage(ShaimContactUpdateEvent evnt)
        {
            ShaimContact person;
            foreach (ContactChange cc in evnt.Changes)
            {
                person = cc.Contact;
                if ((cc.Type & ContactChangeTypes.Info_Changed) != 0)
                {
                    if (!string.IsNullOrEmpty(person.Info.StatusMessage))
                    {
                        person.Info.StatusMessage = ReplaceEmoticons(person.Info.StatusMessage);
                    }
                    if (!string.IsNullOrEmpty(person.Info.Profile))
                    {
                        person.Info.Profile = ReplaceEmoticons(person.Info.Profile);
                    }
                }
            }
        }

        #endregion

        #region Outgoing Message Event Handling

        private void ParseOutgoingMessage(ShaimMessageSentEvent evnt)
        {
            // A local is used because the property cannot be passed by ref.
            string msg = evnt.Message;
            CheckForOutgoingEmoticons(ref msg);
            evnt.Message = msg;
        }

        private void CheckForOutgoingEmoticons(ref string message)
        {
            // Matches are collected from the message as it was, and each image found in the
            // reverse map has all its tags replaced at once.
            MatchCollection imgMatch = Regex.Matches(message, string.Format(IMGREGEX, "(.*?)"));
            string imgFile;

            foreach (Match m in imgMatch)
            {
                imgFile = m.Groups[2].Value;

                if (this.activeReverseSet.ContainsKey(imgFile))
                {
                    // Escaping lets backslashes and dots in the path match literally. Doubling "$"
                    // stops a code like "$)" from being read as a substitution.
                    message = Regex.Replace(message, string.Format(CultureInfo.InvariantCulture, IMGREGEX,
                        Regex.Escape(imgFile)),
                        activeReverseSet[imgFile].Replace("$", "$$"));
                }
            }
        }

        #endregion

        #region IPlugin Implementation

        public ShaimPluginInfo PluginInfo
        {
            get { return this.shaimCore.FindPluginInfoByCaller(); }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only the icon stream is released here.
        /// </summary>
        public void Dispose()
        {
            if (this.toolbarIcon != null)
            {
                this.toolbarIcon.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// An open read stream over the smile image, handed to the toolbar button and kept open
        /// with read-write sharing.
        /// </summary>
        private FileStream toolbarIcon;
    }
}
