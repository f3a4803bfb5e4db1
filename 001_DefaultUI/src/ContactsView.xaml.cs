/*
 * A WPF tree view that shows a ContactList and turns user gestures into MetaContactEvent and
 * ContactGroupEvent notifications for its host to act on. The host assigns ContactList, which
 * becomes the DataContext. Five display settings (empty groups, offline group, offline contacts,
 * group sorting and contact sorting) are dependency properties that are copied onto the attached
 * list when it is attached and again whenever a setting changes. Menu items and status buttons
 * carry their contact or group in Tag, and click handlers read it back to raise the matching event
 * type. Right-click selects the node under the cursor, and double-click activates the selected
 * contact.
 */
namespace DefaultUI
{
   using System;
   using System.ComponentModel;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Controls.Primitives;
   using System.Windows.Input;
   using System.Windows.Media;
   using renvevio.shaim;

   /// <summary>
   /// Interaction logic for ContactsView.xaml
   /// </summary>
   public partial class ContactsView : TreeView
   {
      private bool mouseIsDown = false;
      private Point mousePos;

      private ICore shaimCore;
      private ContactList contactList;

      private void TreeView_MouseUp(object sender, MouseButtonEventArgs e)
      {
         this.mouseIsDown = false;
      }

      private void TreeView_MouseMove(object sender, MouseEventArgs e)
      {
      }

      private void TreeView_DragOver(object sender, DragEventArgs e)
      {
         // Marking the event handled stops it from routing further up the element tree.
         e.Handled = true;
      }

      private void TreeView_Drop(object sender, DragEventArgs e)
      {
         Type dataObjectType = e.Data.GetType();
         if (dataObjectType == typeof(MetaContact))
         {
            MetaContact container = (MetaContact)e.Data.GetData(typeof(MetaContact));
         }
         else if (dataObjectType == typeof(ContactGroup))
         {
            ContactGroup container = (ContactGroup)e.Data.GetData(typeof(ContactGroup));
         }

         // The drop target is found by hit-testing at the drop point rather than from the event
         // source, so the element directly under the cursor decides the result.
         HitTestResult hitTestResults = VisualTreeHelper.HitTest(this, e.GetPosition(this));

         // Only a FrameworkElement has a DataContext, so any other visual that is hit shows no
         // message.
         if (hitTestResults.VisualHit is FrameworkElement)
         {
            // In a templated item, the element hit (for example a TextBlock) inherits the bound
            // item as its DataContext, which is how a MetaContact node is recognised here.
            object dataObj = ((FrameworkElement)hitTestResults.VisualHit).DataContext;
            if (dataObj == null)
            {
               MessageBox.Show("dataobj null");
            }
            else
            {
               MetaContact target = dataObj as MetaContact;
               if (target != null)
               {
                  MessageBox.Show(target.DisplayName);
               }
               else
               {
                  MessageBox.Show("target null");
               }
            }
         }

         e.Handled = true;
      }

      public ContactsView()
      {
         // InitializeComponent must run first, because ItemContainerGenerator belongs to the
         // control that the XAML sets up.
         this.InitializeComponent();

         this.ItemContainerGenerator.StatusChanged += this.ItemContainerGenerator_StatusChanged;
      }

      /// <summary>
      /// The change callback forwards the new value to the attached list only when one is present,
      /// so a setting made before ContactList is assigned stays on the view until the ContactList
      /// setter copies it across. The same pattern is used for the four properties below.
      /// </summary>
      public static DependencyProperty ShowEmptyGroupsProperty = DependencyProperty.Register("ShowEmptyGroups", typeof(bool), typeof(ContactsView),
         new PropertyMetadata((d, e) => { if (((ContactsView)d).contactList != null) ((ContactsView)d).contactList.ShowEmptyGroups = (bool)e.NewValue; }));
      public bool ShowEmptyGroups
      {
         get { return (bool)GetValue(ShowEmptyGroupsProperty); }
         set
         {
            // An assignment of the current value does nothing. Otherwise SetValue stores the value
            // (which fires the registered callback), and a change notification carrying both the
            // old and the new value follows.
            if (value != this.ShowEmptyGroups)
            {
               bool oldValue = this.ShowEmptyGroups;
               SetValue(ShowEmptyGroupsProperty, value);

               OnPropertyChanged(new DependencyPropertyChangedEventArgs(ShowEmptyGroupsProperty, oldValue, value));
            }
         }
      }

