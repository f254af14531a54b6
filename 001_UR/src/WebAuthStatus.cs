/*
 * Outcome codes passed to IWebAuth.Begin's callback; Success is 0, the default value.
 */
#nullable disable
public enum WebAuthStatus
{
  Success,
  Cancelled,
  Unsupported,
  Error,
  TimedOut,
}
