/*
 * Tracks open message boxes and fills in button defaults when a box registers. The constructor
 * builds one row of six flags per button type and stores the table in the static ButtonDefaults
 * and RequireRespond fields, so it must run before RegisterWindow. RegisterWindow gives the box a
 * copy of the row for its buttonType, may pick a default button, and keeps the box listed until
 * UnregisterWindow.
 */
using System;
using System.Collections.Generic;

using System.Windows;

using renvevio.shaim;

namespace DefaultUI {
	/// <summary>
	/// Internal management class for MessageBoxes opened by protocols via Shaim.
	/// </summary>
	public partial class MessageBoxManager {
		static List<MessageBox> MessageWindows;
		static object localLocker;
		static bool[][] ButtonDefaults;
		static bool[][] RequireRespond;
		static ICore parent;

		/// <summary>
		/// Constructor.
		/// </summary>
		public MessageBoxManager(ICore core) {
			MessageWindows = new List<MessageBox>();
			localLocker = new object();
			parent = core;
			ButtonLocationsInitialize();
		}

		void ButtonLocationsInitialize() {
			bool[] m_Ok = { true, false, false, false, false, false },
						 m_OkCancel = { true, false, true, false, false, false },
						 m_AbortRetryIgnore = { false, false, true, false, true, true },
						 m_YesNoCancel = { false, true, true, false, false, true },
						 m_YesNo = { false, true, false, false, true, false },
						 m_RetryCancel = { false, false, true, false, true, false },
						 m_CancelTryContinue = { false, false, true, false, true, false },
						 m_Help = { false, false, false, true, false, false };
			// Row i is the one used for buttonType value i.
			Array m_LocationsTable = Array.CreateInstance(typeof(bool[]), 8);

			m_LocationsTable.SetValue(m_Ok, 0);
			m_LocationsTable.SetValue(m_OkCancel, 1);
			m_LocationsTable.SetValue(m_AbortRetryIgnore, 2);
			m_LocationsTable.SetValue(m_YesNoCancel, 3);
			m_LocationsTable.SetValue(m_YesNo, 4);
			m_LocationsTable.SetValue(m_RetryCancel, 5);
			m_LocationsTable.SetValue(m_CancelTryContinue, 6);
			m_LocationsTable.SetValue(m_Help, 7);

			lock(localLocker) {
				// Array.Clone is shallow, so both tables share the same row arrays; RegisterWindow
				// clones a row before handing it to a box.
				ButtonDefaults = (bool[][]) m_LocationsTable.Clone();
				RequireRespond = (bool[][]) m_LocationsTable.Clone();
			}
		}

		public static void RegisterWindow(MessageBox box) {
			int typeIndex;
			bool singleLocation = true;

			lock(localLocker) {
				if(box.Response.buttonLocations == null) {
					typeIndex = (int) box.Response.buttonType;
					box.Response.buttonLocations = (bool[]) ((bool[]) MessageBoxManager.ButtonDefaults.GetValue(typeIndex)).Clone();

					if(box.Response.resultDefaultButton == MessageBoxResult.None) {
						int i, defaultLocation = 0;
						// Index 0 doubles as "nothing found yet", so a flag set at 0 is replaced
						// by the next set flag instead of ending the search. For m_YesNo, index 1
						// is taken, a second flag at index 4 stops the search, and no default is
						// set. For m_OkCancel, 0 is replaced by 2, and the default becomes
						// (MessageBoxResult)3.
						for(i = 0; i < box.Response.buttonLocations.Length; i++) {
							if(box.Response.buttonLocations[i] == true) {
								if(defaultLocation == 0) {
									defaultLocation = i;
									continue;
								} else {
									singleLocation = false;
									break;
								}
							}
						}
						if(singleLocation == true) {
							box.Response.resultDefaultButton =
								(MessageBoxResult) (defaultLocation + 1);
						}
					}

					typeIndex = (int) box.Response.buttonType;
					// A requested response is replaced by flag 0 of the type's row, so it stays
					// required only for types whose first location is set.
					if(box.Response.requireRespond == true) {
						box.Response.requireRespond =
							((bool[]) MessageBoxManager.RequireRespond.GetValue(typeIndex))[0];
					}
				}
				MessageWindows.Add(box);
			}
		}

		public static void UnregisterWindow(MessageBox box) {
			lock(localLocker) {
				MessageWindows.Remove(box);
			}
		}
	}
}