      public static DependencyProperty UseOfflineGroupProperty = DependencyProperty.Register("UseOfflineGroup", typeof(bool), typeof(ContactsView),
         new PropertyMetadata((d, e) => { if (((ContactsView)d).contactList != null) ((ContactsView)d).contactList.UseOfflineGroup = (bool)e.NewValue; }));
      public bool UseOfflineGroup
      {
         get { return (bool)GetValue(UseOfflineGroupProperty); }
         set
         {
            if (value != this.UseOfflineGroup)
            {
               bool oldValue = this.UseOfflineGroup;
               SetValue(UseOfflineGroupProperty, value);

               OnPropertyChanged(new DependencyPropertyChangedEventArgs(UseOfflineGroupProperty, oldValue, value));
            }
         }
      }

      public static DependencyProperty ShowOfflineContactsProperty = DependencyProperty.Register("ShowOfflineContacts", typeof(bool), typeof(ContactsView),
         new PropertyMetadata((d, e) => { if (((ContactsView)d).contactList != null) ((ContactsView)d).contactList.ShowOfflineContacts = (bool)e.NewValue; }));
      public bool ShowOfflineContacts
      {
         get { return (bool)GetValue(ShowOfflineContactsProperty); }
         set
         {
            if (value != this.ShowOfflineContacts)
            {
               bool oldValue = this.ShowOfflineContacts;
               SetValue(ShowOfflineContactsProperty, value);

               OnPropertyChanged(new DependencyPropertyChangedEventArgs(ShowOfflineContactsProperty, oldValue, value));
            }
         }
      }

      /// <summary>
      /// The default is the enum's zero value, because the registration gives no explicit default.
      /// </summary>
      public static DependencyProperty GroupSortingProperty = DependencyProperty.Register("GroupSorting", typeof(ContactGroupSorting), typeof(ContactsView),
         new PropertyMetadata((d, e) => { if (((ContactsView)d).contactList != null) ((ContactsView)d).contactList.GroupSorting = (ContactGroupSorting)e.NewValue; }));
      public ContactGroupSorting GroupSorting
      {
         get { return (ContactGroupSorting)GetValue(GroupSortingProperty); }
         set
         {
            if (value != this.GroupSorting)
            {
               ContactGroupSorting oldValue = this.GroupSorting;
               SetValue(GroupSortingProperty, value);

               OnPropertyChanged(new DependencyPropertyChangedEventArgs(GroupSortingProperty, oldValue, value));
            }
         }
      }

      public static DependencyProperty MetacontactSortingProperty = DependencyProperty.Register("MetacontactSorting", typeof(MetaContactSorting), typeof(ContactsView),
         new PropertyMetadata((d, e) => { if (((ContactsView)d).contactList != null) ((ContactsView)d).contactList.MetacontactSorting = (MetaContactSorting)e.NewValue; }));
      public MetaContactSorting MetacontactSorting
      {
         get { return (MetaContactSorting)GetValue(MetacontactSortingProperty); }
         set
         {
            if (value != this.MetacontactSorting)
            {
               MetaContactSorting oldValue = this.MetacontactSorting;
               SetValue(MetacontactSortingProperty, value);

               OnPropertyChanged(new DependencyPropertyChangedEventArgs(MetacontactSortingProperty, oldValue, value));
            }
         }
      }

      /// <summary>
      /// Gets or sets the ShaimCore property.
      /// </summary>
      public ICore Core
      {
         get { return this.shaimCore; }
         set { this.shaimCore = value; }
      }

