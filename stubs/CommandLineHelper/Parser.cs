// Stand-in for RJH.CommandLineHelper (a command-line parsing library no package registry serves):
// only what the Shaim core calls.  Switches are written -name:value (or /name:value); a bare -name sets a bool switch.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace RJH.CommandLineHelper
{
  /// <summary>Marks a property that a command-line switch sets.</summary>
  [AttributeUsage(AttributeTargets.Property)]
  public sealed class CommandLineSwitchAttribute : Attribute
  {
    public CommandLineSwitchAttribute(string name, string description)
    {
      Name = name;
      Description = description;
    }

    public string Name { get; private set; }

    public string Description { get; private set; }
  }

  /// <summary>Fills the switch properties of a target object from a command line.</summary>
  public class Parser
  {
    private readonly string commandLine;
    private readonly object target;

    public Parser(string commandLine, object target)
    {
      this.commandLine = commandLine ?? "";
      this.target = target;
    }

    public bool Parse()
    {
      foreach (string token in Split(commandLine)) {
        if (token.Length < 2 || (token[0] != '-' && token[0] != '/')) {
          continue;
        }
        int colon = token.IndexOf(':');
        string name = colon < 0 ? token.Substring(1) : token.Substring(1, colon - 1);
        foreach (PropertyInfo property in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
          CommandLineSwitchAttribute attribute = (CommandLineSwitchAttribute) Attribute.GetCustomAttribute(property, typeof(CommandLineSwitchAttribute));
          if (attribute == null || !string.Equals(attribute.Name, name, StringComparison.OrdinalIgnoreCase)) {
            continue;
          }
          if (property.PropertyType == typeof(bool)) {
            property.SetValue(target, colon < 0 || bool.Parse(token.Substring(colon + 1)), null);
          } else if (colon >= 0) {
            property.SetValue(target, Convert.ChangeType(token.Substring(colon + 1), property.PropertyType), null);
          }
        }
      }
      return true;
    }

    private static List<string> Split(string line)
    {
      List<string> tokens = new List<string>();
      StringBuilder current = new StringBuilder();
      bool quoted = false;
      foreach (char c in line) {
        if (c == '"') {
          quoted = !quoted;
        } else if (char.IsWhiteSpace(c) && !quoted) {
          if (current.Length > 0) {
            tokens.Add(current.ToString());
            current.Length = 0;
          }
        } else {
          current.Append(c);
        }
      }
      if (current.Length > 0) {
        tokens.Add(current.ToString());
      }
      return tokens;
    }
  }
}
