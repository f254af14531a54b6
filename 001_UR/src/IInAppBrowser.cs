/*
 * Contract for an in-app browser that opens a URL and can be dismissed.
 */
#nullable disable
public interface IInAppBrowser
{
  void LaunchUrl(string url);

  void Dismiss();
}
