using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;
using static Wellavik.MultiSQLManager.Core.Feldart;
using static Wellavik.MultiSQLManager.Core.Knotenart;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// BACKUP DATABASE / BACKUP LOG: Der Dialog liest den Vorschlag für den Ablageort vom Server und
/// das Wiederherstellungsmodell der Datenbank. Der TSQL-Entwurf beginnt mit einem frisch gewürfelten
/// Namen der Sicherung, über den die optionale Überprüfung den Eintrag in msdb.dbo.backupset
/// wiederfindet. Dazu kommt der Verlauf der letzten Sicherungen einer Datenbank.
/// </summary>
internal static class Sicherung
{
    internal const int MaxPfad = 259;
    internal const string Vollstaendig = "Vollständig";
    internal const string Differenziell = "Differenziell";
    internal const string Protokoll = "Protokoll";
    internal const string ServerVorgabe = "Server-Vorgabe";
    internal const string Komprimieren = "Komprimieren";
    internal const string NichtKomprimieren = "Nicht komprimieren";
    private static readonly string[] ArtenListe = new[] { Vollstaendig, Differenziell, Protokoll };
    private static readonly string[] KompressionenListe = new[] { ServerVorgabe, Komprimieren, NichtKomprimieren };
    internal const string HinweisWellavikSql = "Das Dateiformat von WellavikSQL ist ein eigenes: Eine .bak-Datei lässt sich nur am selben WellavikSQL-Server wiederherstellen und nicht mit SQL Server austauschen.";
    /// <summary>Höchstzahl der Sicherungen, die der Verlauf zeigt.</summary>
    internal const int MaxEintraege = 100;

    private static readonly Dialoge.Spezifikation Spezifikation = new Dialoge.Spezifikation()
        .Seite("allgemein",
            ("datenbank", Nurlesen),
            ("wiederherstellungsmodell", Nurlesen),
            ("art", Auswahl),
            ("protokollsicherung", Nurlesen),
            ("ziel", Text))
        .Seite("optionen",
            ("nur_kopie", Wahrheit),
            ("ueberschreiben", Wahrheit),
            ("pruefsumme", Wahrheit),
            // Gesperrt, wenn der Server keine Backup-Komprimierung schreiben kann.
            ("komprimierung", Auswahl),
            ("pruefen", Wahrheit),
            ("hinweis", Nurlesen));

