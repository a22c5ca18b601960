namespace CyviRio.Engine.Licensing;

/// <summary>Issue d'une activation ou d'un transfert.</summary>
internal enum LicenceOutcomeKind
{
    Activated,
    BadFormat,
    NotReady,
    UnknownKey,
    ActiveElsewhere,
    TooSoon,
    Revoked,
    Offline,
    ServiceError,
}
