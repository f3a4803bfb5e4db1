/*
 * Holds one insertable HTML snippet, its display name and a slot for its rendered form.
 */
using System;
using System.Windows;

namespace DefaultUI
{
	public class HTMLInsertionItem
	{
		private String _name;
		public String Name
		{
			get { return _name; }
			set { _name = value; }
		}

		private String _html;
		public String Html
		{
			get { return _html; }
			set { _html = value; }
		}

		/// <summary>
		/// A null value marks an item not yet rendered. HtmlInsertionDialog fills it once and then
		/// reuses it.
		/// </summary>
		private Object _rendered;
		public Object Rendered
		{
			get { return _rendered; }
			set { _rendered = value; }
		}

		public HTMLInsertionItem(String name, String html, Object rendered)
		{
			_name = name;
			_html = html;
			_rendered = rendered;
		}
	}
}