    /// <summary>Baut den Dialog der Sicherung für die Datenbank des Knotens. Liest den
    /// Vorschlag für den Backup-Ort vom Server und das Wiederherstellungsmodell der Datenbank aus
    /// <c>sys.databases</c>: die Protokollsicherung ist im Modell SIMPLE gesperrt (BACKUP LOG schlägt
    /// dort fehl); die Komprimierung ist auf Web- und Express-Editionen gesperrt.</summary>
    internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        // The right is checked here and again when the dialog is applied, because the apply step
        // can receive a model that did not pass through this dialog.
        Sicherheit.Verlange(k, Faehigkeit.Sicherung);
        if (knoten.Art != Datenbank)
            throw new NotSupportedException($"Für {knoten.Art} gibt es den Dialog Sichern nicht.");
        var db = knoten.Objekt?.Datenbank;
        if (string.IsNullOrEmpty(db))
            throw new ArgumentException("Dem Knoten \"" + knoten.Kennung + "\" fehlt der Name der Datenbank.", nameof(knoten));
        if (string.Equals(db, "tempdb", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("tempdb lässt sich nicht sichern.");
        var z = await Dialoge.LiesZeileAsync(k.Verbindung, "SELECT d.name, d.state_desc, d.recovery_model_desc FROM sys.databases AS d WHERE d.name = @n",
            new[] { ("@n", db) }, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Die Datenbank \"" + Dialoge.Kuerze(db) + "\" gibt es nicht.");
        // Nur eine ONLINE-Datenbank lässt sich sichern: RESTORING, RECOVERING, OFFLINE,
        // SUSPECT und EMERGENCY scheitern am BACKUP-Aufruf.
        var status = Skripte.Text(Dialoge.Wert(z, "state_desc"), 64);
        // A missing state is let through; only a state that is known and not ONLINE stops the
        // dialog.
        if (status != null && !string.Equals(status, "ONLINE", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Die Datenbank \"{Dialoge.Kuerze(db)}\" ist nicht ONLINE ({status}) und lässt sich nicht sichern.");
        // Without a recovery model the text "unbekannt" is shown. It does not lock the log backup,
        // and the apply step only blocks SIMPLE.
        var modell = Skripte.Text(Dialoge.Wert(z, "recovery_model_desc"), 64) ?? "unbekannt";
        var zielVorschlag = (await Instanz.LiesAsync(k.Verbindung, ct).ConfigureAwait(false)).SicherungPfad(db + ".bak");
        // BACKUP LOG ist im SIMPLE-Modell nicht möglich. Das Feld ist dann sichtbar und gesperrt,
        // damit der Nutzer den Grund sieht.
        var simple = string.Equals(modell, "SIMPLE", StringComparison.OrdinalIgnoreCase);
        var kompression = KomprimierungMoeglich(k.Faehigkeiten.Server);
        var wellavikSql = k.Faehigkeiten.Server.IstWellavikSql;
        var protokollsicherung = simple
            ? Dialoge.Gesperrt("protokollsicherung", "Protokollsicherung", "nicht möglich",
                "Das Wiederherstellungsmodell SIMPLE kennt keine Protokollsicherung.")
            : Dialoge.Lesen("protokollsicherung", "Protokollsicherung", "möglich");
        var kompressionsfeld = kompression
            ? Dialoge.Auswahl("komprimierung", "Komprimierung", ServerVorgabe, KompressionenListe)
            : new Dialogfeld("komprimierung", "Komprimierung", Auswahl, ServerVorgabe, ServerVorgabe, KompressionenListe,
                Gesperrt: true, Grund: "Diese Ausgabe des Servers unterstützt keine Komprimierung von Sicherungen");
        return new Dialogmodell(Dialogart.Sichern, "Datenbank sichern – " + db, knoten, new[]
        {
            new Dialogseite("allgemein", "Allgemein", new[]
            {
                Dialoge.Lesen("datenbank", "Datenbank", db),
                Dialoge.Lesen("wiederherstellungsmodell", "Wiederherstellungsmodell", modell),
                Dialoge.Auswahl("art", "Art der Sicherung", Vollstaendig, ArtenListe),
                protokollsicherung,
                Dialoge.Textfeld("ziel", "Ziel (Datei)", zielVorschlag)
            }),
            new Dialogseite("optionen", "Optionen", new[]
            {
                Dialoge.Schalter("nur_kopie", "Nur Kopie (COPY_ONLY)", "0"),
                Dialoge.Schalter("ueberschreiben", "Vorhandene Sicherungen in der Datei überschreiben (INIT)", "0"),
                Dialoge.Schalter("pruefsumme", "Prüfsumme (CHECKSUM)", "1"),
                kompressionsfeld,
                Dialoge.Schalter("pruefen", "Nach der Sicherung überprüfen (RESTORE VERIFYONLY)", "1"),
                Dialoge.Lesen("hinweis", "Hinweis", wellavikSql ? HinweisWellavikSql : null)
            })
        });
    }

    /// <summary>Ob der Server die Backup-Komprimierung schreiben kann: nicht bei Express
    /// (EngineEdition 4) und nicht bei der Web-Ausgabe, die EngineEdition 2 meldet.</summary>
    internal static bool KomprimierungMoeglich(Serverkennung server)
    {
        // A missing EngineEdition counts as 0 and so is never taken for Express.
        if (server.EngineEdition.GetValueOrDefault() == 4)
            return false;
        // Compression is refused only when the edition text contains "Web" and EngineEdition is 2.
        // A "Web" text with any other EngineEdition still allows compression.
        if (server.Ausgabe != null && server.Ausgabe.IndexOf("Web", StringComparison.OrdinalIgnoreCase) >= 0)
            return server.EngineEdition.GetValueOrDefault() != 2;
        return true;
    }

    /// <summary>Macht aus dem Dialog den TSQL-Entwurf der Sicherung. Nachgeprüft wird jedes Feld: Ziel
    /// ohne Steuerzeichen, die Sicherungsart mit dem Wiederherstellungsmodell (SIMPLE kennt kein
    /// Protokoll zum Sichern), die Optionen mit dem, was der Dialog sperrt.</summary>
    internal static ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext k, Dialogmodell m, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Sicherheit.Verlange(k, Faehigkeit.Sicherung);
        var knoten = m.Bezug ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).", nameof(m));
        if (knoten.Art != Datenbank)
            throw new ArgumentException($"Das Dialogmodell bezieht sich auf {knoten.Art}; sichern lässt sich nur eine Datenbank.", nameof(m));
        var f = Dialoge.Pruefe(m, Spezifikation);
        // The read-only database field must still name the node's database, so an edited model
        // cannot redirect the backup to another database.
        Dialoge.Gleich(f, "allgemein", "datenbank", knoten.Objekt?.Datenbank);
        var datenbank = Sicherheit.PruefeName("datenbank", knoten.Objekt?.Datenbank);
        if (string.Equals(datenbank, "tempdb", StringComparison.OrdinalIgnoreCase))
            throw Dialoge.Feldfehler("datenbank", "nennt tempdb; tempdb lässt sich nicht sichern.");
        var modell = Pflicht(f, "allgemein", "wiederherstellungsmodell").Wert;
        var art = Dialoge.AusListe(Pflicht(f, "allgemein", "art"), ArtenListe);
        if (art == Protokoll && string.Equals(modell, "SIMPLE", StringComparison.OrdinalIgnoreCase))
            throw Dialoge.Feldfehler("art", "erlaubt keine Protokollsicherung: Das Wiederherstellungsmodell SIMPLE führt kein Protokoll zum Sichern.");
        // master only allows a full backup, so differential and log backups are rejected here
        // before any script is built.
        if (art != Vollstaendig && string.Equals(datenbank, "master", StringComparison.OrdinalIgnoreCase))
            throw Dialoge.Feldfehler("art", "erlaubt für master nur die vollständige Sicherung.");
        var nurKopie = Dialoge.Wahrheit(Pflicht(f, "optionen", "nur_kopie"));
        var ueberschreiben = Dialoge.Wahrheit(Pflicht(f, "optionen", "ueberschreiben"));
        var pruefsumme = Dialoge.Wahrheit(Pflicht(f, "optionen", "pruefsumme"));
        var pruefen = Dialoge.Wahrheit(Pflicht(f, "optionen", "pruefen"));
        var kompressionsfeld = Pflicht(f, "optionen", "komprimierung");
        var komprimierung = Dialoge.AusListe(kompressionsfeld, KompressionenListe);
        // A locked compression field accepts only the server default. A model that arrives with
        // another value is rejected even though the dialog would never offer it.
        if (kompressionsfeld.Gesperrt && komprimierung != ServerVorgabe)
            throw Dialoge.Feldfehler("komprimierung", "ist gesperrt und erlaubt nur die Vorgabe des Servers: " + (kompressionsfeld.Grund ?? "keine Komprimierung"));
        // COPY_ONLY together with DIFFERENTIAL is rejected before the script is built rather than
        // left to the server.
        if (nurKopie && art == Differenziell)
            throw Dialoge.Feldfehler("nur_kopie", "gilt nicht für differenzielle Sicherungen (COPY_ONLY und DIFFERENTIAL schliessen sich aus).");
        var zielFeld = Pflicht(f, "allgemein", "ziel");
        var ziel = Pfad("ziel", zielFeld.Wert);
        // Die Dateiendung folgt der Art, wenn der Nutzer die Vorgabe gelassen hat: ein eigener
        // Dateiname bleibt so, wie er getippt ist.
        if (string.Equals(zielFeld.Wert, zielFeld.Ursprung, StringComparison.Ordinal))
            ziel = EndungFuer(ziel, art);
        var optionen = new List<string>(6);
        if (nurKopie) optionen.Add("COPY_ONLY");
        if (art == Differenziell) optionen.Add("DIFFERENTIAL");
        // INIT or NOINIT is always written explicitly, so the outcome never depends on the
        // server's default for the file.
        optionen.Add(ueberschreiben ? "INIT" : "NOINIT");
        if (pruefsumme) optionen.Add("CHECKSUM");
        if (komprimierung == Komprimieren) optionen.Add("COMPRESSION");
        else if (komprimierung == NichtKomprimieren) optionen.Add("NO_COMPRESSION");
        // Reports progress in steps of 10 percent.
        optionen.Add("STATS = 10");
        // Über den Namen findet die Überprüfung die Sicherung in msdb.dbo.backupset wieder.
        optionen.Add("NAME = @n");
        var skript = new StringBuilder();
        // The random name is declared first, in the same batch as BACKUP and the verification,
        // because both refer to @n. The trailing GO ends that batch, so @n exists only for this
        // script. A fresh NEWID per run keeps two backups into the same file apart.
        skript.Append("DECLARE @n nvarchar(128) = CONVERT(nvarchar(36), NEWID())").Append("\r\n");
        skript.Append(art == Protokoll ? "BACKUP LOG " : "BACKUP DATABASE ")
            .Append(TsqlText.Klammer(datenbank))
            .Append(" TO DISK = ").Append(TsqlText.Literal(ziel))
            .Append(" WITH ").Append(string.Join(", ", optionen))
            .Append("\r\n");
        if (pruefen)
            skript.Append(Pruefung(datenbank, ziel, pruefsumme));
        skript.Append("GO\r\n");
        // Warnings are added independently of each other, so a script can carry none, one or all
        // three.
        var warnungen = new List<string>(3);
        if (art == Differenziell)
            warnungen.Add("Eine differenzielle Sicherung setzt eine vollständige Sicherung der Datenbank voraus; ohne sie scheitert der Befehl.");
        if (ueberschreiben)
            warnungen.Add("INIT: Alle Sicherungssätze, die bereits in der Datei " + ziel + " liegen, werden überschrieben.");
        if (k.Faehigkeiten.Server.IstWellavikSql)
            warnungen.Add(HinweisWellavikSql);
        return ValueTask.FromResult(new Aenderungsskript(skript.ToString(), warnungen));
    }

