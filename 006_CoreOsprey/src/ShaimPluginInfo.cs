using System;
using System.Reflection;

namespace renvevio.shaim
{
  /// <summary>What the core knows of a plugin assembly before it is loaded.</summary>
  public abstract class ShaimPluginInfo
  {
    private readonly Assembly assembly;
    private readonly string path;
    private readonly Type pluginType;
    private readonly Type configType;
    private readonly string name;
    private IShaimConfigObject config;

    protected ShaimPluginInfo(Assembly assembly, string path, ShaimPluginConfigObjectAttribute conf, Type pluginType, string name)
    {
      this.assembly = assembly;
      this.path = path;
      this.pluginType = pluginType;
      this.name = name;
      if (conf != null) {
        configType = conf.ConfigType;
      }
    }

    /// <summary>The plugin's assembly, loaded for reflection only.</summary>
    public Assembly Base
    {
      get { return assembly; }
    }

    public string Path
    {
      get { return path; }
    }

    public Type PluginType
    {
      get { return pluginType; }
    }

    public string Name
    {
      get { return name; }
    }

    /// <summary>The plugin's file name, as Prefs.xml stores it.</summary>
    public string PluginName
    {
      get { return System.IO.Path.GetFileName(path); }
    }

    public virtual string DisplayName
    {
      get { return name; }
    }

    /// <summary>The plugin's configuration object, or null where it has none.</summary>
    public IShaimConfigObject Config
    {
      get
      {
        if (config == null && configType != null) {
          config = Assembly.LoadFrom(path).CreateInstance(configType.FullName) as IShaimConfigObject;
        }
        return config;
      }
    }
  }

  public class ShaimProtocolPluginInfo : ShaimPluginInfo
  {
    private readonly string displayName;

    public ShaimProtocolPluginInfo(Assembly assembly, string path, ShaimPluginConfigObjectAttribute conf, ShaimProtocolPluginDataAttribute data)
      : base(assembly, path, conf, data.PluginType, data.Name)
    {
      displayName = data.DisplayName;
    }

    /// <summary>The name of the network, e.g. MSN.</summary>
    public override string DisplayName
    {
      get { return displayName; }
    }
  }

  public class ShaimFunctionalityPluginInfo : ShaimPluginInfo
  {
    public ShaimFunctionalityPluginInfo(Assembly assembly, string path, ShaimPluginConfigObjectAttribute conf, ShaimFunctionalityPluginDataAttribute data)
      : base(assembly, path, conf, data.PluginType, data.Name)
    {
      HasCustomConfiguration = data.HasCustomConfiguration;
    }

    /// <summary>Whether the plugin's configuration object shows a configuration of its own.</summary>
    public bool HasCustomConfiguration { get; private set; }
  }

  public class ShaimUIPluginInfo : ShaimPluginInfo
  {
    public ShaimUIPluginInfo(Assembly assembly, string path, ShaimPluginConfigObjectAttribute conf, ShaimUIPluginDataAttribute data)
      : base(assembly, path, conf, data.PluginType, data.Name)
    {
    }
  }
}
