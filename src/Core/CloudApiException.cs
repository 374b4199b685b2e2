namespace Obtetec.Core;

/// <summary>
/// A licence-service call that did not succeed: the service's own refusal message, or the
/// network message when the service could not be reached. AuthWindow shows Message as is.
/// </summary>
public class CloudApiException(string message) : Exception(message);
