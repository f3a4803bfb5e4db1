using System.IO;

namespace DefaultUI {
	/// <summary>
	/// A skin file listed in the Skins/SkinList setting.
	/// </summary>
	public class Skin {
		public Skin(string fileName) {
			FileName = fileName;
		}

		public string FileName { get; private set; }

		public string SkinName {
			get { return Path.GetFileNameWithoutExtension(FileName); }
		}
	}
}