    /// <summary>
    /// Builds the T-SQL that verifies the backup just written. If msdb holds no matching entry, it
    /// raises severity 16 instead of verifying some other set in the file. CHECKSUM is added to the
    /// verification only when the backup itself was written WITH CHECKSUM.
    /// </summary>
    private static string Pruefung(string datenbank, string ziel, bool pruefsumme)
    {
        var l = "\r\n";
        // The filter on database, physical file and the name @n finds exactly the backup set this
        // script just wrote. s.position is that set's file number inside the media set, which
        // RESTORE VERIFYONLY needs as FILE. ORDER BY backup_set_id DESC with TOP (1) takes the
        // newest match if several rows share the name.
        return "DECLARE @backupSetId int" + l
            + "SELECT TOP (1) @backupSetId = s.position FROM msdb.dbo.backupset AS s JOIN msdb.dbo.backupmediafamily AS f ON f.media_set_id = s.media_set_id WHERE s.database_name = " + TsqlText.Literal(datenbank) + " AND f.physical_device_name = " + TsqlText.Literal(ziel) + " AND s.name = @n ORDER BY s.backup_set_id DESC" + l
            + "IF @backupSetId IS NULL RAISERROR(N'Die Überprüfung ist gescheitert: Die Sicherung steht nicht im Sicherungsverlauf von msdb.', 16, 1)" + l
            + "ELSE RESTORE VERIFYONLY FROM DISK = " + TsqlText.Literal(ziel) + " WITH FILE = @backupSetId" + (pruefsumme ? ", CHECKSUM" : string.Empty) + l;
    }

