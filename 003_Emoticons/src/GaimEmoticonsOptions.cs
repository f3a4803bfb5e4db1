/*
 * Defines the plugin's single setting, ActiveSet in the GaimEmoticons category, with no custom
 * dialog. Its choices are built on demand from the subfolders of Emoticons under the preferences
 * directory that contain a theme file, sorted, with "[ No emoticons ]" first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using renvevio.shaim;

namespace GaimEmoticons
{
    public class GaimEmoticonsOptions : IShaimConfigObject
    {
        #region IShaimConfigObject implementation

        public void ShowCustomConfiguration(ICore shaimCore)
        {
            return;
        }

        public string PreferenceCategory
        {
            get { return "GaimEmoticons"; }
        }

        private readonly ReadOnlyCollection<ShaimPluginOption> options;
        public ReadOnlyCollection<ShaimPluginOption> ConfigurationOptions
        {
            get { return options; }
        }

        #endregion

        public GaimEmoticonsOptions()
        {
            List<ShaimPluginOption> list = new List<ShaimPluginOption>();

            ShaimPluginOption activeSet = new ShaimPluginOption(
                "ActiveSet",
                "Use this emoticon set",
                "[ No emoticons ]",
                null,
                option_ChoicesList);
            
            list.Add(activeSet);

            options = new ReadOnlyCollection<ShaimPluginOption>(list);
        }

        /// <summary>
        /// Creates the Emoticons folder if it is missing, and leaves selectedindex unchanged.
        /// </summary>
        private static Collection<string> option_ChoicesList(ICore core, ref int selectedindex)
        {
            List<string> choices = new List<string>();

            string dir = Path.Combine(core.PrefDir, "Emoticons");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            string[] dirs = Directory.GetDirectories(dir);

            foreach (string di in dirs)
            {
                if (File.Exists(Path.Combine(di, "theme")))
                {
                    // Strips the parent path and separators, so "...\Emoticons\Classic" becomes
                    // "Classic", which is the folder name the plugin combines back.
                    choices.Add(di.Substring(dir.Length).Trim(Path.DirectorySeparatorChar));
                }
            }

            choices.Sort();
            // Inserted after sorting so it stays at index 0.
            choices.Insert(0, "[ No emoticons ]");

            return new Collection<string>(choices);
        }

    }
}
