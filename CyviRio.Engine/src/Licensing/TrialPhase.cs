namespace CyviRio.Engine.Licensing;

/// <summary>Verdict de <see cref="TrialPolicy"/> sur l'essai.</summary>
internal enum TrialPhase { Running, ClockBack, Ended }