      /// <summary>
      /// Gets or sets the ContactList property.
      /// </summary>
      public ContactList ContactList
      {
         get { return this.contactList; }
         set
         {
            // Assigning the same list again is ignored, so the handler is never attached twice.
            if (value != this.contactList)
            {
               if (this.contactList != null)
               {
                  // Detaching from the outgoing list stops a list that has been replaced from
                  // still calling into this view.
                  this.contactList.PropertyChanged -= new PropertyChangedEventHandler(this.ContactListPropertyChanged);
               }

               this.contactList = value;

               if (this.contactList != null)
               {
                  // All five settings are pushed at once, because the property callbacks skip the
                  // list while it is null; without this step, values set before attachment would
                  // be lost. Assigning null only detaches the old list.
                  this.contactList.GroupSorting = this.GroupSorting;
                  this.contactList.MetacontactSorting = this.MetacontactSorting;
                  this.contactList.ShowEmptyGroups = this.ShowEmptyGroups;
                  this.contactList.ShowOfflineContacts = this.ShowOfflineContacts;
                  this.contactList.UseOfflineGroup = this.UseOfflineGroup;
                  this.contactList.PropertyChanged += new PropertyChangedEventHandler(this.ContactListPropertyChanged);
                  // Setting DataContext is what binds the tree's items to the new list.
                  this.DataContext = this.contactList;
               }
            }
         }
      }

      private void ContactListPropertyChanged(object sender, PropertyChangedEventArgs e)
      {
      }

      // CONTACTLIST/CONTACTGROUP I/O
      // ----------------------------

      public event MetaContactEventHandler MetaContactEvent;

      /// <summary>
      /// The event is raised with the item as sender and the type in the args. When nothing is
      /// subscribed, the call does nothing.
      /// </summary>
      protected internal void OnMetaContactEvent(MetaContact item, MetaContactEventType type)
      {
         if (this.MetaContactEvent != null)
         {
            this.MetaContactEvent(item, new MetaContactEventArgs(type));
         }
      }

      public event ContactGroupEventHandler ContactGroupEvent;

      /// <summary>
      /// Same pattern as OnMetaContactEvent, but for groups.
      /// </summary>
      protected internal void OnContactGroupEvent(ContactGroup item, ContactGroupEventType type)
      {
         if (this.ContactGroupEvent != null)
         {
            this.ContactGroupEvent(item, new ContactGroupEventArgs(type));
         }
      }

      // EVENT HANDLERS
      // --------------

      private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
      {
         GeneratorStatus status = this.ItemContainerGenerator.Status;
      }

      private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
      {
      }

      private void TreeViewItem_Collapsed(object sender, RoutedEventArgs e)
      {
      }

      private void TreeViewItem_MouseDown(object sender, MouseEventArgs e)
      {
         // A right press selects the node under the cursor, so that SelectedItem and any later
         // context-menu action refer to the clicked node rather than to an earlier selection.
         if (e.RightButton == MouseButtonState.Pressed)
         {
            // Mouse.DirectlyOver is usually an inner template element, so the walk climbs to the
            // enclosing TreeViewItem.
            var item = GetDependencyObjectFromVisualTree(Mouse.DirectlyOver as DependencyObject, typeof(TreeViewItem)) as TreeViewItem;
            if (item != null)
            {
               item.IsSelected = true;
            }
         }
      }

      private void TreeViewItem_MouseDoubleClick(object sender, MouseEventArgs e)
      {
         // Only contacts are activated. A double-click on a group node leaves SelectedItem as a
         // ContactGroup, and the cast gives null.
         MetaContact contact = this.SelectedItem as MetaContact;
         if (contact != null)
         {
            this.OnMetaContactEvent(contact, MetaContactEventType.Activate);
         }
      }

      /// <summary>
      /// Walks up the visual tree from startObject and returns the first object that is an instance
      /// of type, which may be startObject itself. It returns null if startObject is null or if no
      /// ancestor matches. For example, starting at a TextBlock inside a TreeViewItem's template,
      /// the walk passes the template's panels and stops at the TreeViewItem.
      /// </summary>
      private DependencyObject GetDependencyObjectFromVisualTree(DependencyObject startObject, Type type)
      {
         DependencyObject parent = startObject;
         while (parent != null)
         {
            if (type.IsInstanceOfType(parent))
            {
               break;
            }
            else
            {
               parent = VisualTreeHelper.GetParent(parent);
            }
         }

         return parent;
      }

