/*
 * Lets the user build an ordered list of skin file paths, apply it, save it as a comma-joined
 * setting, and try typed XAML styles in a sandbox dictionary. The list box shows skinList entries
 * at the same indexes, plus a fixed "(default skin)" item at the end. storedSkinList holds the
 * last loaded or saved list, which Reset restores. The sandbox dictionary is merged into the
 * application resources from construction until the window closes. Each sandbox apply pushes the
 * earlier values of the keys it changes, so Undo can restore them step by step in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using renvevio.shaim;

namespace DefaultUI
{
    /// <summary>
    /// Interaction logic for SkinEditor.xaml
    /// </summary>
    public partial class SkinEditor : Window
    {
        private readonly ICore shaimCore = null;
        /// <summary>
        /// Working list of skin paths; its indexes are used directly as list box indexes by the
        /// remove and move handlers.
        /// </summary>
        private List<string> skinList = null;
        /// <summary>
        /// Last loaded or saved list, used to restore skinList on Reset.
        /// </summary>
        private List<string> storedSkinList = null;
        /// <summary>
        /// Each entry maps keys to the values the sandbox held for them before one apply.
        /// </summary>
        private Stack<ResourceDictionary> undoSandbox = null;
        private ResourceDictionary sandboxStyles = null;

        public SkinEditor()
        {
            shaimCore = DefaultUISet.Core;

            skinList = new List<string>();
            storedSkinList = new List<string>();
            sandboxStyles = new ResourceDictionary();
            undoSandbox = new Stack<ResourceDictionary>();

            Application.Current.Resources.MergedDictionaries.Add(sandboxStyles);

            // The setting is comma-separated; an empty setting splits into one empty string, which
            // populateListbox skips.
            string skins = shaimCore.LoadSetting("Skins", "SkinList", "");
            string[] skinArray = skins.Split(new char[] { ',' });

            foreach (string skin in skinArray)
            {
                skinList.Add(skin);
                storedSkinList.Add(skin);
            }

            // The lists are filled before InitializeComponent, so they already exist when the
            // window's event handlers run.
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // These buttons stay disabled until the selection handler or a sandbox apply enables
            // them.
            button_HierarchyUp.IsEnabled = false;
            button_HierarchyDown.IsEnabled = false;
            button_RemoveSkin.IsEnabled = false;
            button_UndoSandboxSkin.IsEnabled = false;

            populateListbox();
        }

        private void button_LoadSkin_Click(object sender, RoutedEventArgs e)
        {
            string skinFile = DefaultUISet.Ref.ShowFileDialog(true, "Choose a Skin", "", "", "xaml");

            if (skinFile.Length > 0)
            {
                // A new skin goes to the top of both the list and the box, so the shared indexes
                // still match.
                skinList.Insert(0, skinFile);

                ListBoxItem item = new ListBoxItem();
                item.Content = skinFile;

                // A missing file is still added, but shown in red with a " (missing)" suffix.
                if (!System.IO.File.Exists(skinFile))
                {
                    item.Content += " (missing)";
                    item.Foreground = new SolidColorBrush(Colors.Red);
                }

                listBox_Hierarchy.Items.Insert(0, item);
            }
        }

        private void button_RemoveSkin_Click(object sender, RoutedEventArgs e)
        {
            // Remove is only enabled when a non-default item is selected, so the index is a valid
            // skinList position.
            int index = listBox_Hierarchy.SelectedIndex;

            listBox_Hierarchy.Items.RemoveAt(index);
            skinList.RemoveAt(index);
        }

        private void button_ResetSkin_Click(object sender, RoutedEventArgs e)
        {
            skinList.Clear();

            foreach (string skin in storedSkinList)
            {
                skinList.Add(skin);
            }

            populateListbox();
        }

        private void button_HierarchyUp_Click(object sender, RoutedEventArgs e)
        {
            ListBoxItem item = (ListBoxItem)listBox_Hierarchy.SelectedItem;
            int index = listBox_Hierarchy.SelectedIndex;

            // Removing the item changes the selection and re-runs the selection handler. Setting
            // SelectedIndex afterwards makes the moved item selected and re-checks the buttons.
            // For example, index 2 moves to 1 in both the box and skinList.
            listBox_Hierarchy.Items.RemoveAt(index);
            listBox_Hierarchy.Items.Insert(index - 1, item);
            listBox_Hierarchy.SelectedIndex = index - 1;

            string skinFile = skinList[index];

            skinList.RemoveAt(index);
            skinList.Insert(index - 1, skinFile);
        }

        private void button_HierarchyDown_Click(object sender, RoutedEventArgs e)
        {
            ListBoxItem item = (ListBoxItem)listBox_Hierarchy.SelectedItem;
            int index = listBox_Hierarchy.SelectedIndex;

            listBox_Hierarchy.Items.RemoveAt(index);
            listBox_Hierarchy.Items.Insert(index + 1, item);
            listBox_Hierarchy.SelectedIndex = index + 1;

            string skinFile = skinList[index];

            skinList.RemoveAt(index);
            skinList.Insert(index + 1, skinFile);
        }

        private void listBox_Hierarchy_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBoxItem item = (ListBoxItem)listBox_Hierarchy.SelectedItem;

            bool hierarchyUpEnabled = true;
            bool hierarchyDownEnabled = true;
            bool removeSkinEnabled = true;

            if (item == null)
            {
                hierarchyUpEnabled = false;
                hierarchyDownEnabled = false;
                removeSkinEnabled = false;
            }
            else if ((string)item.Tag == "default")
            {
                hierarchyUpEnabled = false;
                hierarchyDownEnabled = false;
                removeSkinEnabled = false;
            }
            else
            {
                if (listBox_Hierarchy.SelectedIndex == 0)
                {
                    hierarchyUpEnabled = false;
                }

                // The last item is the default entry, so Count - 2 is the last real skin. With 3
                // skins and the default item, Count is 4, and index 2 disables Down.
                if (listBox_Hierarchy.SelectedIndex == listBox_Hierarchy.Items.Count - 2)
                {
                    hierarchyDownEnabled = false;
                }
            }

            button_HierarchyUp.IsEnabled = hierarchyUpEnabled;
            button_HierarchyDown.IsEnabled = hierarchyDownEnabled;
            button_RemoveSkin.IsEnabled = removeSkinEnabled;
        }

        private void button_ApplySkin_Click(object sender, RoutedEventArgs e)
        {
            // We need a temporary array to hold the list of skins,
            // so we can unload and reload them in the correct order
            string[] tempList = skinList.ToArray();

            // Removing the sandbox and adding it back after the reload puts it at the end of the
            // merged dictionaries, where it takes precedence.
            Application.Current.Resources.MergedDictionaries.Remove(sandboxStyles);

            DefaultUISet.Ref.LoadSkin();
            DefaultUISet.Ref.LoadSkins(tempList);

            Application.Current.Resources.MergedDictionaries.Add(sandboxStyles);
        }

        private void button_SaveSkin_Click(object sender, RoutedEventArgs e)
        {
            // storedSkinList is rebuilt here, so a later Reset returns to this saved state.
            storedSkinList.Clear();
            StringBuilder sb = new StringBuilder();

            foreach (string skin in skinList)
            {
                sb.Append(skin + ',');

                storedSkinList.Add(skin);
            }

            // Drops the trailing comma, so [a, b] becomes "a,b,", then "a,b". An empty list saves
            // "".
            if (sb.Length > 0)
            {
                sb.Remove(sb.Length - 1, 1);
            }

            shaimCore.SaveSetting("Skins", "SkinList", sb.ToString());
        }

        private void button_ApplySandboxSkin_Click(object sender, RoutedEventArgs e)
        {
            // Text that lacks the opening or closing tag gets a ResourceDictionary wrapper with
            // the standard WPF XAML namespaces. Text that has both tags is parsed as it is.
            string trimmedString = textbox_Sandbox.Text.Trim();
            StringBuilder sb = new StringBuilder();

            // Add in a root node if necessary
            if (!trimmedString.StartsWith("<ResourceDictionary"))
            {
                sb.Append("<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:local=\"clr-namespace:DefaultUI;assembly=DefaultUI\" xmlns:po=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation/options\" xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\" mc:Ignorable=\"po\">");
            }

            sb.Append(trimmedString);

            if (!trimmedString.EndsWith("</ResourceDictionary>"))
            {
                sb.Append("</ResourceDictionary>");
            }

            ResourceDictionary newSkin = DefaultUISet.Ref.GetStyleFromString(sb.ToString());

            // A null result means nothing is changed and no undo step is recorded.
            if (newSkin != null)
            {
                ResourceDictionary undoSkin = new ResourceDictionary();

                foreach (object key in newSkin.Keys)
                {
                    // The undo entry records the sandbox's current value for every key being set.
                    // A key not yet present reads as null, so undoing later sets it to null rather
                    // than removing it.
                    undoSkin.Add(key, sandboxStyles[key]);
                    sandboxStyles[key] = newSkin[key];
                }

                undoSandbox.Push(undoSkin);
                button_UndoSandboxSkin.IsEnabled = true;
            }
        }

        private void button_UndoSandboxSkin_Click(object sender, RoutedEventArgs e)
        {
            // Undo is only enabled while the stack is non-empty, so this Pop always has an entry.
            ResourceDictionary undoSkin = undoSandbox.Pop();

            foreach (object key in undoSkin.Keys)
            {
                sandboxStyles[key] = undoSkin[key];
            }

            if (undoSandbox.Count == 0)
            {
                button_UndoSandboxSkin.IsEnabled = false;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Takes the sandbox styles out of the application resources, so they stop applying
            // once the editor closes.
            Application.Current.Resources.MergedDictionaries.Remove(sandboxStyles);
        }

        private void populateListbox()
        {
            // Rebuilds the box from skinList, skipping empty and null entries, then always appends
            // the tagged default item last.
            listBox_Hierarchy.Items.Clear();

            ListBoxItem item;

            foreach (string skin in skinList)
            {
                if (skin != "" && skin != null)
                {
                    item = new ListBoxItem();
                    item.Content = skin;

                    if (!System.IO.File.Exists(skin))
                    {
                        item.Content += " (missing)";
                        item.Foreground = new SolidColorBrush(Colors.Red);
                    }

                    listBox_Hierarchy.Items.Add(item);
                }
            }

            item = new ListBoxItem();
            item.Content = "(default skin)";
            item.Tag = "default";
            listBox_Hierarchy.Items.Add(item);
        }
    }
}
