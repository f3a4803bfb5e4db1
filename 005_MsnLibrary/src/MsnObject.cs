using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace renvevio.MsnLib
{
	/// <summary>
	/// Describes a user's picture, emoticon or background as the &lt;msnobj/&gt; tag of CHG, ILN and NLN
	/// </summary>
	public class MsnObject
	{
		/// <summary>
		/// Field order here is the order the tag is written in.
		/// </summary>
		private const string FORMAT = "<msnobj Creator=\"{0}\" Size=\"{1}\" Type=\"{2}\" Location=\"{3}\" Friendly=\"{4}\" SHA1D=\"{5}\" SHA1C=\"{6}\"/>";

		private readonly string _creator;
		private readonly MsnObjectType _type = MsnObjectType.Unknown;
		/// <summary>
		/// These defaults stay when a parsed tag omits the field.
		/// </summary>
		private string _location = "0";
		private string _reallocation;
		private string _friendly = "AAA=";
		private string _sha1d = "";
		private string _sha1c = "";
		private int _size;

		public MsnObject(User user, MsnObjectType type)
		{
			_creator = user.Passport;
			_type = type;
		}

		/// <summary>
		/// Reads an &lt;msnobj/&gt; tag (already URL-decoded)
		/// </summary>
		/// <exception cref="ArgumentException">If <paramref name="obj"/> is not an msnobj tag</exception>
		public MsnObject(string obj)
		{
			// A null obj throws NullReferenceException, not ArgumentException.
			if (!obj.StartsWith("<msnobj"))
				throw new ArgumentException(obj + " is not an MSN object");
			// Every name="value" pair is read. Unknown names are ignored, and a repeated name
			// keeps its last value.
			foreach (Match m in Regex.Matches(obj, "(\\w+)=\"([^\"]*)\""))
			{
				string value = m.Groups[2].Value;
				switch (m.Groups[1].Value)
				{
					case "Creator": _creator = value; break;
					// A non-numeric Size leaves 0, since TryParse sets 0 on failure.
					case "Size": int.TryParse(value, out _size); break;
					// Unlike Size, a non-numeric Type throws FormatException. A number outside the
					// enum is kept as is.
					case "Type": _type = (MsnObjectType)int.Parse(value); break;
					case "Location": _location = value; break;
					case "Friendly": _friendly = value; break;
					case "SHA1D": _sha1d = value; break;
					case "SHA1C": _sha1c = value; break;
				}
			}
		}

		/// <summary>
		/// Computes SHA1C, the hash over all the other fields
		/// </summary>
		public void ComputeContentHash()
		{
			string fields = "Creator" + _creator + "Size" + _size + "Type" + (int)_type + "Location" + _location +
				"Friendly" + _friendly + "SHA1D" + _sha1d;
			_sha1c = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(fields)));
		}

		/// <summary>
		/// Returns the URL-encoded msnobj tag, as sent in CHG
		/// </summary>
		public override string ToString()
		{
			// SHA1C is written as last computed, so ComputeContentHash must run after any field
			// changes.
			return HttpUtility.UrlEncode(string.Format(FORMAT, _creator, _size, (int)_type, _location, _friendly, _sha1d, _sha1c));
		}

		#region Public Properties
		public string Location
		{
			get { return _location; }
			set { _location = value; }
		}

		public string RealLocation
		{
			get { return _reallocation; }
			set { _reallocation = value; }
		}

		public int Size
		{
			get { return _size; }
			set { _size = value; }
		}

		public string SHA1D
		{
			get { return _sha1d; }
			set { _sha1d = value; }
		}
		#endregion
	}
}
