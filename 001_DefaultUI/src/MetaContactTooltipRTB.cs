/*
 * Tooltip pieces for meta contacts. A rich text box renders an HTML message string set through its
 * HTMLDocument property. A one-way converter formats a contact as its name and status.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Data;
using renvevio.shaim;

namespace DefaultUI
{
	class ToolTipRTB : RichTextBox
	{
		/// <summary>
		/// One converter is shared by all instances, so each conversion locks on it.
		/// </summary>
		private static readonly HTMLConverter converter = new HTMLConverter();

		public ToolTipRTB()
			: base()
		{}

		private static void HTMLChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
		{
			ToolTipRTB tipRTB = dobj as ToolTipRTB;
			String doc = e.NewValue as String;

			// A null or empty value leaves the current document in place.
			if (String.IsNullOrEmpty(doc) == false)
			{
				lock (converter)
				{
					// The message gets a bold label in front. It is rendered at the FontSize
					// property's default size, unboxed from double and truncated to int.
					Paragraph para = converter.ConvertHTMLToXAML("<b>Message</b>:  " + doc,
						(int)(double)FontSizeProperty.DefaultMetadata.DefaultValue, false);

					tipRTB.Document = new FlowDocument(para);
				}
			}
		}

		/// <summary>
		/// Changes re-measure the control and re-arrange its parent, since new content can change
		/// its size.
		/// </summary>
		public static readonly DependencyProperty HTMLDocumentProperty =
			DependencyProperty.Register("HTMLDocument", typeof(String), typeof(ToolTipRTB),
			new FrameworkPropertyMetadata(null, 
				FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange,
				HTMLChanged));

		public String HTMLDocument
		{
			get { return this.GetValue(HTMLDocumentProperty) as String; }
			set { this.SetValue(HTMLDocumentProperty, value); }
		}
	}

	/// <summary>
	/// Formats a contact's name and status for a meta contact tooltip
	/// </summary>
	class MetaContactTooltipNameConverter : IValueConverter
	{
		private const string TOOLTIP_NAME_FORMAT = "{0}: {1}";

		public object Convert(Object value, Type targetType, Object parameter,
			CultureInfo culture)
		{
			String returnValue = "";

			// Anything other than a contact yields an empty string.
			ShaimContact con = value as ShaimContact;

			if (con != null)
			{
				returnValue =
					String.Format(TOOLTIP_NAME_FORMAT, con.Name, StaticConverters.ConvertStatusToString(con));
			}

			return returnValue;
		}

		public object ConvertBack(Object value, Type targetType, Object parameter,
			CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
