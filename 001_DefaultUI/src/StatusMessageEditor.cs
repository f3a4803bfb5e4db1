/*
 * A window that edits either an away message or the active account's user info, chosen by which
 * constructor runs. The core constructor loads the spell-check preference and sets up a new away
 * message. The edit constructor fills in an existing message and locks saving on. The user-info
 * constructor hides the title and save controls. On OK, away messages are checked, saved into the
 * account's list (reusing a message with a matching name) and optionally made active. User info is
 * stored on the account, persisted, and then pushed to each plugin that supports it.
 */
namespace DefaultUI
{
   using renvevio.shaim;
   using System.Windows;

   /// <summary>
   /// Interaction logic for StatusMessageEditor.xaml
   /// </summary>
   internal partial class StatusMessageEditor : Window
   {
      private ICore shaimCore;
      private bool setMessageOnClose;
      private bool isAwayMessageEditor;
      private ShaimStatusMessage currentStatusMessage;

      public StatusMessageEditor(ICore core)
      {
         InitializeComponent();

         this.shaimCore = core;
         this.ReadPreferences();

         // The chained constructors run this body first and then override these fields, so every
         // mode starts from the new-away-message state.
         this.isAwayMessageEditor = true;
         this.currentStatusMessage = null;
         this.SubheaderText.Text = "Create a new away message";
      }

      public StatusMessageEditor(ICore shaimCore, ShaimStatusMessage statusMessage)
         : this(shaimCore)
      {
         this.isAwayMessageEditor = true;
         this.currentStatusMessage = statusMessage;
         this.SubheaderText.Text = "Edit an away message";

         this.StatusMessageName = statusMessage.Name;
         this.StatusMessage = statusMessage.Message;
         // Saving is forced on when editing, so the edited message is written back to
         // currentStatusMessage.
         this.SaveMessageOnClose = true;
      }

      public StatusMessageEditor(ICore shaimCore, string userInfo)
         : this(shaimCore)
      {
         this.isAwayMessageEditor = false;
         this.currentStatusMessage = null;
         this.Title = "User Info Editor";
         this.SubheaderText.Text = "Edit this account's user info";

         this.StatusMessage = userInfo;
         // In user-info mode the title and save controls are hidden, because OK takes the
         // DoSaveUserInfo path, which ignores both.
         this.SaveMessage.Visibility = Visibility.Collapsed;
         this.MessageTitle.Visibility = Visibility.Collapsed;
         this.MessageTitleLabel.Visibility = Visibility.Collapsed;
      }

      public bool SetMessageOnClose
      {
         get { return this.setMessageOnClose; }
         set { this.setMessageOnClose = value; }
      }

      public bool SaveMessageOnClose
      {
         get { return this.SaveMessage.IsChecked.Value; }
         set
         {
            this.SaveMessage.IsChecked = value;
            // Checking the box also disables it, and unchecking never re-enables it, so once
            // saving is on it stays on for the life of the window.
            if (this.SaveMessage.IsChecked.GetValueOrDefault(false))
            {
               // if it's checked, not much else we can do - past awaymessages can't be deleted
               // except in the prefs
               this.SaveMessage.IsEnabled = false;
            }
         }
      }

      private string StatusMessageName
      {
         get
         {
            return this.MessageTitle.Text;
         }

         set
         {
            this.MessageTitle.Text = value;
         }
      }

      private string StatusMessage
      {
         get { return this.UserInput.HtmlText; }
         set { this.UserInput.HtmlText = value; }
      }

      private void OKButton_Click(object sender, RoutedEventArgs e)
      {
         if (this.isAwayMessageEditor)
         {
            // Blankness is judged on the text after StripML, not on the raw HTML, so markup with
            // no visible text counts as empty.
            if (string.IsNullOrEmpty(this.GetPlaintextMessage()))
            {
               MessageBox.Show(this, "You cannot set a blank away message", "Empty Away Message", MessageBoxButton.OK, MessageBoxImage.Stop);
               return;
            }

            if (this.SaveMessageOnClose)
            {
               // A title is required only when the message will be saved, because
               // DoSaveAwayMessage matches and stores messages by title.
               if (string.IsNullOrEmpty(this.MessageTitle.Text))
               {
                  MessageBox.Show(this, "You cannot save an away message with a blank title", "Empty Away Message Title", MessageBoxButton.OK, MessageBoxImage.Stop);
                  return;
               }

               this.DoSaveAwayMessage();
            }

            if (this.SetMessageOnClose)
            {
               // The active message is a new instance that carries only the text, not the saved
               // list entry, so it has no Name.
               ShaimStatusMessage msg = new ShaimStatusMessage();
               msg.Message = this.StatusMessage;
               this.shaimCore.ActiveAccount.ActiveMessage = msg;
            }
         }
         else
         {
            this.DoSaveUserInfo();
         }

         this.Close();
      }

      private string GetPlaintextMessage()
      {
         return HTMLConverter.StripML(this.StatusMessage);
      }

      private void DoSaveUserInfo()
      {
         // hack - the Trim catches if JUST whitespace seems to be left, as it is with AIM
         string newUserInfo = "";
         // When only whitespace is left after stripping, the info is stored as an empty string
         // rather than as leftover markup.
         if (this.GetPlaintextMessage().Trim() != "")
         {
            newUserInfo = this.StatusMessage;
         }

         ShaimAccount account = this.shaimCore.ActiveAccount;
         account.UserInfo = newUserInfo;
         // The account is persisted before the plugins are updated, so a plugin that throws does
         // not prevent the saved change.
         this.shaimCore.SaveAccountInformation(account);

         foreach (ShaimProtocolInfo protocol in account.Protocols)
         {
            if (protocol.Plugin != null)
            {
               if (protocol.Plugin is IUserInfoPlugin)
               {
                  // hack - only AIM implements User Info, otherwise this may be unsafe
                  try
                  {
                     (protocol.Plugin as IUserInfoPlugin).SetUserInfo(newUserInfo);
                  }
                  catch (ShaimNotLoggedInException)
                  {
                     // do nothing
                  }
               }
            }
         }
      }

      private void DoSaveAwayMessage()
      {
         ShaimAccount account = this.shaimCore.ActiveAccount;
         // When an existing message is being edited, awayMessage is already set, and the loop
         // condition makes the search a no-op.
         ShaimStatusMessage awayMessage = this.currentStatusMessage;
         foreach (ShaimStatusMessage message in account.StatusMessages)
         {
            // Titles are compared with string equality, which is case-sensitive. Saving "Lunch"
            // twice updates one entry, while "lunch" adds a second one.
            if (awayMessage == null && message.Name == this.MessageTitle.Text)
            {
               awayMessage = message;
               break;
            }
         }

         if (awayMessage == null)
         {
            awayMessage = new ShaimStatusMessage();
            awayMessage.Name = this.MessageTitle.Text;
            account.StatusMessages.Add(awayMessage);
         }

         // always set the title and the message text, whether it's new or existing
         awayMessage.Name = this.MessageTitle.Text;
         // Assigning both fields on every save means that editing an existing message under a new
         // title renames it in place.
         awayMessage.Message = this.StatusMessage;
         this.shaimCore.SaveAccountInformation(this.shaimCore.ActiveAccount);
      }

      private void CancelButton_Click(object sender, RoutedEventArgs e)
      {
         this.Close();
      }

      private void ReadPreferences()
      {
         // The preference is read through DefaultUISet.Core rather than through the core passed to
         // the constructor, and it defaults to false when unset.
         this.UserInput.IsSpellCheckEnabled = DefaultUISet.Core.LoadSetting("Conversations", "SpellCheck", false);
      }
   }
}
