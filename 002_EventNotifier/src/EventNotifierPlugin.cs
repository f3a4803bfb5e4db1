/*
 * Turns core events into notifications once Activate has registered three handlers. On a status
 * change it compares the contact's new status with the last one seen, kept in lastStatus, to pick
 * sign-out, sign-in or status change. Each of these may raise a system line in the conversation
 * and play a sound. Received and sent messages only play a sound. Every setting is read from the
 * EventNotifier category when the event arrives, so changes apply without reactivation.
 */
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Net;
using renvevio.shaim;

namespace EventNotifier
{
    /// <summary>
    /// Acts on contacts signing in and out, changing status, and on messages received and sent,
    /// as the settings saved by the <see cref="ConfigPanel"/> say: a line in the conversation, a sound.
    /// </summary>
    public class EventNotifierPlugin : IFunctionalityPlugin
    {
        private readonly ICore shaimCore;
        /// <summary>
        /// The last status seen per contact. It is locked on each access, and the entry is replaced
        /// before the notification is chosen.
        /// </summary>
        private readonly Dictionary<ShaimContact, ContactStatus> lastStatus = new Dictionary<ShaimContact, ContactStatus>();
        private bool initialized;

        public EventNotifierPlugin(ICore shaimCore)
        {
            this.shaimCore = shaimCore;
        }   // ctor()

        public ShaimPluginInfo PluginInfo
        {
            get { return shaimCore.FindPluginInfoByCaller(); }
        }

        public FunctionalityPluginPriority Placement
        {
            get { return FunctionalityPluginPriority.Any; }
        }

        public bool IsInactive
        {
            get { return !initialized; }
        }

        public void Activate()
        {
            if (!initialized)
            {
                // The flag makes repeated Activate calls register the handlers only once, and
                // IsInactive reports it.
                initialized = true;
                shaimCore.RegisterHandler(this, new ShaimContactUpdateEvent.Handler(ContactUpdated));
                shaimCore.RegisterHandler(this, new ShaimMessageReceivedEvent.Handler(MessageReceived));
                shaimCore.RegisterHandler(this, new ShaimMessageSentEvent.Handler(MessageSent));
            }
        }   // Activate()

        private void ContactUpdated(ShaimContactUpdateEvent evnt)
        {
            foreach (ContactChange cc in evnt.Changes)
            {
                if ((cc.Type & ContactChangeTypes.Status) == 0)
                    continue;

                ShaimContact contact = cc.Contact;
                ContactStatus before;
                lock (lastStatus)
                {
                    // For a contact seen for the first time, before stays at the enum's default
                    // value.
                    lastStatus.TryGetValue(contact, out before);
                    lastStatus[contact] = contact.Status;
                }

                // Offline always gives sign-out. Otherwise, coming from Unknown or Offline gives
                // sign-in, and anything else, e.g. Away to Online, gives a status change.
                if (contact.Status == ContactStatus.Offline)
                    Notify("SignOut", "signout", contact, "{0} has signed out");
                else if (before == ContactStatus.Unknown || before == ContactStatus.Offline)
                    Notify("SignIn", "signin", contact, "{0} has signed in");
                else
                    Notify("StatusChange", "status", contact, "{0} is now {1}");
            }
        }   // ContactUpdated()

        private void MessageReceived(ShaimMessageReceivedEvent evnt)
        {
            // our own lines come back through here: no sound for them
            if ((evnt.Flags & MessageFlags.System) == 0)
                PlaySound("MessageReceived", "receive");
        }   // MessageReceived()

        private void MessageSent(ShaimMessageSentEvent evnt)
        {
            PlaySound("MessageSent", "send");
        }   // MessageSent()

        private void Notify(string setting, string soundName, ShaimContact contact, string text)
        {
            if (shaimCore.LoadSetting("EventNotifier", setting + "Text", true))
            {
                // a system line; Offline keeps the UI from opening a conversation for it
                ShaimMessageReceivedEvent line = new ShaimMessageReceivedEvent();
                line.Contact = contact;
                // The text is HTML-encoded, so characters such as < or & in a display name become
                // entities. {1} takes the status's enum name.
                line.Message = WebUtility.HtmlEncode(string.Format(text, contact.DisplayName, contact.Status));
                // MessageReceived checks the System flag, so this line plays no receive sound.
                line.Flags = MessageFlags.System | MessageFlags.Offline;
                shaimCore.RaiseShaimEvent(line);
            }
            PlaySound(setting, soundName);
        }   // Notify()

        private void PlaySound(string setting, string soundName)
        {
            // The key is the setting name plus "Sound", e.g. "SignInSound". Without a saved value,
            // ConfigPanel supplies a default for the sound name.
            string file = shaimCore.LoadSetting("EventNotifier", setting + "Sound", ConfigPanel.CreateDefaultSetting(shaimCore, soundName));
            // A missing file, including an empty setting, plays nothing.
            if (File.Exists(file))
            {
                shaimCore.LogMessage(this, ShaimLogLevel.Debug, "Playing {0}", file);
                new SoundPlayer(file).Play();
            }
        }   // PlaySound()

        public void Dispose()
        {
        }
    }   // class EventNotifierPlugin
}   // namespace EventNotifier
