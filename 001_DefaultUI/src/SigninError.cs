/*
 * A plain holder that pairs a protocol plugin with the ShaimProtocolError it reported, so both can
 * be passed on together as one value.
 */
namespace DefaultUI
{
   using renvevio.shaim;

   public class SigninError
   {
      private IProtocolPlugin _plugin;
      private ShaimProtocolError _error;

      public IProtocolPlugin Plugin
      {
         get { return this._plugin; }
         set { this._plugin = value; }
      }

      public ShaimProtocolError Error
      {
         get { return this._error; }
         set { this._error = value; }
      }

      public SigninError(IProtocolPlugin plugin, ShaimProtocolError error)
      {
         this._plugin = plugin;
         this._error = error;
      }
   }
}