      private void OpenConversation_Click(object sender, RoutedEventArgs e)
      {
         // Nothing happens unless the sender is a MenuItem whose Tag is a MetaContact. The other
         // menu handlers below follow the same guard.
         MenuItem menuItem = sender as MenuItem;
         if (menuItem != null)
         {
            MetaContact metaContact = menuItem.Tag as MetaContact;
            if (metaContact != null)
            {
               this.OnMetaContactEvent(metaContact, MetaContactEventType.Activate);
            }
         }
      }

      // CONTACT CARDS
      // -------------

      private void ContactCard_Click(object sender, RoutedEventArgs e)
      {
         MenuItem menuItem = sender as MenuItem;
         if (menuItem != null)
         {
            MetaContact metaContact = menuItem.Tag as MetaContact;
            if (metaContact != null)
            {
               this.OnMetaContactEvent(metaContact, MetaContactEventType.RaiseContactCard);
            }
         }
      }

      // RENAME CONTACTS
      // ---------------

      private void RenameContact_Click(object sender, RoutedEventArgs e)
      {
         MenuItem menuItem = sender as MenuItem;
         if (menuItem != null)
         {
            MetaContact metaContact = menuItem.Tag as MetaContact;
            if (metaContact != null)
            {
               this.OnMetaContactEvent(metaContact, MetaContactEventType.RenameContact);
            }
         }
      }

      private void DeleteContact_Click(object sender, RoutedEventArgs e)
      {
         MenuItem menuItem = sender as MenuItem;
         if (menuItem != null)
         {
            MetaContact metaContact = menuItem.Tag as MetaContact;
            if (metaContact != null)
            {
               this.OnMetaContactEvent(metaContact, MetaContactEventType.DeleteContact);
            }
         }
      }

      private void AddContact_Click(object sender, RoutedEventArgs e)
      {
         MenuItem menuItem = sender as MenuItem;
         if (menuItem != null)
         {
            // The group menu handlers expect a ContactGroup in Tag, so a contact menu item wired
            // here by mistake raises nothing.
            ContactGroup group = menuItem.Tag as ContactGroup;
            if (group != null)
            {
               this.OnContactGroupEvent(group, ContactGroupEventType.AddContact);
            }
         }
      }

      private void RenameGroup_Click(object sender, RoutedEventArgs e)
      {
         MenuItem menuItem = sender as MenuItem;
         if (menuItem != null)
         {
            ContactGroup group = menuItem.Tag as ContactGroup;
            if (group != null)
            {
               this.OnContactGroupEvent(group, ContactGroupEventType.RenameGroup);
            }
         }
      }

      // SETTING CONTEXT MENUS

      private void MetaContactContextMenu_Opening(object sender, RoutedEventArgs e)
      {
         TextBlock textBlock = sender as TextBlock;
         if (textBlock != null)
         {
            // A ContextMenu sits outside the visual tree and does not inherit DataContext, so the
            // item held in Tag is copied across for the menu's bindings to use.
            textBlock.ContextMenu.DataContext = textBlock.Tag;
         }
      }

      private void ContactGroupContextMenu_Opening(object sender, RoutedEventArgs e)
      {
         TextBlock textBlock = sender as TextBlock;
         if (textBlock != null)
         {
            textBlock.ContextMenu.DataContext = textBlock.Tag;
         }
      }

      private void StatusButton_Click(object sender, RoutedEventArgs e)
      {
         var button = sender as Button;
         // A status button click raises the same contact-card event as the ContactCard menu item.
         var contact = button.Tag as MetaContact;
         if (contact != null)
         {
            this.OnMetaContactEvent(contact, MetaContactEventType.RaiseContactCard);
         }
      }

      private void StatusButton_ContextMenuOpening(object sender, ContextMenuEventArgs e)
      {
         Button button = sender as Button;
         if (button != null)
         {
            // As with the text blocks, the menu gets its DataContext from the button's Tag because
            // it cannot inherit one.
            button.ContextMenu.DataContext = button.Tag;
         }
      }
   }
}
