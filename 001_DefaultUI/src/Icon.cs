using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using sysdraw = System.Drawing;
using syswin = System.Windows.Media.Imaging;

using renvevio.shaim;
using Rei.ShaimPlugins.ImageConversion;

namespace DefaultUI {
	/// <summary>
	/// This class defines an "Icon" usable within DefaultUI.
	/// </summary>
	public class Icon : ImageAndText {
		/// <summary>
		/// Flags which alter icon retrieval behavior.
		/// </summary>
		public enum Flags {
			/// <summary>
			/// Standard behavior: accessor checks the data member dynamicIcon and calls the constructor
			/// for the object represented by the ContentString if it is not null, otherwise the locally
			/// stored BitmapSource is returned.
			/// </summary>
			Standard = 0,
			/// <summary>
			/// Fatal: if a constructor is associated with this Icon but the constructor retrieves a
			/// null BitmapSource, assume the process owning this object immediately seppuku.
			/// </summary>
			Fatal = 1
		}

		protected string uniqueString;

		/// <summary>
		/// Flags to control retrieval and handling behavior of this instance of Icon.
		/// </summary>
		public Flags IconFlags { get; set; }

		/// <summary>
		/// Builds an empty instance of Icon.
		/// </summary>
		public Icon()
			: this(new BitmapImage(), "") { }

		/// <summary>
		/// Builds an instance of Icon which will automatically retrieve the protocol icon for the
		/// Protocol Abbreviation string given as input.
		/// </summary>
		/// <param name="input">3-letter protocol abbreviation, "MSN", "AIM", "YAH", etc</param>
		public Icon(string input)
			: this() {
			DynamicConstructor = null;
		}

		/// <summary>
		/// Builds an instance of Icon using a locally stored BitmapSource and a unique identifier string.
		/// </summary>
		/// <param name="bimg">Locally stored BitmapSource.</param>
		/// <param name="uniq">Unique identifying string. Used when the instance is of a nonstandard
		/// BitmapSource or not automatically retrievable like an ProtocolIcon.</param>
		public Icon(BitmapSource bimg, string uniq) {
			DynamicConstructor = null;
			Content = bimg;
			// ToString returns this identifier.
			uniqueString = uniq;
		}

		/// <summary>
		/// Builds an instance of Icon using a SystemDrawing.Bitmap converted internally to a BitmapSource
		/// and a unique identifier string.
		/// </summary>
		/// <param name="b">Locally stored SystemDrawing.Bitmap to be converted internally to a BitmapSource</param>
		/// <param name="uniq">Unique identifying string. Used when the instance is of a nonstandard
		/// BitmapSource or not automatically retrievable like an ProtocolIcon.</param>
		public Icon(sysdraw.Bitmap b, string uniq)
			: this(ImageConversion.BitmapToBitmapSource(b), uniq) { }

		/// <summary>
		/// Overriding version of the ToString method.
		/// </summary>
		/// <returns>Unique identifying string for this instance.</returns>
		public override string ToString() { return uniqueString; }

		/// <summary>
		/// Overriding version of the accessor for the inherited "Content" field of ImageAndText.
		/// Type changed from Object to BitmapSource for clarity.
		/// </summary>
		new public BitmapSource Content {
			get {
				// Never returns null. Null or non-BitmapSource content yields a new empty
				// BitmapImage on every read, and it is not stored back.
				return ((base.Content == null || !(base.Content is BitmapSource))
							? new BitmapImage()
							: (BitmapSource)base.Content);
			}
			set { base.Content = value; }
		}

		/// <summary>
		/// Empty Icon to be used as an empty constructor or blank icon.
		/// </summary>
		public static Icon EmptyIcon {
			// Returns a new Icon on every call, but all of them share the one static bitmap.
			get { return new Icon(weboutline, ""); }
		}

		/// <summary>
		/// Created when the Icon type is first initialized, from a resource in the DefaultUI
		/// assembly.
		/// </summary>
		protected static readonly BitmapImage weboutline =
			new BitmapImage(new Uri("pack://application:,,,/DefaultUI;component/Resources/icons/web_outline.ico", UriKind.Absolute));
	}
}
