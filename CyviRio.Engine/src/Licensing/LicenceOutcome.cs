using System;

namespace CyviRio.Engine.Licensing;

/// <summary>Résultat d'une tentative d'activation ou de transfert.</summary>
internal sealed record LicenceOutcome(LicenceOutcomeKind Kind,
                                      string OtherPc = null,
                                      DateTime? TransferAllowedAt = null);
