namespace renvevio.shaim.Services
{
  /// <summary>Rewrites a message before the UI shows it (e.g. emoticons).</summary>
  public interface IMessageFormatter
  {
    string FormatMessage(string message);
  }
}
