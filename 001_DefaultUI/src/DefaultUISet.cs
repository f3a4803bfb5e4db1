/*
 * Runs the WPF side of the Shaim UI plugin. It creates the WPF application object, loads the
 * language and skin resource dictionaries, opens the contact list, preferences and conversation
 * windows on request, and keeps the registries of dynamic menu items and toolbar buttons.
 * Initialize queues the startup on the application's dispatcher; once Startup fires, handlers are
 * registered and InitializationComplete is raised, so callers should wait for that event before
 * using windows. The menu and toolbar dictionaries are read and changed under lock(this), and each
 * change is announced through MenuUpdated or ToolbarLocationUpdated, posted to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml;

using renvevio.shaim;
using renvevio.shaim.Utils;

namespace DefaultUI {
	/// <summary>
	/// Default UI plugin for Shaim. Hosts the WPF application object, the UI windows,
	/// skins, dynamic menu items and toolbar buttons.
	/// </summary>
	public partial class DefaultUISet : IUIPlugin, IPlugin, IDisposable {
		public const string IMAGEANIMREF = "xmlns:rs=\"clr-namespace:ReissSoftware;assembly=ImageAnim\"";

		private ShaimApplication application;
		private bool isReportingError;
		/// <summary>
		/// Static so that the static helpers and the lazily created window properties can reach the
		/// core; each new instance overwrites it.
		/// </summary>
		private static ICore shaimCore;
		private static ContactListView _contactlist;
		private static PreferenceScreen _prefscreen;
		private static MessageManager _messages;
		private static ContactCardWindow _contactcard;
		private static ResourceDictionary _uiSkin;
		private static ResourceDictionary _uiLanguage;
		/// <summary>
		/// Set in the constructor, so Ref returns the most recently constructed instance.
		/// </summary>
		private static DefaultUISet _localref = null;

		/// <summary>
		/// Toolbar buttons grouped by location; every method shown here that touches this
		/// dictionary or _menus does so under lock(this).
		/// </summary>
		private Dictionary<ShaimButtonLocation, List<ShaimToolbarButton>> _buttons = new Dictionary<ShaimButtonLocation, List<ShaimToolbarButton>>();
		private Dictionary<ShaimMenuLocation, List<ShaimDynamicMenuItem>> _menus = new Dictionary<ShaimMenuLocation, List<ShaimDynamicMenuItem>>();

		/// <summary>
		/// Raised once the WPF application object has started up.
		/// </summary>
		public event EventHandler InitializationComplete;

		/// <summary>
		/// Raised when the items of a menu location have changed.
		/// </summary>
		public event MenuUpdatedHandler MenuUpdated;

		/// <summary>
		/// Raised when the buttons of a toolbar location have changed.
		/// </summary>
		public event ToolbarLocationUpdatedHandler ToolbarLocationUpdated;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="core">Backing Shaim core object.</param>
		public DefaultUISet(ICore core) {
			_localref = this;
			shaimCore = core;
		}

		private void StartApplicationObject() {
			// The application object is created once; later calls do nothing while it exists.
			if(application == null) {
				shaimCore.LogMessage(this, ShaimLogLevel.Debug, "Starting WPF application object (thread {0})", Thread.CurrentThread.ManagedThreadId);
				application = new ShaimApplication();
				// With OnExplicitShutdown, closing the last window does not end the application;
				// Dispose calls Shutdown.
				application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
				application.Startup += new StartupEventHandler(application_Startup);
				application.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(application_DispatcherUnhandledException);

				// The setup runs as a queued operation on the application's dispatcher. It loads
				// the default language before the default skin, then merges the extra skins named
				// in the comma-separated Skins/SkinList setting, and then calls Run. An unset
				// setting splits into a single empty name, which LoadSkin(string) rejects.
				AnonInvoker starter = new AnonInvoker(() => {
					_uiLanguage = new DefaultLanguage();
					_uiSkin = new DefaultSkin();
					LoadSkin();
					string[] skinfiles = Core.LoadSetting("Skins", "SkinList", "").Split(new char[] { ',' });
					LoadSkins(skinfiles);
					application.Run();
				});
				application.Dispatcher.BeginInvoke(DispatcherPriority.Normal, starter);
			}
		}

		private void application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
			// Only the first unhandled exception is reported. isReportingError is never reset, so
			// later events return at once without marking the exception handled.
			if(isReportingError) {
				return;
			}
			isReportingError = true;

			lock(sender) {
				List<string> messages = new List<string>();
				string stackTrace = "";
				// Walks the InnerException chain collecting each message; stackTrace ends up
				// holding the innermost exception's trace, which is appended last. For example, an
				// outer exception wrapping one inner exception logs the outer message, the inner
				// message and the inner stack trace.
				for(Exception ex = e.Exception; ex != null; ex = ex.InnerException) {
					messages.Add(ex.Message);
					stackTrace = ex.StackTrace;
				}
				messages.Add(stackTrace);
				shaimCore.LogMessage(Ref, messages.ToArray(), ShaimLogLevel.Error);
				e.Handled = true;
			}
			// After logging, the core is asked to shut down with a message pointing to the log
			// file.
			shaimCore.Shutdown("There has been a fatal exception in the UI plugin, see the shaim logfile for details");
		}

		private void application_Startup(object sender, StartupEventArgs e) {
			shaimCore.LogMessage(this, ShaimLogLevel.Debug, "WPF application object startup complete");
			// Handlers are registered before InitializationComplete is raised, so subscribers to
			// that event find them in place.
			RegisterHandlers();
			if(InitializationComplete != null) {
				InitializationComplete(this, new EventArgs());
			}
		}

		/// <summary>
		/// Starts the WPF application object.
		/// </summary>
		public void Initialize() {
			StartApplicationObject();
		}

		/// <summary>
		/// Creates a dispatcher which invokes on the UI at Send priority.
		/// </summary>
		public IUIDispatcher CreateDispatcher() {
			// Send is the highest WPF dispatcher priority, so calls through this dispatcher run
			// ahead of queued input and rendering work.
			return new UIDispatcher(DispatcherPriority.Send);
		}

		/// <summary>
		/// Puts the requested UI element on screen.
		/// </summary>
		/// <param name="element">Element to show.</param>
		public void ShowObject(renvevio.shaim.UIElement element) {
			// Element values other than ContactList and Preferences are ignored.
			switch(element) {
				case renvevio.shaim.UIElement.ContactList:
					ShowContactList();
					break;
				case renvevio.shaim.UIElement.Preferences:
					ShowPreferences();
					break;
			}
		}

		private void ShowContactList() {
			ContactList.ShowElement();
		}

		private void ShowPreferences() {
			PreferenceScreen.ShowElement();
		}

		public bool IsConversationFocused(MetaContact contact) {
			return MessageManager.IsConversationFocused(contact);
		}

		public void ShowConversation(MetaContact contact) {
			MessageManager.ShowConversation(contact);
		}

		/// <summary>
		/// Shows an open or save file dialog.
		/// </summary>
		/// <returns>The chosen file name, or an empty string if the dialog was cancelled.</returns>
		public string ShowFileDialog(bool isOpenDialog, string title, string startPath, string filter, string defaultExtension) {
			string result = "";
			string initialDirectory = "";
			string fileName = "";

			// startPath decides where the dialog opens. An existing file supplies its folder and
			// its name, and its extension replaces defaultExtension; for example, C:\a\b.txt opens
			// in C:\a with b.txt filled in and .txt as the extension. An existing directory goes
			// through GetDirectoryName, which returns its parent unless the path ends in a
			// separator. Anything else falls back to the parent of the core's ShaimDir.
			if(File.Exists(startPath)) {
				initialDirectory = Path.GetDirectoryName(startPath);
				fileName = Path.GetFileName(startPath);
				defaultExtension = Path.GetExtension(startPath);
			} else if(Directory.Exists(startPath)) {
				initialDirectory = Path.GetDirectoryName(startPath);
			} else {
				initialDirectory = Path.GetDirectoryName(shaimCore.ShaimDir);
			}

			// Both branches use a WinForms dialog that is disposed after use. The open dialog
			// requires an existing file and allows a single selection; the save dialog accepts new
			// names. Cancelling leaves result empty.
			if(isOpenDialog) {
				System.Windows.Forms.OpenFileDialog openDialog = new System.Windows.Forms.OpenFileDialog();
				openDialog.AddExtension = true;
				openDialog.CheckFileExists = true;
				openDialog.DefaultExt = defaultExtension;
				openDialog.FileName = fileName;
				openDialog.Filter = filter;
				openDialog.InitialDirectory = initialDirectory;
				openDialog.Multiselect = false;
				openDialog.RestoreDirectory = true;
				openDialog.ShowHelp = false;
				openDialog.ShowReadOnly = false;
				openDialog.Title = title;
				if(openDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
					result = openDialog.FileName;
				}
				openDialog.Dispose();
			} else {
				System.Windows.Forms.SaveFileDialog saveDialog = new System.Windows.Forms.SaveFileDialog();
				saveDialog.AddExtension = true;
				saveDialog.CheckFileExists = false;
				saveDialog.DefaultExt = defaultExtension;
				saveDialog.FileName = fileName;
				saveDialog.Filter = filter;
				saveDialog.InitialDirectory = initialDirectory;
				saveDialog.RestoreDirectory = true;
				saveDialog.ShowHelp = false;
				saveDialog.Title = title;
				if(saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
					result = saveDialog.FileName;
				}
				saveDialog.Dispose();
			}
			return result;
		}

		public IShaimInputControl FindMetaContactInput(MetaContact contact) {
			return MessageManager.FindMetaContactInput(contact);
		}

		public ShaimPluginInfo PluginInfo {
			get { return shaimCore.FindPluginInfoByCaller(); }
		}

		public void Dispose() {
			if(application != null) {
				// Shutdown runs synchronously on the application's dispatcher, because calls on
				// the Application object must come from its own thread.
				application.Dispatcher.Invoke(new AnonInvoker(() => application.Shutdown()));
			}
		}

		/// <summary>
		/// The running instance of the plugin.
		/// </summary>
		public static DefaultUISet Ref {
			get { return _localref; }
		}

		/// <summary>
		/// Backing Shaim core object.
		/// </summary>
		public static ICore Core {
			get { return shaimCore; }
		}

		/// <summary>
		/// Stores the position and size of a window in the given settings category.
		/// </summary>
		public static void SaveWindowPosition(string category, Window window) {
			shaimCore.SaveSetting(category, "WindowXY", window.Left.ToString(CultureInfo.InvariantCulture) + "," + window.Top.ToString(CultureInfo.InvariantCulture));
			shaimCore.SaveSetting(category, "WindowWH", window.Width.ToString(CultureInfo.InvariantCulture) + "," + window.Height.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Restores the position and size of a window from the given settings category,
		/// keeping it inside the virtual screen.
		/// </summary>
		public static void LoadWindowPosition(string category, Window window) {
			double width, height, left;
			double top = 0d;
			double screenWidth = SystemParameters.VirtualScreenWidth;
			double screenHeight = SystemParameters.VirtualScreenHeight;
			double screenLeft = SystemParameters.VirtualScreenLeft;
			double screenTop = SystemParameters.VirtualScreenTop;
			string setting = "";
			string[] parts = null;

			// The size is restored first so the position clamping below can use the new width and
			// height. The window's current values are passed as the defaults, so a missing setting
			// leaves the window as it is.
			setting = shaimCore.LoadSetting(category, "WindowWH", window.Width.ToString(CultureInfo.InvariantCulture) + "," + window.Height.ToString(CultureInfo.InvariantCulture));
			parts = setting.Split(new char[] { ',' });
			// TryParse leaves 0 when parsing fails. Only a stored "NaN", which is what an unsized
			// window's Width saves as, skips the assignment.
			double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out width);
			if(!double.IsNaN(width)) {
				window.Width = width;
			}
			double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out height);
			if(!double.IsNaN(height)) {
				window.Height = height;
			}

			setting = shaimCore.LoadSetting(category, "WindowXY", window.Left.ToString(CultureInfo.InvariantCulture) + "," + window.Top.ToString(CultureInfo.InvariantCulture));
			parts = setting.Split(new char[] { ',' });
			double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left);
			if(!double.IsNaN(left)) {
				// Keeps the window inside the virtual screen horizontally, and the left-edge check
				// comes last so it wins. For example, with a screen width of 1920, a width of 400
				// and a stored left of 1700, the sum 2100 exceeds 1920, so left becomes 1520.
				if(!double.IsNaN(width) && left + width > screenWidth) {
					left = screenWidth - width;
				}
				if(left < screenLeft) {
					left = screenLeft;
				}
				window.Left = left;
			}
			double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out top);
			if(!double.IsNaN(top)) {
				// The same clamping applied vertically, with the top edge winning.
				if(!double.IsNaN(height) && top + height > screenHeight) {
					top = screenHeight - height;
				}
				if(top < screenTop) {
					top = screenTop;
				}
				window.Top = top;
			}
		}

		public void AddMenuItem(ShaimDynamicMenuItem item) {
			// A single add refreshes its location at once.
			lock(this) {
				AddMenuItemInternal(item, false);
			}
		}

		public void AddMenuItems(List<ShaimDynamicMenuItem> items, ShaimMenuLocation location) {
			// Adds every item without a refresh and then refreshes only the given location.
			// Locations named by an item's Parent that differ from it are not refreshed by this
			// call.
			lock(this) {
				foreach(ShaimDynamicMenuItem item in items) {
					AddMenuItemInternal(item, true);
				}
				RefreshMenu(location);
			}
		}

		/// <summary>
		/// The caller must hold lock(this). Items are appended with no duplicate check, unlike
		/// toolbar buttons.
		/// </summary>
		private void AddMenuItemInternal(ShaimDynamicMenuItem item, bool suppressRefresh) {
			ShaimMenuLocation location = item.Parent;
			if(!_menus.ContainsKey(location)) {
				_menus.Add(location, new List<ShaimDynamicMenuItem>());
			}
			_menus[location].Add(item);
			if(!suppressRefresh) {
				RefreshMenu(location);
			}
		}

		/// <summary>
		/// Nothing is refreshed when the location has no list.
		/// </summary>
		public void RemoveMenuItem(ShaimDynamicMenuItem item) {
			lock(this) {
				ShaimMenuLocation location = item.Parent;
				if(_menus.ContainsKey(location)) {
					_menus[location].Remove(item);
					RefreshMenu(location);
				}
			}
		}

		/// <summary>
		/// Returns the menu items of a location which render in the given context
		/// or in any context.
		/// </summary>
		public ReadOnlyCollection<ShaimDynamicMenuItem> GetMenuList(ShaimMenuLocation location, Type currentContext) {
			List<ShaimDynamicMenuItem> result = new List<ShaimDynamicMenuItem>();
			lock(this) {
				if(_menus.ContainsKey(location)) {
					foreach(ShaimDynamicMenuItem item in _menus[location]) {
						ShaimMenuItem menuItem = item as ShaimMenuItem;
						// An item is kept when it is not a ShaimMenuItem, has no RenderContext, or
						// has a RenderContext that is exactly currentContext. With a null context,
						// as the one-argument overload passes, only context-free items pass.
						if(menuItem == null || menuItem.RenderContext == null || menuItem.RenderContext == currentContext) {
							result.Add(item);
						}
					}
				}
				// A new list is wrapped read-only, so callers can iterate it outside the lock
				// while menus change.
				return new ReadOnlyCollection<ShaimDynamicMenuItem>(result);
			}
		}

		public ReadOnlyCollection<ShaimDynamicMenuItem> GetMenuList(ShaimMenuLocation location) {
			return GetMenuList(location, null);
		}

		public ReadOnlyCollection<ShaimDynamicMenuItem> GetMenuItems(IPlugin creator) {
			lock(this) {
				List<ShaimDynamicMenuItem> result = new List<ShaimDynamicMenuItem>();
				foreach(List<ShaimDynamicMenuItem> items in _menus.Values) {
					foreach(ShaimDynamicMenuItem item in items) {
						if(item.Plugin == creator) {
							result.Add(item);
						}
					}
				}
				return new ReadOnlyCollection<ShaimDynamicMenuItem>(result);
			}
		}

		public void RefreshMenu(ShaimMenuLocation location) {
			// MenuUpdated is raised asynchronously through the application's dispatcher, so
			// handlers run on the UI thread rather than the caller's.
			AnonInvoker refresh = new AnonInvoker(() => {
				if(MenuUpdated != null) {
					MenuUpdated(location);
				}
			});
			application.Dispatcher.BeginInvoke(DispatcherPriority.Normal, refresh);
		}

		public void AddToolbarButton(ShaimToolbarButton item) {
			lock(this) {
				ShaimButtonLocation location = item.Location;
				if(!_buttons.ContainsKey(location)) {
					_buttons.Add(location, new List<ShaimToolbarButton>());
				}
				// A button already in its location is not added twice and raises no refresh.
				if(!_buttons[location].Contains(item)) {
					_buttons[location].Add(item);
					RefreshToolbarButtons(location);
				}
			}
		}

		public ReadOnlyCollection<ShaimToolbarButton> GetToolbarButtons(IPlugin creator) {
			lock(this) {
				List<ShaimToolbarButton> result = new List<ShaimToolbarButton>();
				foreach(List<ShaimToolbarButton> buttons in _buttons.Values) {
					foreach(ShaimToolbarButton button in buttons) {
						if(button.Plugin == creator) {
							result.Add(button);
						}
					}
				}
				return new ReadOnlyCollection<ShaimToolbarButton>(result);
			}
		}

		public void RefreshToolbarButtons(ShaimButtonLocation location) {
			// Does nothing before the application object exists.
			if(application != null) {
				AnonInvoker refresh = new AnonInvoker(() => {
					if(ToolbarLocationUpdated != null) {
						ToolbarLocationUpdated(location);
					}
				});
				application.Dispatcher.BeginInvoke(DispatcherPriority.Normal, refresh);
			}
		}

		public void RemoveToolbarButton(ShaimToolbarButton item) {
			lock(this) {
				ShaimButtonLocation location = item.Location;
				if(_buttons.ContainsKey(location) && _buttons[location].Contains(item)) {
					_buttons[location].Remove(item);
					RefreshToolbarButtons(location);
				}
			}
		}

		public List<ShaimToolbarButton> GetButtonList(ShaimButtonLocation location) {
			lock(this) {
				if(_buttons.ContainsKey(location)) {
					// Returns a copy, or a new empty list for an unknown location, so callers
					// never receive null or the live list.
					return new List<ShaimToolbarButton>(_buttons[location]);
				}
				return new List<ShaimToolbarButton>();
			}
		}

		/// <summary>
		/// Loads a skin from a XAML resource dictionary file.
		/// </summary>
		public bool LoadSkin(string skinfile) {
			// Null or empty names return false at once; this is how the empty entry from an unset
			// SkinList setting is skipped.
			if(string.IsNullOrEmpty(skinfile)) {
				return false;
			}
			ResourceDictionary skin = null;
			using(StreamReader sr = new StreamReader(skinfile)) {
				using(XmlTextReader reader = new XmlTextReader(sr)) {
					// Clearing XmlResolver stops the XML reader from resolving external entities
					// or DTDs. A XAML parse error is shown in a message box and yields false,
					// while other errors, such as a missing file, propagate to the caller.
					reader.XmlResolver = null;
					try {
						skin = XamlReader.Load(reader) as ResourceDictionary;
					} catch(XamlParseException ex) {
						System.Windows.MessageBox.Show("Couldn't load skin: " + ex.Message, "Couldn't load skin", MessageBoxButton.OK, MessageBoxImage.Hand);
						return false;
					}
				}
			}
			return LoadSkin(skin);
		}

		/// <summary>
		/// Resets the application resources to the default language and skin.
		/// </summary>
		public bool LoadSkin() {
			// Rebuilds the merged dictionaries as language and then skin, which drops any extra
			// skins merged earlier. Later merged dictionaries win WPF key lookups, so skin keys
			// override language keys.
			application.Resources.MergedDictionaries.Remove(_uiSkin);
			application.Resources.MergedDictionaries.Remove(_uiLanguage);
			application.Resources.MergedDictionaries.Clear();
			application.Resources.MergedDictionaries.Add(_uiLanguage);
			application.Resources.MergedDictionaries.Add(_uiSkin);
			return true;
		}

		/// <summary>
		/// Merges a resource dictionary into the application resources.
		/// </summary>
		public bool LoadSkin(ResourceDictionary rd) {
			if(rd == null) {
				return false;
			}
			// The merge is queued, so true means it was posted, not that it has already been
			// applied. Extra skins end up after the default skin and so override its keys.
			AnonInvoker merge = new AnonInvoker(() => {
				application.Resources.MergedDictionaries.Add(rd);
			});
			try {
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, merge);
				return true;
			} catch {
				return false;
			}
		}

		public void LoadSkins(string[] skinfiles) {
			// Only missing files are skipped; any other exception stops the loop and propagates.
			foreach(string skinfile in skinfiles) {
				try {
					LoadSkin(skinfile);
				} catch(FileNotFoundException) {
				}
			}
		}

		/// <summary>
		/// Parses a XAML resource dictionary from a string.
		/// </summary>
		public ResourceDictionary GetStyleFromString(string style) {
			// Uses the same parse and error handling as LoadSkin(string), but returns the
			// dictionary without merging it, or null on a parse error.
			using(StringReader sr = new StringReader(style)) {
				using(XmlTextReader reader = new XmlTextReader(sr)) {
					reader.XmlResolver = null;
					try {
						return XamlReader.Load(reader) as ResourceDictionary;
					} catch(XamlParseException ex) {
						System.Windows.MessageBox.Show("Couldn't load skin: " + ex.Message, "Couldn't load skin", MessageBoxButton.OK, MessageBoxImage.Hand);
						return null;
					}
				}
			}
		}

		internal static ContactListView ContactList {
			get {
				// The contact list is created on first use and has no Closed handler, so the same
				// instance is kept for the life of the plugin.
				if(_contactlist == null) {
					_contactlist = new ContactListView(shaimCore);
				}
				return _contactlist;
			}
			set { _contactlist = value; }
		}

		internal static ContactCardWindow ContactCardWindow {
			get {
				if(_contactcard == null) {
					_contactcard = new ContactCardWindow(shaimCore);
					// Clearing the field when the window closes makes the next access build a new
					// window, because a closed WPF window cannot be shown again.
					_contactcard.Closed += new EventHandler((object sender, EventArgs e) => {
						_contactcard = null;
					});
				}
				return _contactcard;
			}
			set { _contactcard = value; }
		}

		internal static PreferenceScreen PreferenceScreen {
			get {
				if(_prefscreen == null) {
					_prefscreen = new PreferenceScreen();
					_prefscreen.Closed += new EventHandler((object sender, EventArgs e) => {
						_prefscreen = null;
					});
				}
				return _prefscreen;
			}
			set { _prefscreen = value; }
		}

		public static MessageManager MessageManager {
			get {
				if(_messages == null) {
					_messages = new MessageManager(shaimCore);
				}
				return _messages;
			}
			set { _messages = value; }
		}

		public static ResourceDictionary Skin {
			get { return _uiSkin; }
		}

		public static ResourceDictionary Language {
			get { return _uiLanguage; }
		}
	}
}
