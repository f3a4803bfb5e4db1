/*
 * Assembly-level attributes by which a plugin DLL declares itself a protocol, a functionality
 * plugin or a UI set, and optionally names its configuration type. Each constructor only copies
 * its arguments into properties with private setters, so the data is fixed once the attribute is
 * built. The ShaimPluginInfo classes read these attributes to get the plugin type, name and config
 * type.
 */
using System;

namespace renvevio.shaim
{
  /// <summary>Marks an assembly as a protocol plugin.  The core rebuilds it by argument position.</summary>
  [AttributeUsage(AttributeTargets.Assembly)]
  public sealed class ShaimProtocolPluginDataAttribute : Attribute
  {
    public ShaimProtocolPluginDataAttribute(Type pluginType, string name, string description, string author, string displayName, string version)
    {
      // ShaimProtocolPluginInfo takes PluginType, Name and DisplayName from here; Description,
      // Author and Version are not copied into it.
      PluginType = pluginType;
      Name = name;
      Description = description;
      Author = author;
      DisplayName = displayName;
      Version = version;
    }

    public Type PluginType { get; private set; }
    public string Name { get; private set; }
    public string Description { get; private set; }
    public string Author { get; private set; }
    public string DisplayName { get; private set; }
    public string Version { get; private set; }
  }

  /// <summary>Marks an assembly as a functionality plugin.  The core rebuilds it by argument position.</summary>
  [AttributeUsage(AttributeTargets.Assembly)]
  public sealed class ShaimFunctionalityPluginDataAttribute : Attribute
  {
    public ShaimFunctionalityPluginDataAttribute(Type pluginType, string name, string description, string author, bool handlesIncoming, bool handlesOutgoing, bool hasCustomConfiguration)
    {
      // ShaimFunctionalityPluginInfo copies PluginType, Name and HasCustomConfiguration;
      // HandlesIncoming and HandlesOutgoing are not copied into it.
      PluginType = pluginType;
      Name = name;
      Description = description;
      Author = author;
      HandlesIncoming = handlesIncoming;
      HandlesOutgoing = handlesOutgoing;
      HasCustomConfiguration = hasCustomConfiguration;
    }

    public Type PluginType { get; private set; }
    public string Name { get; private set; }
    public string Description { get; private set; }
    public string Author { get; private set; }
    public bool HandlesIncoming { get; private set; }
    public bool HandlesOutgoing { get; private set; }
    public bool HasCustomConfiguration { get; private set; }
  }

  /// <summary>Marks an assembly as a user interface set.  The core rebuilds it by argument position.</summary>
  [AttributeUsage(AttributeTargets.Assembly)]
  public sealed class ShaimUIPluginDataAttribute : Attribute
  {
    public ShaimUIPluginDataAttribute(Type pluginType, string name, string description, string author)
    {
      // ShaimUIPluginInfo takes only PluginType and Name from this attribute.
      PluginType = pluginType;
      Name = name;
      Description = description;
      Author = author;
    }

    public Type PluginType { get; private set; }
    public string Name { get; private set; }
    public string Description { get; private set; }
    public string Author { get; private set; }
  }

  /// <summary>Names the <see cref="IShaimConfigObject"/> type of a plugin assembly.</summary>
  [AttributeUsage(AttributeTargets.Assembly)]
  public sealed class ShaimPluginConfigObjectAttribute : Attribute
  {
    public ShaimPluginConfigObjectAttribute(Type configType)
    {
      // ShaimPluginInfo.Config builds this type by full name with Assembly.CreateInstance and
      // casts it with as. The type therefore needs a public parameterless constructor, and one
      // that does not implement IShaimConfigObject yields a null Config.
      ConfigType = configType;
    }

    public Type ConfigType { get; private set; }
  }
}
