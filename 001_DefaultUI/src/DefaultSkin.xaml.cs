/*
 * Extends the skin's tab item template at construction time. Two triggers recolour the tab header
 * border when a tab has unread messages or the remote side is typing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DefaultUI
{
    public partial class DefaultSkin
    {
        public DefaultSkin()
        {
            InitializeComponent();

            // Add custom triggers to the tab widget styles
            ControlTemplate itemTemplate = ((this["TabItemExStyle"] as Style).Setters[0] as Setter).Value as ControlTemplate;

             Trigger trigger = new Trigger();
            trigger.Property = TabItemEx.IsMessageUnreadProperty;
            trigger.Value = true;
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, this["NewMessageTabBackground"], "HeaderBorder"));

            itemTemplate.Triggers.Add(trigger);

            // This trigger is added after the unread trigger, so when both properties are true the
            // typing background wins, since later WPF triggers take precedence.
            trigger = new Trigger();
            trigger.Property = TabItemEx.IsTypingProperty;
            trigger.Value = true;
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, this["TypingTabBackground"], "HeaderBorder"));

            itemTemplate.Triggers.Add(trigger);
        }
    }
}
