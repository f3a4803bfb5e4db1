using System;

namespace DefaultUI {
	/// <summary>
	/// Content (an image or a text) that can also be built on demand by a constructor delegate.
	/// </summary>
	public class ImageAndText {
		public object Content { get; set; }

		public Func<object> DynamicConstructor { get; set; }
	}
}
