namespace CyviRio.Engine.Licensing;

/// <summary>
/// Outcome of a call to the activation service, beside the certificate itself: changing computer is a
/// flow, not an error.
/// </summary>
internal enum LicenceReplyKind
{
    /// <summary>Valid, certificate presented.</summary>
    Ok,

    /// <summary>Unknown key.</summary>
    UnknownKey,

    /// <summary>Valid, but active on another computer: a transfer is offered, not a failure.</summary>
    ActiveElsewhere,

    /// <summary>
    /// Cooling-off period of the transfer: the reply carries the date from which the request may be
    /// filed again.
    /// </summary>
    TooSoon,

    /// <summary>
    /// Returned for a 403 carrying the error "revoked".
    /// </summary>
    Revoked,

    /// <summary>The service could not be reached: nothing is decided.</summary>
    Offline,

    /// <summary>
    /// Any reply not recognised, including a 200 without a certificate. Unlike Offline, the service
    /// was reached.
    /// </summary>
    ServiceError,
}