    private static Dialogfeld Pflicht(Dialoge.Felder felder, string seite, string feld) =>
        felder.Hole(seite, feld) ?? throw Dialoge.Feldfehler(feld, "fehlt auf der Seite \"" + seite + "\": das Dialogmodell stammt nicht vom Plugin.");

    /// <summary>Der eingegebene Dateipfad: nicht leer, ohne Steuerzeichen, höchstens 259 Zeichen
    /// (das MAX_PATH von Windows).</summary>
    internal static string Pfad(string kennung, string? pfad)
    {
        if (string.IsNullOrWhiteSpace(pfad)) throw Dialoge.Feldfehler(kennung, "braucht einen Dateipfad.");
        // The length limit applies to the trimmed path, so leading and trailing blanks do not
        // count towards the 259 characters.
        var wert = pfad.Trim();
        if (wert.Length > MaxPfad)
            throw Dialoge.Feldfehler(kennung, "darf höchstens " + MaxPfad.ToString(CultureInfo.InvariantCulture) + " Zeichen haben.");
        // Control characters are refused so that the path literal in the script stays on one line.
        foreach (var ch in wert) if (char.IsControl(ch)) throw Dialoge.Feldfehler(kennung, "darf keine Steuerzeichen enthalten.");
        return wert;
    }

