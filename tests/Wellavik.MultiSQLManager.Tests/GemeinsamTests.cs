/*
 * Tests the shared data-access helpers: a generic connection pool, a length cap for streams, a
 * timeout token, the pool key's password mark, and TLS certificate loading and checking. The pool
 * tests use fake connections and a login that counts its calls. Where time matters, a
 * FakeTimeProvider makes ageing and idle cleanup happen without real waiting. The certificate test
 * builds a self-signed ECDsa certificate for a test DNS name and writes it to a temp file.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Time.Testing;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.MultiSQLManager.Tests;

public class GemeinsamTests
{
    /// <summary>
    /// Fake pooled connection. As the tests show, one with Ruhig false is not stored again, Geboren
    /// is its creation tick, and Dispose only sets Entsorgt so a test can see the pool discard it.
    /// </summary>
    private sealed class Leitung(int stand) : IPoolleitung
    {
        public int Poolstand { get; } = stand;
        public bool Ruhig { get; set; } = true;
        public long Geboren { get; set; } = Environment.TickCount64;
        public long LetzteNutzung { get; set; }
        public bool Entsorgt { get; private set; }
        public void Zuruecksetzen() { }
        public void Dispose() => Entsorgt = true;
    }

    /// <summary>
    /// Counts every login in Anzahl and fails with an IOException while Scheitert is set.
    /// </summary>
    private sealed class Anmeldung : IPoolanmeldung<Leitung>
    {
        public int Anzahl;
        public bool Scheitert;
        public Task<Leitung> MeldeAnAsync(int poolstand, bool hintergrund, CancellationToken frist)
        {
            Anzahl++;
            return Scheitert ? Task.FromException<Leitung>(new IOException("weg")) : Task.FromResult(new Leitung(poolstand));
        }
    }

    /// <summary>
    /// Opens the protected constructor and the Hole factory to the tests, and supplies the
    /// TimeoutException the pool throws once it has no slot left.
    /// </summary>
    private sealed class TestPool(string basis, Poolregeln regeln, TimeProvider zeit) : Pool<Leitung>(basis, regeln, zeit)
    {
        public TestPool(Poolregeln regeln) : this("basis", regeln, TimeProvider.System) { }
        /// <summary>
        /// Hole keys pools by the string, so calls with the same key return the same pool until the
        /// pool is removed.
        /// </summary>
        public static TestPool HoleAus(string schluessel, Poolregeln regeln, TimeProvider zeit) =>
            Hole(schluessel, (regeln, zeit), static (k, a) => new TestPool(k, a.regeln, a.zeit));
        protected override Exception ErschoepftFehler() => new TimeoutException("erschöpft");
    }

    [Fact]
    public async Task Pool_verleiht_wieder_und_verwirft_nach_dem_Leeren()
    {
        // These rules allow at most one connection, as the exhausted take below shows.
        var pool = new TestPool(new Poolregeln(0, 1, 0, 0, false));
        var anmeldung = new Anmeldung();
        var erste = await pool.NimmAsync(anmeldung, CancellationToken.None, CancellationToken.None);
        pool.Gib(erste, heil: true);
        // Giving back a healthy connection stores it, so the next take returns the same object
        // without another login.
        Assert.Same(erste, await pool.NimmAsync(anmeldung, CancellationToken.None, CancellationToken.None));

        // Ein belegter einziger Platz: die Frist läuft ab, der Pool meldet sich erschöpft.
        using var frist = new CancellationTokenSource(50);
        // While the single slot is taken, the wait ends when this 50 ms token fires, and the pool
        // then throws its ErschoepftFehler.
        await Assert.ThrowsAsync<TimeoutException>(() => pool.NimmAsync(anmeldung, frist.Token, CancellationToken.None));

        // After Leere, a connection given back is disposed instead of stored, so the next take
        // logs in again and Anzahl reaches 2.
        pool.Leere();
        pool.Gib(erste, heil: true);
        Assert.True(erste.Entsorgt);
        Assert.NotSame(erste, await pool.NimmAsync(anmeldung, CancellationToken.None, CancellationToken.None));
        Assert.Equal(2, anmeldung.Anzahl);
    }

    [Fact]
    public async Task Pool_gibt_den_Platz_nach_gescheiterter_Anmeldung_zurueck()
    {
        var pool = new TestPool(new Poolregeln(0, 1, 0, 0, false));
        var anmeldung = new Anmeldung { Scheitert = true };
        // The failed login has to free its slot; otherwise the next take would wait in the
        // one-slot pool until its one-second token fired.
        await Assert.ThrowsAsync<IOException>(() => pool.NimmAsync(anmeldung, CancellationToken.None, CancellationToken.None));
        anmeldung.Scheitert = false;
        var leitung = await pool.NimmAsync(anmeldung, new CancellationTokenSource(1000).Token, CancellationToken.None);
        // Eine unruhige Leitung geht nicht in die Ablage zurück.
        leitung.Ruhig = false;
        pool.Gib(leitung, heil: true);
        Assert.True(leitung.Entsorgt);
        // Frei counts stored connections, and the discarded one leaves it at 0.
        Assert.Equal(0, pool.Frei);
    }

    [Fact]
    public async Task Pool_entsorgt_zu_alte_und_zu_lange_ruhende_Leitungen()
    {
        var zeit = new FakeTimeProvider();
        // Worked numbers: alt, aged by 61_000 ms, exceeds the 60_000 limit and is disposed when it
        // is given back. jung is stored and then cleared by Raeume once the fake clock passes the
        // 1000 ms idle time.
        var regeln = new Poolregeln(0, 2, 60_000, 0, false, 1000);
        var pool = TestPool.HoleAus("ruhe", regeln, zeit);
        var anmeldung = new Anmeldung();
        var alt = await pool.NimmAsync(anmeldung, CancellationToken.None, CancellationToken.None);
        var jung = await pool.NimmAsync(anmeldung, CancellationToken.None, CancellationToken.None);
        alt.Geboren -= 61_000;
        pool.Gib(alt, heil: true);
        pool.Gib(jung, heil: true);
        Assert.True(alt.Entsorgt);
        Assert.Equal(1, pool.Frei);

        // Der Takt räumt, was über dem Minimum länger als die Leerlaufzeit ruht; ohne Leitungen wird der Pool abgebaut.
        zeit.Advance(TimeSpan.FromSeconds(2));
        Pool<Leitung>.Raeume();
        Assert.True(jung.Entsorgt);
        Assert.NotSame(pool, TestPool.HoleAus("ruhe", regeln, zeit));
    }

    [Fact]
    public void Deckel_erkennt_ueberlange_Stroeme()
    {
        var puffer = new byte[11];
        // With a limit of 10 and 50 bytes available, 11 bytes are read, one past the limit, which
        // marks the stream as too long. A 7-byte stream returns 7. A limit of 11 with an 11-byte
        // buffer throws. Passt rejects a negative length, and Verdopple(8, 10) gives 10 instead of
        // 16 because doubling stops at the limit.
        Assert.Equal(11, Deckel.LiesGedeckelt(new MemoryStream(new byte[50]), puffer, 10));
        Assert.Equal(7, Deckel.LiesGedeckelt(new MemoryStream(new byte[7]), puffer, 10));
        Assert.Throws<ArgumentException>(() => Deckel.LiesGedeckelt(new MemoryStream(), puffer, 11));
        Assert.False(Deckel.Passt(-1, 10));
        Assert.Equal(10, Deckel.Verdopple(8, 10));
    }

    [Fact]
    public void Wartefrist_loest_nach_Ablauf_oder_mit_dem_Aufrufer()
    {
        var zeit = new FakeTimeProvider();
        using var aufrufer = new CancellationTokenSource();
        // On the fake clock, 4 seconds do not fire the five-second limit, and the fifth second
        // does; a second instance fires as soon as the caller's token is cancelled.
        using var frist = new Wartefrist(5, zeit, aufrufer.Token);
        zeit.Advance(TimeSpan.FromSeconds(4));
        Assert.False(frist.Token.IsCancellationRequested);
        zeit.Advance(TimeSpan.FromSeconds(1));
        Assert.True(frist.Token.IsCancellationRequested);

        using var zweite = new Wartefrist(5, zeit, aufrufer.Token);
        aufrufer.Cancel();
        Assert.True(zweite.Token.IsCancellationRequested);
        // Ohne Frist gilt das Token des Aufrufers.
        using var ohne = new Wartefrist(0, zeit, CancellationToken.None);
        Assert.False(ohne.Token.CanBeCanceled);
    }

    [Fact]
    public void Poolschluessel_nimmt_ein_fehlendes_Kennwort_als_leeres()
    {
        // A null password gives the same mark as an empty one, while any other text gives a
        // different mark.
        Assert.Equal(Poolschluessel.Kennwortmerkmal(""), Poolschluessel.Kennwortmerkmal(null));
        Assert.NotEqual(Poolschluessel.Kennwortmerkmal(""), Poolschluessel.Kennwortmerkmal("x"));
    }

    [Fact]
    public void Tls_laedt_das_Zertifikat_und_prueft_Pin_und_Namen()
    {
        using var schluessel = ECDsa.Create();
        var anfrage = new CertificateRequest("CN=db.wellavik.test", schluessel, HashAlgorithmName.SHA256);
        var namen = new SubjectAlternativeNameBuilder();
        namen.AddDnsName("db.wellavik.test");
        anfrage.CertificateExtensions.Add(namen.Build());
        using var zert = anfrage.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfad = Path.GetTempFileName();
        try
        {
            // A plain text line before the PEM block is tolerated, and the DER bytes read back
            // equal the certificate's RawData.
            File.WriteAllText(pfad, "Server\n" + zert.ExportCertificatePem());
            Assert.True(Tlsaufbau.LadeDer(pfad, out var der, out _));
            Assert.Equal(zert.RawData, der);
            File.WriteAllText(pfad, "kein Zertifikat");
            Assert.False(Tlsaufbau.LadeDer(pfad, out _, out var fehler));
            Assert.NotNull(fehler.Ursache);
            // A file one byte over MaxDateigroesse fails without an Ursache, while unreadable text
            // fails with one.
            File.WriteAllBytes(pfad, new byte[Tlsaufbau.MaxDateigroesse + 1]);
            Assert.False(Tlsaufbau.LadeDer(pfad, out _, out fehler));
            Assert.Null(fehler.Ursache);
        }
        finally
        {
            File.Delete(pfad);
        }

        // Gepinnt zählen nur die Bytes und der Prüfname, nicht die Kettenfehler.
        var kette = SslPolicyErrors.RemoteCertificateChainErrors;
        // With a pin equal to RawData, chain errors are ignored but a wrong expected name still
        // fails. A pin of other bytes fails even when there are no errors.
        Assert.True(Tlsaufbau.Gueltig(zert, kette, true, zert.RawData, "db.wellavik.test"));
        Assert.False(Tlsaufbau.Gueltig(zert, kette, true, zert.RawData, "anders.test"));
        Assert.False(Tlsaufbau.Gueltig(zert, SslPolicyErrors.None, false, [1, 2, 3]));
        // Ohne Pin: mit Prüfname gilt der eigene Namensvergleich statt des Namensfehlers von SslStream.
        var name = SslPolicyErrors.RemoteCertificateNameMismatch;
        Assert.True(Tlsaufbau.Gueltig(zert, name, true, null, "db.wellavik.test"));
        Assert.False(Tlsaufbau.Gueltig(zert, name | kette, true, null, "db.wellavik.test"));
        Assert.False(Tlsaufbau.Gueltig(zert, name, true));
        Assert.True(Tlsaufbau.Gueltig(null, kette, false));
        // A name containing a space is rejected.
        Assert.True(Tlsaufbau.NameGueltig("db.wellavik.test"));
        Assert.False(Tlsaufbau.NameGueltig("db wellavik"));
    }
}
