using System;
using System.Collections.Generic;
using System.IO;

namespace renvevio.shaim
{
  /// <summary>A button a plugin adds to the UI set's toolbars.</summary>
  public class ShaimToolbarButton
  {
    private readonly IPlugin plugin;
    private readonly Dictionary<string, string> elements = new Dictionary<string, string>();

    public ShaimToolbarButton(IPlugin plugin)
    {
      this.plugin = plugin;
    }

    public IPlugin Plugin
    {
      get { return plugin; }
    }

    public ShaimButtonLocation Location { get; set; }
    public ShaimButtonAction Action { get; set; }
    public Delegate Delegate { get; set; }
    public Stream Icon { get; set; }
    public string Tooltip { get; set; }

    /// <summary>For a menu button: the HTML to insert, keyed to the label shown.</summary>
    public Dictionary<string, string> Elements
    {
      get { return elements; }
    }
  }

  /// <summary>A menu entry a plugin adds to the UI set.</summary>
  public class ShaimDynamicMenuItem
  {
    public ShaimMenuLocation Parent { get; set; }
    public IPlugin Plugin { get; set; }
  }

  public delegate void ShaimMenuTrigger(ShaimMenuItem item, object[] args);

  public class ShaimMenuItem : ShaimDynamicMenuItem
  {
    /// <summary>The type of window the item shows in; null for all.</summary>
    public Type RenderContext { get; set; }
    public ShaimMenuSpecialType Special { get; set; }
    public ShaimMenuTrigger Trigger { get; set; }
  }
}
