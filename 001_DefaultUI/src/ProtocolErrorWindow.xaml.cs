/*
 * Each SigninError becomes one text line made of the plugin's display name (its type name when it
 * has no plugin info), the user name and a phrase for the error code. FillErrorList clears the
 * list before filling it, so calling it again replaces every line.
 */
namespace DefaultUI
{
   using System.Collections.Generic;
   using System.Windows;
   using renvevio.shaim;

   /// <summary>
   /// Lists the protocols that failed to connect or lost their connection, with a line of text
   /// (e.g. the Reconnect plugin's countdown) above them.
   /// </summary>
   public partial class ProtocolErrorWindow : Window
   {
      private ICore shaimCore;

      public ProtocolErrorWindow(ICore core, List<SigninError> errors)
      {
         this.InitializeComponent();

         this.shaimCore = core;
         this.FillErrorList(errors);
      }

      public void FillErrorList(List<SigninError> errors)
      {
         this.ErrorList.Items.Clear();
         foreach (SigninError error in errors)
         {
            ShaimPluginInfo info = error.Plugin.PluginInfo;
            string name = info == null ? error.Plugin.GetType().Name : info.DisplayName;
            this.ErrorList.Items.Add(string.Format("{0} ({1}): {2}", name, error.Plugin.Username, ErrorText(error.Error)));
         }
      }

      public void SetCustomText(string text)
      {
         this.CustomText.Text = text;
      }

      private static string ErrorText(ShaimProtocolError error)
      {
         switch (error)
         {
            // None carries no error code, so the line reads as a plain disconnection.
            case ShaimProtocolError.None:
               return "Disconnected";
            case ShaimProtocolError.ConnectionError:
               return "Couldn't connect to the server";
            case ShaimProtocolError.InvalidPassword:
               return "Wrong user name or password";
            case ShaimProtocolError.ServiceUnavailable:
               return "The service is unavailable";
            case ShaimProtocolError.SignedInElsewhere:
               return "Signed in from another location";
            // Any code not listed above gets this generic phrase.
            default:
               return "Unknown error";
         }
      }

      private void CloseButton_Click(object sender, RoutedEventArgs e)
      {
         this.Close();
      }
   }
}