    /// <summary>Die Dateiendung folgt der Art der Sicherung: vollständige .bak, differenzielle .dif,
    /// Protokollsicherung .trn. Ersetzt wird nur die Endung .bak der Vorgabe; jede andere Endung
    /// bleibt unberührt.</summary>
    private static string EndungFuer(string pfad, string art)
    {
        var neu = art switch { Differenziell => ".dif", Protokoll => ".trn", _ => null };
        if (neu == null || !pfad.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) return pfad;
        // Cuts the four characters of ".bak" and appends the new extension, e.g.
        // "D:\Sich\Kunden.bak" with Protokoll becomes "D:\Sich\Kunden.trn". A full backup keeps
        // the path unchanged.
        return pfad[..^4] + neu;
    }

    /// <summary>Die Abfrage der letzten Sicherungen aus msdb.dbo.backupset: Id, Datenbank, Art,
    /// Startzeit, Größe, Nur-Kopie, Position, Datenträgersatz und die Datei, wohin gesichert wurde;
    /// ohne Datenbank über alle Datenbanken.</summary>
    internal static string VerlaufAbfrage(string? datenbank)
    {
        // Only null lists every database. An empty string still adds a filter on the name.
        var nur = datenbank == null ? string.Empty : " WHERE s.database_name = " + TsqlText.Literal(datenbank);
        return BaumKataloge.Verpacke("SELECT TOP (" + MaxEintraege.ToString(CultureInfo.InvariantCulture) + ") s.backup_set_id, s.database_name, s.type, s.backup_start_date, s.backup_size, s.is_copy_only, s.position, s.media_set_id, f.physical_device_name FROM msdb.dbo.backupset AS s" +
            " LEFT JOIN msdb.dbo.backupmediafamily AS f ON f.media_set_id = s.media_set_id AND f.family_sequence_number = 1 AND f.mirror = 0" +
            nur + " ORDER BY s.backup_set_id DESC");
    }

