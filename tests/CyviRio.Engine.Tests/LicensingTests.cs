/*
 * Tests the pure licensing rules with fixed times and made-up machine pieces: key normalizing,
 * TrialPolicy phases, sealing and merging of TrialRecord, certificate checks and LicenceGate.
 * Nothing touches the network or the disk. Each rule is called with explicit inputs, including the
 * current time.
 */
using CyviRio.Engine.Licensing;
using Xunit;

namespace CyviRio.Engine.Tests;

public class LicensingTests
{
    private static readonly MachinePieces Pc = new("aaaa", "bbbb");
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Spaces are trimmed, letters are raised to upper case and the groups are joined by dashes,
    /// and the second row reads o, i and L as digits. A changed last character or a missing group
    /// gives null.
    /// </summary>
    [Theory]
    [InlineData(" {0}-abcd efgh-jkmn-pqrs ", "{0}-ABCD-EFGH-JKMN-PQRS")]
    [InlineData("oiLo-0000-0000-0000", "{0}-0110-0000-0000-0000")]
    [InlineData("{0}-ABCD-EFGH-JKMN-PQRU", null)]
    [InlineData("{0}-ABCD-EFGH-JKMN", null)]
    public void LicenceKeyNormalizes(string raw, string? expected) =>
        Assert.Equal(expected is null ? null : string.Format(expected, LicenceKey.Prefix),
            LicenceKey.Normalize(string.Format(raw, LicenceKey.Prefix.ToLowerInvariant())));

    [Fact]
    public void TrialRunsEndsAndCatchesClockBack()
    {
        // 10 h after the start leaves 38 of the 48 h.
        var running = TrialPolicy.Evaluate(T0, T0, T0.AddHours(10), null);
        Assert.Equal((TrialPhase.Running, TimeSpan.FromHours(38)), (running.Phase, running.Remaining));

        // Exactly 48 h counts as Ended.
        Assert.Equal(TrialPhase.Ended, TrialPolicy.Evaluate(T0, T0, T0.AddHours(48), null).Phase);

        // 4 h back without a server is past the 3 h allowance; 2 h back is tolerated.
        Assert.Equal(TrialPhase.ClockBack, TrialPolicy.Evaluate(T0, T0.AddHours(5), T0.AddHours(1), null).Phase);
        Assert.Equal(TrialPhase.Running, TrialPolicy.Evaluate(T0, T0.AddHours(5), T0.AddHours(3), null).Phase);

        // The server's time rules when it is ahead: the PC clock set back does not extend the trial.
        var server = TrialPolicy.Evaluate(T0, T0, T0.AddHours(1), T0.AddHours(50));
        Assert.Equal(TrialPhase.Ended, server.Phase);
    }

    [Fact]
    public void TrialRecordSealsForThisMachineOnly()
    {
        var mark = new TrialRecord(T0, T0.AddHours(2), true, "");
        string text = mark.Encode(Pc);

        // Decoding with the same pieces gives back an equal record.
        Assert.Equal(mark, TrialRecord.TryDecode(text, Pc));
        // One piece changed still reads; both changed does not.
        Assert.Equal(mark, TrialRecord.TryDecode(text, new MachinePieces("aaaa", "zzzz")));
        Assert.Null(TrialRecord.TryDecode(text, new MachinePieces("yyyy", "zzzz")));
        // Moving the start forward breaks the seal.
        Assert.Null(TrialRecord.TryDecode(text.Replace("2026-01-01T12", "2026-01-03T12"), Pc));
    }

    [Fact]
    public void TrialRecordsMergeCautiously()
    {
        // The merge keeps the earlier first time, the later second time, true if either flag is
        // true, and the non-empty reason.
        var merged = TrialRecord.Merge([
            new TrialRecord(T0.AddHours(1), T0.AddHours(5), false, ""),
            new TrialRecord(T0, T0.AddHours(2), true, TrialRecord.ReasonMoved),
        ]);
        Assert.Equal(new TrialRecord(T0, T0.AddHours(5), true, TrialRecord.ReasonMoved), merged);
        Assert.Null(TrialRecord.Merge([]));
    }

    [Fact]
    public void CertificateVerifiesMatchesAndExpires()
    {
        using var keys = new TestCertificates();
        // The certificate is bound to the first machine piece only and expires 30 days after T0.
        string text = keys.Issue("aaaa", "", T0.AddDays(30));

        var cert = LicenceCertificate.ParseAndVerify(text, keys.PublicKey);
        Assert.NotNull(cert);
        Assert.True(cert.MatchesMachine(Pc));
        // A different first piece does not match.
        Assert.False(cert.MatchesMachine(new MachinePieces("cccc", "")));
        Assert.False(cert.IsExpired(T0));
        // Expiry is inclusive: at the exact expiry time, the certificate counts as expired.
        Assert.True(cert.IsExpired(T0.AddDays(30)));

        // A changed byte, CRLF line endings or another key all fail.
        Assert.Null(LicenceCertificate.ParseAndVerify(text.Replace("licence=L-1", "licence=L-2"), keys.PublicKey));
        Assert.Null(LicenceCertificate.ParseAndVerify(text.Replace("\n", "\r\n"), keys.PublicKey));
        using var other = new TestCertificates();
        Assert.Null(LicenceCertificate.ParseAndVerify(text, other.PublicKey));
        // A string that is not a valid public key is refused.
        Assert.False(LicenceCertificate.IsValidPublicKey("AAAA"));
    }

    /// <summary>
    /// The columns are want, already, game and startup, then the expected blocked and overlay
    /// values. In these rows the overlay replaces blocking only when blocking is wanted, a game is
    /// in front, the overlay was not already asked for and it is not startup. Any other wanted case
    /// blocks.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, false, false, false)]
    [InlineData(true, false, false, true, true, false)]
    [InlineData(true, true, true, false, true, false)]
    [InlineData(true, false, false, false, true, false)]
    [InlineData(true, false, true, false, false, true)]
    public void GateBlocksOrAsksForTheOverlay(bool want, bool already, bool game, bool startup, bool blocked, bool overlay) =>
        Assert.Equal((blocked, overlay), LicenceGate.Apply(want, already, game, startup));
}
