using renvevio.shaim;

namespace DefaultUI {
	/// <summary>
	/// The dynamic menu items of a location have changed.
	/// </summary>
	public delegate void MenuUpdatedHandler(ShaimMenuLocation location);

	/// <summary>
	/// The toolbar buttons of a location have changed.
	/// </summary>
	public delegate void ToolbarLocationUpdatedHandler(ShaimButtonLocation location);
}
