namespace DefaultUI
{
	/// <summary>
	/// An item was picked in a dialog; item is what it renders to
	/// </summary>
	public delegate void ItemSelectedHandler(object item);
}
