/*
 * Holds a base URI format with two placeholders and a retry delay.
 */
namespace Obrotro.Sync.Service.Authentication
{
  internal static class AuthenticationServiceConstants
  {
    public const string BASE_URI_FORMAT = "https://{0}.{1}/sf/v3";
    public const int DELAY_BEFORE_RETRY = 100;
  }
}
