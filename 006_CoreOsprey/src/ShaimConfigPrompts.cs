/*
 * Typed option prompts. Each one pairs a ShaimPluginOption, handed to the ShaimConfigPrompt base,
 * with a current value of one type: bool, long or string. The list prompt also carries the choices
 * offered with its string value. Values stay settable after construction. The choices collection
 * is stored by reference, so a caller that later edits it changes what Choices returns.
 */
using System.Collections.ObjectModel;

namespace renvevio.shaim
{
  public class ShaimConfigBoolPrompt : ShaimConfigPrompt
  {
    public ShaimConfigBoolPrompt(ShaimPluginOption spo, bool value)
      : base(spo)
    {
      Value = value;
    }

    public bool Value { get; set; }
  }

  public class ShaimConfigLongPrompt : ShaimConfigPrompt
  {
    public ShaimConfigLongPrompt(ShaimPluginOption spo, long value)
      : base(spo)
    {
      Value = value;
    }

    public long Value { get; set; }
  }

  public class ShaimConfigStringPrompt : ShaimConfigPrompt
  {
    public ShaimConfigStringPrompt(ShaimPluginOption spo, string value)
      : base(spo)
    {
      Value = value;
    }

    public string Value { get; set; }
  }

  /// <summary>A string option whose value is one of a list of choices.</summary>
  public class ShaimConfigListPrompt : ShaimConfigPrompt
  {
    private readonly Collection<string> choices;

    public ShaimConfigListPrompt(ShaimPluginOption spo, string value, Collection<string> choices)
      : base(spo)
    {
      Value = value;
      this.choices = choices;
    }

    public string Value { get; set; }

    public Collection<string> Choices
    {
      get { return choices; }
    }
  }
}
