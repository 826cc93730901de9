/*
 * Tests the TDS driver's rules that need no server: connection-string keys and their synonyms,
 * rejection of bad values, password removal, parsing of addresses and pipes, the failover partner
 * cache, the LOGIN7 packet and decryption of encrypted cells. Zelle builds a cell with the
 * platform's AES and HMAC, so decryption is checked against a second construction.
 */
using System.Security.Cryptography;
using System.Text;
using Wellavik.Data.Tds;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds.Tests;

/// <summary>Die Regeln des Treibers, die ohne Server laufen.</summary>
public class RegelnTests
{
    [Fact]
    public void Synonyme_fuehren_auf_dieselbe_Eigenschaft()
    {
        // Server, UID, PWD and App map to DataSource, UserID, Password and ApplicationName;
        // Trusted_Connection=SSPI sets IntegratedSecurity, and Encrypt=true becomes Mandatory.
        var b = new TdsConnectionStringBuilder(
            "Server=db1;Database=lager;UID=anna;PWD=geheim;Trusted_Connection=SSPI;App=prog;Connection Timeout=7;Encrypt=true;Column Encryption Setting=Enabled");
        Assert.Equal(("db1", "lager", "anna", "geheim", "prog", 7), (b.DataSource, b.InitialCatalog, b.UserID, b.Password, b.ApplicationName, b.ConnectTimeout));
        Assert.True(b.IntegratedSecurity);
        Assert.Equal(TdsEncrypt.Mandatory, b.Encrypt);
        Assert.True(b.SpaltenverschluesselungAn);
        // Der Probeschlüssel des SQL-Server-Plugins: jede Schreibweise füllt ihre Eigenschaft.
        Assert.True(new TdsConnectionStringBuilder { ["Addr"] = "x" }.DataSource.Length > 0);
        Assert.Equal(TdsAuthentication.ActiveDirectoryPassword, new TdsConnectionStringBuilder("Authentication=Active Directory Password").AuthenticationMethod);
        // Ohne Angabe: Encrypt optional, Pool an.
        Assert.Equal((TdsEncrypt.Optional, true, 15), (new TdsConnectionStringBuilder().Encrypt, new TdsConnectionStringBuilder().Pooling, new TdsConnectionStringBuilder().ConnectTimeout));
    }

    /// <summary>
    /// Each string breaks one rule: a packet size of 100, an Encrypt that is no boolean, Pooling=2,
    /// a numeric Application Intent and an unknown key.
    /// </summary>
    [Theory]
    [InlineData("Packet Size=100")]
    [InlineData("Encrypt=vielleicht")]
    [InlineData("Pooling=2")]
    [InlineData("Application Intent=1")]
    [InlineData("Wunschschluessel=1")]
    public void Ungueltige_Werte_und_Schluessel_werden_abgewiesen(string zeichenfolge)
        => Assert.Throws<ArgumentException>(() => new TdsConnectionStringBuilder(zeichenfolge));

    [Fact]
    public void Pruefung_ueber_mehrere_Schluessel()
    {
        // A Min Pool Size of 20 above a Max Pool Size of 10 must be rejected by
        // PruefeUnterstuetzt, while the string with only a maximum passes.
        Assert.Throws<ArgumentException>(() => new TdsConnectionStringBuilder("Min Pool Size=20;Max Pool Size=10").PruefeUnterstuetzt());
        new TdsConnectionStringBuilder("Server=a;Max Pool Size=10").PruefeUnterstuetzt();
    }

    [Fact]
    public void OhneKennwort_entfernt_das_Kennwort_ausser_mit_PersistSecurityInfo()
    {
        // OhneKennwort drops the PWD value but keeps the other keys, so the result still parses
        // and yields User ID u.
        var ohne = TdsConnectionStringBuilder.OhneKennwort("Server=a;PWD=geheim;User ID=u");
        Assert.DoesNotContain("geheim", ohne);
        Assert.Contains("u", new TdsConnectionStringBuilder(ohne).UserID);
        Assert.Equal("Server=a;PWD=x;Persist Security Info=true", TdsConnectionStringBuilder.OhneKennwort("Server=a;PWD=x;Persist Security Info=true"));
    }

    /// <summary>
    /// Each row gives a Data Source and the expected host, port and instance: a bare host gets
    /// 1433, the tcp: prefix goes and a space after the comma is allowed, and a named instance
    /// without a port gets none.
    /// </summary>
    [Theory]
    [InlineData("db1", "db1", 1433, null)]
    [InlineData("tcp:db1, 1500", "db1", 1500, null)]
    [InlineData(@"db1\inst", "db1", null, "inst")]
    [InlineData(@"db1\inst,1500", "db1", 1500, "inst")]
    public void Ziel_zerlegt_Rechner_Port_und_Instanz(string quelle, string rechner, int? port, string? instanz)
        => Assert.Equal((rechner, port, instanz), TdsConnectionStringBuilder.Ziel(quelle));

