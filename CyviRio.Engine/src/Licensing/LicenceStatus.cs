namespace CyviRio.Engine.Licensing;

/// <summary>Où en est la licence : hors licence, essai, licencié, essai fini, horloge reculée.</summary>
internal enum LicenceStatus { Off, Trial, Licensed, Ended, ClockBack }
