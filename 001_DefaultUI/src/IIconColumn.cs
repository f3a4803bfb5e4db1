using System;
using System.Windows;
using System.Windows.Controls;

namespace DefaultUI {
	/// <summary>
	/// Abstract implementation of C#.IComparable interface for icon columns in UI elements.
	/// </summary>
	public class IIconColumn : IComparable {
		/// <summary>
		/// Method required by C# for classes which implement the herein-owned interface IComparable.
		/// Simple reference equality.
		/// </summary>
		/// <param name="value">Object to which this instance of the class IIconColumn shall be compared.</param>
		/// <returns>Boolean equality.</returns>
		public int CompareTo(object value) {
			// Returns 0 only for the same reference. Any other object, including null, compares as
			// 1 in both directions.
			if(ReferenceEquals(this, value)) {
				return (0);
			}
			return (1);
		}
	}
}
