using System;
using System.IO;
using System.Reflection;

using Xunit;

namespace Shaim.Tests
{
  /// <summary>DefaultUI's HTML rules (HTMLConverter's string work, which needs no WPF type at run time).
  /// The rest of DefaultUI is WPF, which does not run here.</summary>
  public class DefaultUITests
  {
    /// <summary>
    /// Loaded by path and reflection, so the tests need no compile-time reference to the WPF
    /// assembly. A missing type fails the class's static setup.
    /// </summary>
    private static readonly Type Converter = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins", "ui", "DefaultUI.dll"))
      .GetType("DefaultUI.HTMLConverter", true);

    private static string Inlines(string html, bool animate)
    {
      // 12 is the base font size. size="+1" gives 13.56 in the expected output, 12 × 1.13.
      return (string)Converter.GetMethod("HtmlToXamlInlines", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { html, 12, animate });
    }

    [Fact]
    public void ProtocolHtmlBecomesFlowDocumentInlines()
    {
      // Formatting nests, a close tag without its open tag is dropped, text is decoded then escaped, new lines break
      Assert.Equal("<Span Foreground=\"#ff0000\" FontSize=\"13.56\"><Run Text=\"a &lt;b&gt; \"/><Span FontWeight=\"Bold\"><Run Text=\"c\"/></Span></Span>"
        + "<LineBreak/><Hyperlink NavigateUri=\"http://shaim.test/\"><Run Text=\"d\"/></Hyperlink>",
        Inlines("<font color=\"ff0000\" size=\"+1\">a &lt;b&gt; <b>c</i></b></font>\n<a href=\"http://shaim.test/\">d</a>", true));

      // An image keeps its HTML in Tag; it animates where asked; one whose file is missing shows its alt text
      string image = Path.GetTempFileName();
      // The first image exists, as a temp file; the second does not, so its alt text is expected.
      string xaml = Inlines("<img src=\"" + image + "\" width=\"19\" /><img src=\"/no/such.gif\" alt=\":)\" />", false);
      Assert.StartsWith("<InlineUIContainer BaselineAlignment=\"Center\"><Image Stretch=\"Uniform\" Width=\"19\" Tag=\"&lt;img src=&quot;" + image, xaml);
      Assert.EndsWith("</Image></InlineUIContainer><Run Text=\":)\"/>", xaml);
      Assert.Contains("<rs:ImageAnim ", Inlines("<img src=\"" + image + "\" />", true));
      // one on a network share is not loaded (Mono reads \\server\tmp\x as the local /tmp/x)
      Assert.Equal("<Run Text=\"share\"/>", Inlines("<img src=\"\\\\server" + image.Replace('/', '\\') + "\" alt=\"share\" />", false));
      File.Delete(image);
    }

    [Fact]
    public void EditedFlowDocumentBecomesHtml()
    {
      object converter = Activator.CreateInstance(Converter);
      string xaml = "<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Paragraph>"
        + "<Run FontWeight=\"Bold\" Foreground=\"#FFFF0000\">a&lt;b</Run><Run> c</Run>"
        + "<Run FontSize=\"18\"><Run.TextDecorations><TextDecoration Location=\"Underline\" /></Run.TextDecorations>big</Run>"
        + "<InlineUIContainer><Image Tag=\"&lt;img src=&quot;x.gif&quot; /&gt;\" /></InlineUIContainer></Paragraph>"
        + "<Paragraph><Run Text=\"second\" /></Paragraph><Paragraph /></FlowDocument>";

      // FontSize 18 at base 12 becomes size 5. Each paragraph after the first starts with <br>,
      // and the empty last paragraph adds nothing.
      Assert.Equal("<b><font color=\"#FF0000\">a&lt;b</font></b> c<u><font size=\"5\">big</font></u><img src=\"x.gif\" /><br>second",
        Converter.GetMethod("ConvertXAMLtoHTML").Invoke(converter, new object[] { xaml, 12 }));
    }

    [Fact]
    public void StripMLKeepsTheTextAndLineBreaks()
    {
      // Entities are decoded and <br/> becomes a new line.
      Assert.Equal("Hi & \nbye", Converter.GetMethod("StripML").Invoke(null, new object[] { "<b>Hi</b> &amp; <br/>bye" }));
    }
  }
}