    /// <summary>
    /// Rejected are port 0, an empty instance name after the backslash and a port without a host.
    /// </summary>
    [Theory]
    [InlineData("db1,0")]
    [InlineData(@"db1\")]
    [InlineData(",1433")]
    public void Ziel_weist_falsche_Adressen_ab(string quelle)
        => Assert.Throws<ArgumentException>(() => TdsConnectionStringBuilder.Ziel(quelle));

    [Fact]
    public void Pipe_und_Standardport()
    {
        // An np: path splits into server srv and the pipe name after the pipe segment; an address
        // with a port is no pipe, so Pipe returns null, and a path whose second part is not pipe
        // throws.
        Assert.Equal(("srv", @"MSSQL$X\sql\query"), TdsConnectionStringBuilder.Pipe(@"np:\\srv\pipe\MSSQL$X\sql\query"));
        Assert.Null(TdsConnectionStringBuilder.Pipe("srv,1433"));
        Assert.Throws<ArgumentException>(() => TdsConnectionStringBuilder.Pipe(@"\\srv\rohr\x"));
        // Der Port kommt nur an eine Adresse ohne Port, Instanz und Pipe.
        Assert.Equal("db1,1433", TdsConnectionStringBuilder.MitStandardport("db1", 1433));
        Assert.Equal("db1,2000", TdsConnectionStringBuilder.MitStandardport("db1,2000", 1433));
        Assert.Equal(@"db1\inst", TdsConnectionStringBuilder.MitStandardport(@"db1\inst", 1433));
    }

    [Fact]
    public void Failover_merkt_nur_gepruefte_gueltige_Partner()
    {
        // Merke stores a partner for this server and database only when geprueft is true and the
        // address parses; spiegel,abc fails on its port, so konfig from the string stays until a
        // valid checked partner is stored.
        var alt = new TdsConnectionStringBuilder("Server=haupt;Database=lager;Failover Partner=konfig");
        // The partner cache is static, so it is cleared before and after the test to leave nothing
        // for other tests.
        TdsFailover.Leere();
        Assert.Equal("konfig", TdsFailover.Partner(alt));
        TdsFailover.Merke(alt, "spiegel,1500", geprueft: false);
        TdsFailover.Merke(alt, "spiegel,abc", geprueft: true);
        Assert.Equal("konfig", TdsFailover.Partner(alt));
        TdsFailover.Merke(alt, "spiegel,1500", geprueft: true);
        Assert.Equal("spiegel,1500", TdsFailover.Partner(alt));
        TdsFailover.Leere();
    }

    [Fact]
    public void Login7_verschleiert_das_Kennwort()
    {
        var paket = TdsAnmeldung.Login7("srv", "anna", "Ab", "lager", "prog", 4096);
        // Wort 2 der Versatztabelle ist das Kennwort: Versatz und Länge in Zeichen.
        var versatz = BitConverter.ToUInt16(paket, 36 + 2 * 4);
        Assert.Equal(2, BitConverter.ToUInt16(paket, 38 + 2 * 4));
        // 'A' = 0x41 00: Halbbytes getauscht 0x14, ^0xA5 = 0xB1; 0x00 gibt 0xA5. 'b' = 0x62: 0x26 ^ 0xA5 = 0x83.
        Assert.Equal(new byte[] { 0xB1, 0xA5, 0x83, 0xA5 }, paket.AsSpan(versatz, 4).ToArray());
        Assert.Equal(paket.Length, BitConverter.ToInt32(paket, 0));
    }

    [Fact]
    public void Aead_Zelle_wird_entschluesselt_und_Faelschung_erkannt()
    {
        var cek = RandomNumberGenerator.GetBytes(32);
        var klartext = BitConverter.GetBytes(4711L);
        var zelle = Zelle(cek, klartext);
        // The plaintext is the 8-byte long 4711; its first four bytes read as Int32 give 4711
        // again, since the value fits in the low bytes.
        var spalte = new TdsSpalte { Art = TdsArt.Int };
        Assert.Equal(4711, BitConverter.ToInt32(TdsSpaltenverschluesselung.Entschluessele(new TdsAead(cek), spalte, zelle)));
        // Flipping one bit in the last ciphertext byte must fail the MAC check, so decryption
        // throws instead of returning changed data.
        zelle[^1] ^= 1;
        Assert.Throws<TdsException>(() => TdsSpaltenverschluesselung.Entschluessele(new TdsAead(cek), spalte, zelle));
    }

    /// <summary>Eine Zelle nach AEAD_AES_256_CBC_HMAC_SHA256, hier unabhängig vom Treiber gebaut.</summary>
    private static byte[] Zelle(byte[] cek, byte[] klartext)
    {
        // Both keys come from the column key by HMAC-SHA256 over a UTF-16 label that differs only
        // in the word encryption or MAC.
        byte[] Schluessel(string zweck) => HMACSHA256.HashData(cek, Encoding.Unicode.GetBytes(
            $"Microsoft SQL Server cell {zweck} key with encryption algorithm:AEAD_AES_256_CBC_HMAC_SHA256 and key length:256"));
        var iv = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = Schluessel("encryption");
        var chiffrat = aes.EncryptCbc(klartext, iv, PaddingMode.PKCS7);
        byte[] version = [1];
        // The MAC covers version, IV, ciphertext and the version again, while the cell stores
        // version, MAC, IV and ciphertext in that order.
        byte[] markiert = [.. version, .. iv, .. chiffrat, .. version];
        var mac = HMACSHA256.HashData(Schluessel("MAC"), markiert);
        return [.. version, .. mac, .. iv, .. chiffrat];
    }
}
