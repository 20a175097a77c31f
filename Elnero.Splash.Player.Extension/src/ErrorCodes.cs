/*
 * Numeric error codes for dynamic content failures: protocol, other and evaluation errors.
 */
namespace Elnero.Splash.Player.Extension {
  public static class ErrorCodes {
    public static readonly int DynamicContentProtocolError = 10001;
    public static readonly int DynamicContentOtherError = 10002;
    public static readonly int DynamicContentEvaluationError = 10003;
  }
}