    /// <summary>Der Klartext der Sicherungsart aus msdb.dbo.backupset.type (D, I, L, F, G, P, Q);
    /// fehlt die Art, heißt sie unbekannt, jede andere bleibt, wie sie ist.</summary>
    internal static string ArtName(string? typ) => typ switch
    {
        "D" => Vollstaendig,
        "I" => Differenziell,
        "L" => Protokoll,
        "F" => "Datei oder Dateigruppe",
        "G" => Differenziell + " (Datei)",
        "P" => "Teilsicherung",
        "Q" => "Differenziell (Teil)",
        null or "" => "unbekannt",
        _ => typ,
    };

    /// <summary>Die Knoten der Sicherungen einer Datenbank, neueste Sicherung zuerst, höchstens
    /// <see cref="MaxEintraege"/>.</summary>
    internal static async ValueTask<List<Knoten>> LadeVerlaufAsync(DbConnection verbindung, string datenbank, CancellationToken ct)
    {
        var gebaut = 0;
        // The counter lives in the closure and is shared by every row of this one load.
        return (await BaumKataloge.LadeVerpacktAsync(verbindung, "msdb", VerlaufAbfrage(datenbank), (l, n) =>
        {
            // Only rows that became a node count towards the limit. Rows skipped by Eintrag do not
            // use up one of the MaxEintraege places.
            if (gebaut >= MaxEintraege) return null;
            var k = Eintrag(l, n);
            if (k != null) gebaut++;
            return k;
        }, ct).ConfigureAwait(false)).Eintraege;
    }

    /// <summary>Baut den Knoten einer Sicherung aus einer Zeile der Verlaufsabfrage; ohne Id oder
    /// Datenbank gibt es keinen Knoten.</summary>
    internal static Knoten? Eintrag(DbDataReader l, int n)
    {
        // Without a numeric backup_set_id there is no stable node key, so the row is skipped.
        if (Leserhilfen.Zahl(l, 0, n) is not long satz) return null;
        var datenbank = Leserhilfen.Text(l, 1, n, 512);
        if (datenbank == null || datenbank.Length == 0) return null;
        var typ = Leserhilfen.Text(l, 2, n, 64);
        var beginn = Leserhilfen.Datum(l, 3, n);
        var groesse = Leserhilfen.Zahl(l, 4, n);
        var nurKopie = Leserhilfen.Zahl(l, 5, n) is { } kopie && kopie != 0;
        var eigenschaften = new Dictionary<string, string>(8, StringComparer.Ordinal) { ["backup_set_id"] = satz.ToString(CultureInfo.InvariantCulture), ["kopie"] = nurKopie ? "1" : "0" };
        if (typ != null) eigenschaften["typ"] = typ;
        if (beginn != null) eigenschaften["beginn"] = beginn;
        if (groesse is long g) eigenschaften["groesse"] = g.ToString(CultureInfo.InvariantCulture);
        if (Leserhilfen.Zahl(l, 6, n) is long position) eigenschaften["position"] = position.ToString(CultureInfo.InvariantCulture);
        if (Leserhilfen.Zahl(l, 7, n) is long medien) eigenschaften["media_set_id"] = medien.ToString(CultureInfo.InvariantCulture);
        if (Leserhilfen.TextGekuerzt(l, 8, n, 256, true) is { Length: > 0 } datei) eigenschaften["datei"] = datei;
        var art = ArtName(typ);
        var bezeichnung = datenbank + " – " + art + (beginn == null ? string.Empty : " – " + beginn);
        // Yields "x MB", "nur Kopie", "x MB, nur Kopie" or an empty text. Concatenating with a
        // null size part gives "", so Length is safe, and an empty text becomes a null detail.
        var speicher = (groesse is { } g2 ? Dialoge.MegabyteText(g2 / 1024) + " MB" : null)
            + (nurKopie ? (groesse is null ? string.Empty : ", ") + "nur Kopie" : string.Empty);
        return new Knoten(Sicherungseintrag, "adm/backuphistory/" + satz.ToString(CultureInfo.InvariantCulture),
            bezeichnung, new Objektname(datenbank), false, speicher.Length == 0 ? null : speicher, eigenschaften);
    }
}
