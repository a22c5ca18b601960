using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyviRio.Engine.Runtime;

namespace CyviRio.Engine.Licensing;

/// <summary>
/// Cœur de la licence : lit les marques, applique la politique,
/// sert le certificat vérifié et parle au service. <see cref="_lock"/>
/// sérialise l'accès à l'état.
/// </summary>
internal sealed class LicenceManager
{
    /// <summary>
    /// 30 minutes = 1,800,000 ms.
    /// </summary>
    static readonly long MarkWriteEveryMs = (long)TimeSpan.FromMinutes(30).TotalMilliseconds;

    readonly ILicenceEnvironment _env;
    readonly ILicenceService _service;
    readonly string _publicKey;
    readonly object _lock = new();

    LicenceCertificate _certificate;
    TrialRecord _record = new(default, default, false, "");
    DateTime _serverDate;
    long _serverMono;
    bool _hasServerSample;
    /// <summary>
    /// Half of MinValue makes the first interval check pass at once without the subtraction
    /// overflowing.
    /// </summary>
    long _lastWriteMono = long.MinValue / 2;

    public LicenceManager(ILicenceEnvironment env, ILicenceService service, string publicKeyBase64)
    {
        _env = env;
        _service = service;
        _publicKey = publicKeyBase64 ?? "";
    }

    public bool CanActivate => _service != null && LicenceCertificate.IsValidPublicKey(_publicKey);
    public string MachineName => _env.MachineName;

    /// <summary>Lecture au démarrage : récolte les marques, fusionne, certifie.</summary>
    public LicenceSnapshot Load()
    {
        lock (_lock)
        {
            DateTime now = _env.UtcNow;

            var decoded = new List<TrialRecord>();
            foreach (ILicenceSlot slot in _env.MarkSlots)
            {
                TrialRecord record = TrialRecord.TryDecode(slot.Read(), _env.Machine);
                if (record != null) decoded.Add(record);
            }
            // When no slot decodes, a fresh trial starts now.
            _record = TrialRecord.Merge(decoded) ?? new TrialRecord(now, now, false, "");

            // On réécrit immédiatement ce qui est fusionné dans toutes
            // les marques.
            WriteMarks();

            LoadCertificate();
            return Compute();
        }
    }

    void LoadCertificate()
    {
        _certificate = null;
        // Reprend la première copie valide pour ce PC et non expirée.
        string best = null;
        foreach (ILicenceSlot slot in _env.CertificateSlots)
        {
            string text = slot.Read();
            LicenceCertificate cert = LicenceCertificate.ParseAndVerify(text, _publicKey);
            // Slot order decides. The first copy that verifies, matches this machine and is
            // unexpired wins.
            if (cert == null || !cert.MatchesMachine(_env.Machine) || cert.IsExpired(_env.UtcNow)) continue;
            _certificate = cert;
            best = text;
            break;
        }
        if (best == null) return;

        // Recopie le certificat retenu dans les emplacements qui en diffèrent.
        foreach (ILicenceSlot slot in _env.CertificateSlots)
            if (slot.Read() != best) slot.Write(best);
    }

    /// <summary>Décision courante, sans relire les marques.</summary>
    public LicenceSnapshot Evaluate()
    {
        lock (_lock) return Compute();
    }

    LicenceSnapshot Compute()
    {
        DateTime now = _env.UtcNow;

        if (_certificate is { } certificate)
        {
            if (!certificate.IsExpired(now))
                return new LicenceSnapshot(LicenceStatus.Licensed, TimeSpan.Zero, "", certificate.Expires, _record.Notified);
            // Certificat expiré tout à l'heure : on retombe sur l'essai.
            _certificate = null;
        }

        // Server time is advanced by monotonic elapsed time, so local clock changes do not move
        // it. A sample at 12:00 plus 90,000 ms gives 12:01:30.
        DateTime? serverUtc = _hasServerSample
            ? _serverDate + TimeSpan.FromMilliseconds(_env.MonotonicMs - _serverMono)
            : null;
        TrialDecision decision = TrialPolicy.Evaluate(_record.Start, _record.LastSeen, now, serverUtc);

        switch (decision.Phase)
        {
            // Une raison de fin (licence transférée ou révoquée) clôt l'essai.
            case TrialPhase.Running when _record.EndReason.Length == 0:
                Remember(decision);
                return new LicenceSnapshot(LicenceStatus.Trial, decision.Remaining, "", null, _record.Notified);
            // Remember is not called here, so the stored start and last-seen keep their earlier
            // values.
            case TrialPhase.ClockBack:
                return new LicenceSnapshot(LicenceStatus.ClockBack, decision.Remaining, _record.EndReason, null, _record.Notified);
            default:
                Remember(decision);
                return new LicenceSnapshot(LicenceStatus.Ended, TimeSpan.Zero, _record.EndReason, null, _record.Notified);
        }
    }

