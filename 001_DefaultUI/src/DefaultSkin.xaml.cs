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

             Trigger check = new Trigger();
            check.Property = TabItemEx.IsMessageUnreadProperty;
            check.Value = true;
            check.Setters.Add(new Setter(Border.BackgroundProperty, this["NewMessageTabBackground"], "HeaderBorder"));

            itemTemplate.Triggers.Add(check);

            check = new Trigger();
            check.Property = TabItemEx.IsTypingProperty;
            check.Value = true;
            check.Setters.Add(new Setter(Border.BackgroundProperty, this["TypingTabBackground"], "HeaderBorder"));

            itemTemplate.Triggers.Add(check);
        }
    }
}