    /// <summary>
    /// Retient le début et la dernière date observée. Les marques ne sont
    /// réécrites que si le début change ou au plus toutes les 30 minutes.
    /// </summary>
    private void Remember(TrialDecision decision)
    {
        bool startChanged = decision.Start != _record.Start;
        _record = _record with { Start = decision.Start, LastSeen = decision.LastSeen };
        // A changed start is written at once. Otherwise marks are rewritten at most every 30
        // minutes.
        if (startChanged || _env.MonotonicMs - _lastWriteMono >= MarkWriteEveryMs) WriteMarks();
    }

    void WriteMarks()
    {
        string encoded = _record.Encode(_env.Machine);
        foreach (ILicenceSlot slot in _env.MarkSlots) slot.Write(encoded);
        _lastWriteMono = _env.MonotonicMs;
    }

    public void NoteServerDate(DateTime serverUtc)
    {
        lock (_lock)
        {
            _serverDate = serverUtc;
            _serverMono = _env.MonotonicMs;
            _hasServerSample = true;
        }
    }

    public void MarkNotified()
    {
        lock (_lock)
        {
            // This avoids rewriting every mark when the flag is already set.
            if (_record.Notified) return;
            _record = _record with { Notified = true };
            WriteMarks();
        }
    }

    // ---- Service ------------------------------------------------------

    public async Task<LicenceOutcome> ActivateAsync(string rawKey, bool transfer, CancellationToken ct)
    {
        string key = LicenceKey.Normalize(rawKey);
        if (key == null) return new LicenceOutcome(LicenceOutcomeKind.BadFormat);
        // The format is checked first, so a malformed key reports BadFormat even when activation
        // is unavailable.
        if (!CanActivate) return new LicenceOutcome(LicenceOutcomeKind.NotReady);

        var request = new LicenceRequest(key, _env.Machine, _env.MachineName, "1.2.0");
        LicenceReply reply = transfer
            ? await _service.TransferAsync(request, ct).ConfigureAwait(false)
            : await _service.ActivateAsync(request, ct).ConfigureAwait(false);

        return reply.Kind switch
        {
            LicenceReplyKind.Ok => Install(reply.Certificate),
            LicenceReplyKind.ActiveElsewhere => new LicenceOutcome(LicenceOutcomeKind.ActiveElsewhere, reply.OtherPc, reply.TransferAllowedAt),
            LicenceReplyKind.TooSoon => new LicenceOutcome(LicenceOutcomeKind.TooSoon, reply.OtherPc, reply.TransferAllowedAt),
            LicenceReplyKind.UnknownKey => new LicenceOutcome(LicenceOutcomeKind.UnknownKey),
            LicenceReplyKind.Revoked => new LicenceOutcome(LicenceOutcomeKind.Revoked),
            LicenceReplyKind.Offline => new LicenceOutcome(LicenceOutcomeKind.Offline),
            _ => new LicenceOutcome(LicenceOutcomeKind.ServiceError),
        };
    }

    LicenceOutcome Install(string certificateText)
    {
        // The received certificate passes the same checks as a stored one. This runs outside the
        // lock.
        LicenceCertificate cert = LicenceCertificate.ParseAndVerify(certificateText, _publicKey);
        if (cert == null || !cert.MatchesMachine(_env.Machine) || cert.IsExpired(_env.UtcNow))
        {
            EngineLog.Warn("Licence : certificat reçu invalide (signature, PC ou date) : refusé.");
            return new LicenceOutcome(LicenceOutcomeKind.ServiceError);
        }

        lock (_lock)
        {
            _certificate = cert;
            // Every slot gets the new text, not just the differing ones.
            foreach (ILicenceSlot slot in _env.CertificateSlots) slot.Write(certificateText);
            // A new certificate clears a previous moved or revoked reason.
            if (_record.EndReason.Length > 0)
            {
                _record = _record with { EndReason = "" };
                WriteMarks();
            }
        }
        return new LicenceOutcome(LicenceOutcomeKind.Activated);
    }

    /// <summary>
    /// Vérification en ligne du certificat détenu. Un échec de la
    /// vérification ne change rien : la licence locale tient. Retourne
    /// vrai quand le PC vient d'être désactivé (clé transférée ou
    /// révoquée).
    /// </summary>
    public async Task<bool> CheckAsync(CancellationToken ct)
    {
        LicenceCertificate certificate;
        // Only the reference is read under the lock, so the lock is never held across the await.
        lock (_lock) certificate = _certificate;
        // Certificates valid on any machine are never checked online.
        if (certificate == null || certificate.AnyMachine || _service == null) return false;

        string verdict;
        try { verdict = await _service.CheckAsync(certificate.LicenceId, _env.Machine, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            EngineLog.Error("Vérification de la licence", ex);
            return false;
        }

        // Any other verdict, including null, leaves the licence in place.
        string reason = verdict switch { "moved" => "moved", "revoked" => "revoked", _ => null };
        if (reason == null) return false;

        lock (_lock)
        {
            _certificate = null;
            // All copies are deleted so the next Load finds none. The reason survives in the
            // marks.
            foreach (ILicenceSlot slot in _env.CertificateSlots) slot.Delete();
            _record = _record with { EndReason = reason };
            WriteMarks();
        }
        EngineLog.Warn($"Licence : {(reason == "moved" ? "clé transférée sur un autre PC" : "clé révoquée")}, ce PC est désactivé.");
        return true;
    }
}
