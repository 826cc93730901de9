using System.Globalization;
using System.Text;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Die Dialogseite der Berechtigungen an sicherungsfaehigen Elementen (SQL Server). Sie zeigt die
/// einem Prinzipal auf Server- oder Datenbankebene vergebenen Rechte als Raster und bietet die
/// eingebauten Rechte der erlaubten Klassen zur Auswahl an. Aus den geaenderten Zeilen entstehen
/// GRANT-, REVOKE- und DENY-Anweisungen.
/// </summary>
internal static class SicherheitBerechtigungen
{
    /// <summary>Die Kennung der Seite.</summary>
    internal const string Seitenkennung = "sicherungsfaehige";

    private const int ZKlasse = 0;
    private const int ZElement = 1;
    private const int ZRecht = 2;
    private const int ZErteilen = 3;
    private const int ZMit = 4;
    private const int ZVerweigern = 5;

    /// <summary>Die Spalten des Rasters der vergebenen Rechte.</summary>
    internal static readonly string[] Koepfe = { "Klasse", "Element", "Recht", "Erteilen", "Mit Erteilung", "Verweigern" };

    /// <summary>Die Spalten der vom Server gemeldeten Liste der moeglichen Rechte.</summary>
    internal static readonly string[] RechteKoepfe = { "Klasse", "Recht" };

    /// <summary>Die Klassen auf Serverebene.</summary>
    private static readonly string[] ServerKlassen = { "SERVER", "LOGIN", "SERVER ROLE", "ENDPOINT" };

    /// <summary>Die Klassen auf Datenbankebene.</summary>
    private static readonly string[] DatenbankKlassen = { "DATABASE", "SCHEMA", "OBJECT", "USER", "ROLE", "TYPE" };

    /// <summary>Die Obergrenze der Laenge einer Klassen- oder Rechtebezeichnung.</summary>
    private const int MaxRecht = 64;

    /// <summary>Meldet die Felder der Seite an.</summary>
    internal static Dialoge.Spezifikation Erweitere(Dialoge.Spezifikation spez)
        => spez.Seite(Seitenkennung,
            ("berechtigungen", Feldart.Text),             // Die vergebenen Rechte
            ("moegliche_rechte", Feldart.Text),           // Die je Klasse moeglichen Rechte
            ("nicht_angezeigt", Feldart.Nurlesen),
            ("spaltenrechte", Feldart.Nurlesen));

    /// <summary>
    /// Die Seite: das Raster der vergebenen Rechte des Prinzipals (leer ohne Prinzipal), die Liste
    /// der moeglichen Rechte und die Zaehlhinweise. Ohne die Faehigkeit bleiben beide Raster leer
    /// und die Berechtigungen nur lesbar.
    /// </summary>
    internal static async ValueTask<Dialogseite> SeiteAsync(Sitzungskontext k, bool server, string? db,
        string? prinzipal, CancellationToken ct)
    {
        List<IReadOnlyList<string>> moeglich = [];
        List<IReadOnlyList<string>> zeilen = [];
        int unbekannt = 0, mehrere = 0, spalten = 0;
        bool erlaubt = k.Faehigkeiten.Hat(Faehigkeit.Berechtigungen);
        if (erlaubt)
        {
            moeglich = await MoeglicheRechteAsync(k, server ? ServerKlassen : DatenbankKlassen, ct).ConfigureAwait(false);
            // Without a principal, only the list of possible rights is loaded, and the grid and
            // all counts stay empty or zero.
            if (prinzipal is not null)
                (zeilen, unbekannt, mehrere, spalten) = await VorhandeneAsync(k, server, db, prinzipal, ct).ConfigureAwait(false);
        }
        // Both text values are built from the same rows that are passed as the raster, so the
        // current value and the origin start out identical.
        string rechteText = Dialogfeld.RasterText(zeilen);
        string moeglichText = Dialogfeld.RasterText(moeglich);
        return new Dialogseite(Seitenkennung, "Sicherungsfähige Elemente",
        [
            new Dialogfeld("berechtigungen", "Berechtigungen", Feldart.Text,
                rechteText, rechteText, null, null, null, false, !erlaubt,
                erlaubt ? null : "Der Server unterstützt Berechtigungen nicht",
                Koepfe, zeilen),
            // Die Liste ist nur zum Nachschlagen und bleibt schreibgeschuetzt.
            new Dialogfeld("moegliche_rechte", "Mögliche Rechte", Feldart.Text,
                moeglichText, moeglichText, null, null, null, false, true,
                "Nur zur Auswahl", RechteKoepfe, moeglich),
            Dialoge.Lesen("nicht_angezeigt", "Nicht angezeigt", Nichtangezeigt(unbekannt, mehrere)),
            Dialoge.Lesen("spaltenrechte", "Rechte auf Spalten (nicht angezeigt)", spalten.ToString(CultureInfo.InvariantCulture)),
        ]);
    }

    /// <summary>Der Hinweis auf nicht angezeigte Rechte: je ein Satz fuer Rechte auf unbekannten
    /// Elementen und fuer Rechte mit mehreren Erteilern; leer, wenn beides entfaellt.</summary>
    private static string? Nichtangezeigt(int unbekannt, int mehrere)
    {
        StringBuilder text = new();
        if (unbekannt > 0)
            text.Append(unbekannt.ToString(CultureInfo.InvariantCulture))
                .Append(" Berechtigung(en) auf Elemente, die der Dialog nicht kennt (Spalten, Zertifikate, ")
                .Append("Assemblies …), werden nicht angezeigt und nicht geändert.");
        if (mehrere > 0)
            text.Append(text.Length == 0 ? string.Empty : " ")
                .Append(mehrere.ToString(CultureInfo.InvariantCulture))
                .Append(" Berechtigung(en) mit mehreren Erteilern werden nicht angezeigt und nicht geändert ")
                .Append("(sie lassen sich im Raster nur halb entziehen).");
        // When neither count is above zero the result is null, not an empty string.
        return text.Length == 0 ? null : text.ToString();
    }

    /// <summary>Die vom Server gemeldeten eingebauten Rechte der genannten Klassen; bei einem
    /// Datenbankfehler bleibt die Liste leer.</summary>
    private static async ValueTask<List<IReadOnlyList<string>>> MoeglicheRechteAsync(Sitzungskontext k, string[] klassen, CancellationToken ct)
    {
        List<IReadOnlyList<string>> liste = [];
        StringBuilder namen = new();
        foreach (string klasse in klassen)
            namen.Append(namen.Length == 0 ? string.Empty : ", ").Append(TsqlText.Literal(klasse));
        try
        {
            foreach (var z in await Skripte.LiesServerAsync(k.Verbindung,
                $"SELECT class_desc, permission_name FROM sys.fn_builtin_permissions(DEFAULT) WHERE class_desc IN ({namen}) " +
                "ORDER BY class_desc, permission_name", ct).ConfigureAwait(false))
            {
                // Rows whose class or right is empty or null are skipped, so the list holds only
                // complete pairs.
                string? klasse = Skripte.Text(Dialoge.Zelle(z, 0), MaxRecht);
                if (klasse is { Length: > 0 } && Skripte.Text(Dialoge.Zelle(z, 1), MaxRecht) is { Length: > 0 } recht)
                    liste.Add([klasse, recht]);
            }
        }
        catch (System.Data.Common.DbException)
        {
            // After a database error the page shows an empty list and no error, and any rows
            // already collected are dropped.
            liste.Clear();
        }
        return liste;
    }

    /// <summary>Die vorhandenen Berechtigungen des Prinzipals auf Server- oder Datenbankebene, je
    /// Klasse, Element und Recht eine Zeile mit den Haken. Gezaehlt statt angezeigt werden Rechte
    /// auf unbekannten Elementen, Rechte mit mehreren Erteilern und Rechte auf Spalten.</summary>
    private static async ValueTask<(List<IReadOnlyList<string>> Zeilen, int Unbekannt, int Mehrere, int Spalten)> VorhandeneAsync(
        Sitzungskontext k, bool server, string? db, string prinzipal, CancellationToken ct)
    {
        var zeilen = server
            ? await Skripte.LiesServerAsync(k.Verbindung,
                "SELECT p.class, p.minor_id, p.permission_name, p.state, "
                + "CASE WHEN p.class = 101 THEN (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(sp.name) END FROM sys.server_principals AS sp WHERE sp.principal_id = p.major_id) END, "
                + "CASE WHEN p.class = 101 THEN (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(sp.type) END FROM sys.server_principals AS sp WHERE sp.principal_id = p.major_id) END, "
                + "CASE WHEN p.class = 105 THEN (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(e.name) END FROM sys.endpoints AS e WHERE e.endpoint_id = p.major_id) END, "
                + "p.grantor_principal_id "
                + "FROM sys.server_permissions AS p "
                + "WHERE p.grantee_principal_id IN (SELECT g.principal_id FROM sys.server_principals AS g WHERE g.name = "
                + TsqlText.Literal(prinzipal) + ")", ct).ConfigureAwait(false)
            : await Skripte.LiesAsync(k.Verbindung, db!,
                "SELECT p.class, p.minor_id, p.permission_name, p.state, "
                + "CASE p.class WHEN 3 THEN (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(s.name) END FROM " + TsqlText.Klammer(db!) + ".sys.schemas AS s WHERE s.schema_id = p.major_id) "
                + "WHEN 1 THEN (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(s.name) END FROM " + TsqlText.Klammer(db!) + ".sys.objects AS o JOIN " + TsqlText.Klammer(db!) + ".sys.schemas AS s ON s.schema_id = o.schema_id WHERE o.object_id = p.major_id) "
                + "WHEN 6 THEN (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(s.name) END FROM " + TsqlText.Klammer(db!) + ".sys.types AS t JOIN " + TsqlText.Klammer(db!) + ".sys.schemas AS s ON s.schema_id = t.schema_id WHERE t.user_type_id = p.major_id) END, "
                + "CASE p.class WHEN 1 THEN (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(o.name) END FROM " + TsqlText.Klammer(db!) + ".sys.objects AS o WHERE o.object_id = p.major_id) "
                + "WHEN 6 THEN (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(t.name) END FROM " + TsqlText.Klammer(db!) + ".sys.types AS t WHERE t.user_type_id = p.major_id) "
                + "WHEN 4 THEN (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(dp.name) END FROM " + TsqlText.Klammer(db!) + ".sys.database_principals AS dp WHERE dp.principal_id = p.major_id) END, "
                + "CASE WHEN p.class = 4 THEN (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(dp.type) END FROM " + TsqlText.Klammer(db!) + ".sys.database_principals AS dp WHERE dp.principal_id = p.major_id) END, "
                + "p.grantor_principal_id "
                + "FROM " + TsqlText.Klammer(db!) + ".sys.database_permissions AS p "
                + "WHERE p.grantee_principal_id IN (SELECT g.principal_id FROM " + TsqlText.Klammer(db!) + ".sys.database_principals AS g WHERE g.name = "
                + TsqlText.Literal(prinzipal) + ")", ct).ConfigureAwait(false);
        List<(string Klasse, string Element, string Recht)> schluessel = [];
        Dictionary<(string Klasse, string Element, string Recht), Flags> flags = [];
        int unbekannt = 0, spalten = 0;
        // Die Erteiler je Eintrag: ein Recht mit mehreren Erteilern wird nicht angezeigt.
        Dictionary<(string Klasse, string Element, string Recht), HashSet<long>> erteiler = [];
        foreach (var z in zeilen)
        {
            if (!server)
            {
                // Rechte auf einzelnen Spalten (Klasse 1 mit minor_id) werden nur gezaehlt.
                if (Skripte.Zahl(Dialoge.Zelle(z, 0)) == 1 && Skripte.Zahl(Dialoge.Zelle(z, 1)) is not (null or 0))
                    spalten++;
            }
            var ziel = server ? ServerElement(z) : DatenbankElement(z);
            string? recht = Skripte.Text(Dialoge.Zelle(z, 2), MaxRecht);
            // The state code is trimmed because the column may carry padding. G means granted, W
            // means granted with grant option, and D means denied. Any other value sends the row
            // to the unknown count.
            string code = Skripte.Text(Dialoge.Zelle(z, 3), 4)?.Trim() ?? string.Empty;
            // Rights missing from the fixed Rechteliste are counted as unknown, even when the
            // server reports them. This keeps every displayed row valid for LiesZeilen when the
            // grid comes back.
            if (ziel.Klasse is null || ziel.Element is null || recht is null
                || !Rechteliste.Bekannt(ziel.Klasse, recht) || code is not ("G" or "W" or "D"))
            {
                unbekannt++;
                continue;
            }
            var ziels = (ziel.Klasse, ziel.Element, recht);
            if (!flags.TryGetValue(ziels, out var f))
            {
                flags[ziels] = f = new Flags();
                schluessel.Add(ziels);
                erteiler[ziels] = [];
            }
            // A missing grantor id is recorded as 0. Two entries without a grantor therefore count
            // as one grantor, while 0 next to a real id counts as two.
            erteiler[ziels].Add(Skripte.Zahl(Dialoge.Zelle(z, 7)) ?? 0L);
            switch (code)
            {
                case "G":
                    // Several server rows with the same key merge their hooks here. A G row and a
                    // W row together still set Mit.
                    f.Erteilt = true;
                    break;
                case "W":
                    f.Erteilt = true;
                    f.Mit = true;
                    break;
                default:
                    f.Verweigert = true;
                    break;
            }
        }
        // Mehrere Erteiler eines Rechts: die Haken der Zeile waeren nicht eindeutig, die Zeile zaehlt nur.
        int mehrere = schluessel.RemoveAll(x => erteiler[x].Count > 1);
        // Die Reihenfolge folgt der festen Klassenliste, dann Element und Recht.
        string[] klassen = server ? ServerKlassen : DatenbankKlassen;
        // Rows are ordered by their position in the fixed class list, then ordinally by element
        // and by right. Array.IndexOf never returns -1 here, because every class comes from
        // ServerElement or DatenbankElement.
        schluessel.Sort((a, b) =>
        {
            int c = Array.IndexOf(klassen, a.Klasse).CompareTo(Array.IndexOf(klassen, b.Klasse));
            c = c != 0 ? c : string.CompareOrdinal(a.Element, b.Element);
            return c == 0 ? string.CompareOrdinal(a.Recht, b.Recht) : c;
        });
        List<IReadOnlyList<string>> ergebnis = new(schluessel.Count);
        foreach (var (klasse_, element, recht) in schluessel)
        {
            var f = flags[(klasse_, element, recht)];
            ergebnis.Add([klasse_, element, recht,
                f.Erteilt ? "1" : "0", f.Mit ? "1" : "0", f.Verweigert ? "1" : "0"]);
        }
        return (ergebnis, unbekannt, mehrere, spalten);
    }

    /// <summary>Das Zielelement einer Serverberechtigungszeile (<c>class</c>, <c>minor_id</c>,
    /// Name und Art des Prinzipals, Name des Endpunkts); nicht anzeigbare Zeilen liefern
    /// <c>(null, null)</c>.</summary>
    private static (string? Klasse, string? Element) ServerElement(object[] r)
    {
        long? c = Skripte.Zahl(Dialoge.Zelle(r, 0));
        long? minor = Skripte.Zahl(Dialoge.Zelle(r, 1));
        // A null minor_id also fails this test, because a lifted comparison of null with 0 is
        // true, so such rows are treated as not displayable, just like rows with a real minor_id.
        if (minor != 0 || c is null)
            return (null, null);
        switch (c)
        {
            case 100:                                                 // SERVER
                return ("SERVER", string.Empty);
            // Class 101 covers both logins and server roles. The principal type R selects SERVER
            // ROLE, and any other type, including null, gives LOGIN.
            case 101:                                                 // LOGIN:: oder SERVER ROLE::
                string? name = Skripte.Text(Dialoge.Zelle(r, 4), 512);
                return name is not { Length: > 0 }
                    ? (null, null)
                    : ((Skripte.Text(Dialoge.Zelle(r, 5), 4)?.Trim() == "R" ? "SERVER ROLE" : "LOGIN"),
                       TsqlText.Klammer(name));
            case 105:                                                 // ENDPOINT::
                string? endpunkt = Skripte.Text(Dialoge.Zelle(r, 6), 512);
                // An endpoint whose name cannot be resolved uniquely is not displayable.
                return endpunkt is not { Length: > 0 } ? (null, null) : ("ENDPOINT", TsqlText.Klammer(endpunkt));
            default:                                                  // nicht anzeigbar
                return (null, null);
        }
    }

    /// <summary>Das Zielelement einer Datenbankberechtigungszeile (<c>class</c>, <c>minor_id</c>,
    /// Schema, Name, Art des Prinzipals); unbekannte Klassen, Spalten und Anwendungsrollen liefern
    /// <c>(null, null)</c>.</summary>
    private static (string? Klasse, string? Element) DatenbankElement(object[] r)
    {
        long? klasse = Skripte.Zahl(Dialoge.Zelle(r, 0));
        // This uses the same lifted comparison as the server path. A null or non-zero minor_id
        // gives (null, null), so column permissions end up in the unknown count as well as in the
        // column count.
        if (Skripte.Zahl(Dialoge.Zelle(r, 1)) != 0)
            return (null, null);                                      // nicht anzeigbar
        string? schema = Skripte.Text(Dialoge.Zelle(r, 4), 512);
        string? name = Skripte.Text(Dialoge.Zelle(r, 5), 512);
        switch (klasse)
        {
            case 0:                                                   // DATABASE
                return ("DATABASE", string.Empty);
            case 3:
                return schema is not { Length: > 0 } ? (null, null) : ("SCHEMA", TsqlText.Klammer(schema));
            case 1:
                return schema is not { Length: > 0 } || name is not { Length: > 0 } ? (null, null)
                    : ("OBJECT", TsqlText.Klammer(schema) + "." + TsqlText.Klammer(name));
            case 6:                                                   // Nutzertyp: Schema und Typ
                return schema is not { Length: > 0 } || name is not { Length: > 0 } ? (null, null)
                    : ("TYPE", TsqlText.Klammer(schema) + "." + TsqlText.Klammer(name));
            case 4:
                // Rolle ergibt ROLE, Anwendungsrolle ist nicht anzeigbar, sonst USER.
                string? prinzipart = Skripte.Text(Dialoge.Zelle(r, 6), 4)?.Trim();
                // An application role (type A) is not displayable. R gives ROLE, and any other
                // type, including null, gives USER.
                return name is not { Length: > 0 } || prinzipart == "A" ? (null, null)
                    : (prinzipart == "R" ? "ROLE" : "USER", TsqlText.Klammer(name));
            default:
                return (null, null);
        }
    }

    /// <summary>Zerlegt eine durch Punkte getrennte Elementangabe in ihre Namensglieder, je Glied
    /// in eckigen Klammern (<c>]]</c> fuer <c>]</c>) oder als einfacher Bezeichner; <c>null</c> bei
    /// falscher Form, leerem oder zu langem Glied (ueber 128 Zeichen) oder Steuerzeichen.</summary>
    internal static List<string>? Teile(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        text = text.Trim();
        List<string> teile = new(2);
        int z = 0;
        while (true)
        {
            StringBuilder teil = new();
            // A bracketed part runs until a single closing bracket. Inside it, ]] stands for one
            // ]; for example "[a]]b].c" gives the parts a]b and c.
            if (z < text.Length && text[z] == '[')
            {
                z++;
                bool geschlossen = false;
                while (z < text.Length)
                {
                    if (text[z] == ']')
                    {
                        if (z + 1 < text.Length && text[z + 1] == ']')
                        {
                            teil.Append(']');
                            z += 2;
                        }
                        else
                        {
                            geschlossen = true;
                            z++;
                            break;
                        }
                    }
                    else
                    {
                        teil.Append(text[z]);
                        z++;
                    }
                }
                // A part opened with [ but never closed makes the whole input invalid.
                if (!geschlossen)
                    return null;
            }
            else
            {
                // An unbracketed part takes only letters, digits, #, $, @ and _. Any other
                // character ends the part, so "a b" stops at the space and then fails the dot
                // check.
                while (z < text.Length
                       && (char.IsLetterOrDigit(text[z]) || text[z] is '#' or '$' or '@' or '_'))
                {
                    teil.Append(text[z]);
                    z++;
                }
            }
            // An empty part is rejected. This catches "a..b", a trailing dot, or a first character
            // that is not allowed. The limit of 128 is the length of a sysname.
            if (teil.Length > 128 || teil.Length == 0)
                return null;
            // Control characters are rejected even inside brackets, where any other character is
            // accepted.
            if (teil.ToString() is string s)
                foreach (char c in s)
                    if (char.IsControl(c))
                        return null;
            teile.Add(teil.ToString());
            if (z == text.Length)
                return teile;
            // After each part, only the end of the text or a dot may follow.
            if (text[z] != '.')
                return null;
            z++;
        }
    }

    /// <summary>Der Feldfehler des Rasters der Berechtigungen.</summary>
    private static ArgumentException Fehler(string text)
        => Dialoge.Feldfehler("berechtigungen", text);

    /// <summary>
    /// Die Anweisungen: je geaenderter Zeile des Rasters die Anweisung vom alten zum neuen Zustand,
    /// je entfernter Zeile das Entziehen des Rechts.
    /// </summary>
    internal static void Anweisungen(Sitzungskontext k, Dialoge.Felder felder, bool server, string? db,
        string prinzipalName, Sicherheit.Skriptbau b)
    {
        Dialogfeld? feld = felder.Hole(Seitenkennung, "berechtigungen");
        // Nothing is checked and no capability is required unless the grid changed. An untouched
        // page therefore never throws.
        if (feld is null || !Sicherheit.RasterGeaendert(feld))
            return;
        // The capability is only demanded once a change is present, and it is demanded before any
        // rows are parsed.
        Sicherheit.Verlange(k, Faehigkeit.Berechtigungen);
        string[] klassen = server ? ServerKlassen : DatenbankKlassen;
        List<Zeile> nachher = LiesZeilen(feld, ursprung: false, klassen);
        Dictionary<string, Zeile> alt = new(StringComparer.Ordinal);
        List<Zeile> vorher = LiesZeilen(feld, ursprung: true, klassen);
        foreach (var z in vorher)
            alt[z.Schluessel] = z;
        string prinzipal = TsqlText.Klammer(prinzipalName);
        // The column count comes from the read-only display field. An empty value or "0" means no
        // warning about column rights is added.
        bool spalten = felder.Hole(Seitenkennung, "spaltenrechte") is { Wert: { Length: > 0 } s } && s != "0";
        HashSet<string> erledigt = new(StringComparer.Ordinal);
        foreach (var z in nachher)
        {
            erledigt.Add(z.Schluessel);
            var frueher = alt.GetValueOrDefault(z.Schluessel);
            // Rows that are new, or whose hooks changed, produce a statement. When frueher is
            // null, the change is measured from Nichts.
            if (frueher is null || frueher.Erteilen != z.Erteilen
                || frueher.Mit != z.Mit || frueher.Verweigern != z.Verweigern)
            {
                // The old state is read without checks because it comes from the grid's origin.
                // Only the new state is validated strictly, and a bad hook value there throws
                // before any statement is written.
                Zustand von = frueher is null ? Zustand.Nichts : ZustandVon(frueher, false);
                Zustand zu = ZustandVon(z, true);
                Setze(k, z, von, zu, prinzipal, db, spalten, b);
            }
        }
        // Entfernte Zeilen: das Recht wird entzogen.
        foreach (var z in vorher)
        {
            // A row present in the origin but absent from the current grid is taken back to
            // Nichts. The resulting statement is a REVOKE, with CASCADE when the right was held
            // with grant option.
            if (!erledigt.Contains(z.Schluessel))
                Setze(k, z, ZustandVon(z, false), Zustand.Nichts, prinzipal, db, spalten, b);
        }
    }

    /// <summary>Ob der Wechsel Rechte einschraenkt: Verweigern, Entziehen eines nicht verweigerten
    /// Rechts oder Wegfall der Erteilungsoption.</summary>
    private static bool Schraenkt(Zustand vorher, Zustand nachher)
    {
        if (nachher == Zustand.Verweigert)
            return true;
        // && binds tighter than ||. Lifting a denial (Verweigert to Nichts) therefore does not
        // count as restricting, while every other drop to Nichts does.
        return nachher == Zustand.Nichts && vorher != Zustand.Verweigert
            || nachher == Zustand.Erteilt && vorher == Zustand.MitErteilung;
    }

    /// <summary>Schreibt die Anweisung fuer den Wechsel einer Zeile vom alten zum neuen Zustand;
    /// Verweigern verlangt die eigene Faehigkeit.</summary>
    private static void Setze(Sitzungskontext k, Zeile z, Zustand vorher, Zustand nachher,
        string prinzipal, string? db, bool spalten, Sicherheit.Skriptbau b)
    {
        if (vorher == nachher)
            return;                                            // keine Änderung
        // DENY needs a capability of its own on top of Berechtigungen. The check runs before
        // the statement is built, so a refused DENY writes nothing.
        if (nachher == Zustand.Verweigert)
            Sicherheit.Verlange(k, Faehigkeit.Verweigern);
        // SERVER and DATABASE permissions take no ON clause. Every other class is written as
        // Klasse::Element, for example OBJECT::[dbo].[T].
        string ziel = z.Klasse is "SERVER" or "DATABASE" ? string.Empty : " ON " + z.Klasse + "::" + z.Element;
        // From Verweigert to Erteilt or MitErteilung, a plain GRANT is issued, and on SQL Server a
        // GRANT replaces an existing DENY. From Verweigert to Nichts, the default arm issues
        // REVOKE, which removes the DENY.
        string anweisung = nachher switch
        {
            Zustand.Verweigert => $"DENY {z.Recht}{ziel} TO {prinzipal}"
                + (vorher == Zustand.MitErteilung ? " CASCADE" : string.Empty),
            Zustand.MitErteilung => $"GRANT {z.Recht}{ziel} TO {prinzipal} WITH GRANT OPTION",
            Zustand.Erteilt => vorher == Zustand.MitErteilung
                ? $"REVOKE GRANT OPTION FOR {z.Recht}{ziel} FROM {prinzipal} CASCADE"
                : $"GRANT {z.Recht}{ziel} TO {prinzipal}",
            _ => $"REVOKE {z.Recht}{ziel} FROM {prinzipal}"
                + (vorher == Zustand.MitErteilung ? " CASCADE" : string.Empty),
        };
        if (db is not null)
            b.InDatenbank(db);
        else
            b.AufServerebene();
        // Only restricting changes are placed in the Einschraenkend phase; all others go into
        // the normal phase.
        b.Anweisung(anweisung, Schraenkt(vorher, nachher) ? Skriptphase.Einschraenkend : Skriptphase.Erweiternd);
        // Rechte auf Spalten zeigt der Dialog nicht; ein Recht auf Tabellenebene ersetzt sie.
        if (spalten && z.Klasse == "OBJECT")
            b.Hinweise.Add($"Auf {z.Element} können Spaltenrechte liegen, die der Dialog nicht zeigt: {z.Recht} auf Tabellenebene löscht die Spaltenrechte {z.Recht} dieses Objekts.");
    }

    /// <summary>Liest die Zeilen des Rasters (aktuell oder im Ursprung) und prueft Klasse, Element,
    /// Recht und doppelte Eintraege.</summary>
    private static List<Zeile> LiesZeilen(Dialogfeld feld, bool ursprung, string[] klassen)
    {
        List<Zeile> liste = [];
        HashSet<string> ziele = new(StringComparer.Ordinal);
        int gaben = 0;
        foreach (var z in Sicherheit.Zeilen(feld, Koepfe.Length, ursprung))
        {
            gaben++;
            string nummer = gaben.ToString(CultureInfo.InvariantCulture);
            string klasse = z[0] ?? string.Empty;
            // A class from the other level is rejected, for example LOGIN on the database page.
            if (System.Array.IndexOf(klassen, klasse) < 0)
                throw Fehler($"kennt in Zeile {nummer} die Klasse \"{Dialoge.Kuerze(klasse)}\" auf dieser Ebene nicht (erlaubt: {string.Join(", ", klassen)}).");
            string element;
            if (klasse == "SERVER" || klasse == "DATABASE")
            {
                if (!string.IsNullOrEmpty(z[1]))
                    throw Fehler($"nennt in Zeile {nummer} ein Element für die Klasse {klasse}; sie hat keins.");
                element = string.Empty;
            }
            else
            {
                bool tief = klasse == "OBJECT" || klasse == "TYPE";
                // OBJECT and TYPE need exactly the parts schema and name. The other classes with
                // an element need exactly one part.
                int erwartet = tief ? 2 : 1;
                List<string>? teils = SicherheitBerechtigungen.Teile(z[1]);
                if (teils is null || teils.Count != erwartet)
                    throw Fehler($"braucht in Zeile {nummer} für die Klasse {klasse} ein Element der Form " +
                        (tief ? "[schema].[name]" : "[name]") + " (Namen bis 128 Zeichen, ] als ]]).");
                // The element is rebuilt from its parsed parts through TsqlText.Klammer.
                // Differently written inputs such as dbo.T and [dbo].[T] then produce the same
                // key, and the key matches the form read from the server.
                element = string.Join('.', teils.Select(TsqlText.Klammer));
            }
            string recht = z[2];
            // Gueltig checks the form of the right, and Bekannt then checks it against the class.
            // Both must pass before the right is placed inside statement text.
            if (!Rechteliste.Gueltig(recht))
                throw Fehler($"nennt in Zeile {nummer} ein Recht, das nicht aus Grossbuchstaben und einzelnen Leerzeichen besteht (höchstens {MaxRecht.ToString(CultureInfo.InvariantCulture)} Zeichen, ohne Wörter wie TO, ON, FROM, GRANT).");
            if (!Rechteliste.Bekannt(klasse, recht))
                throw Fehler($"nennt in Zeile {nummer} das Recht \"{Dialoge.Kuerze(recht)}\", das es für die Klasse {klasse} nicht gibt (feste Liste der eingebauten Rechte).");
            Zeile zeile = new(klasse, element, recht, z[3] ?? string.Empty, z[4] ?? string.Empty, z[5] ?? string.Empty);
            // Duplicates are detected on the normalized key, so two spellings of the same element
            // count as the same entry.
            if (!ziele.Add(zeile.Schluessel))
                throw Fehler($"nennt in Zeile {nummer} das Recht {recht} für {klasse} {Dialoge.Kuerze(element)} ein zweites Mal.");
            liste.Add(zeile);
        }
        return liste;
    }

    /// <summary>Der Zustand einer Zeile aus ihren Haken; streng prueft die Haken auf 0/1 und
    /// erlaubte Kombinationen.</summary>
    private static Zustand ZustandVon(Zeile z, bool streng)
    {
        if (streng)
        {
            // Each hook must be exactly "0" or "1". An empty cell, which becomes "" in LiesZeilen,
            // is therefore rejected in strict mode.
            foreach (string haken in new[] { z.Erteilen, z.Mit, z.Verweigern })
                if (haken is not ("0" or "1"))
                    throw Fehler($"erlaubt für die Haken in {z.Klasse} {Dialoge.Kuerze(z.Element)} {z.Recht} nur 0 oder 1.");
            // "Mit Erteilung" needs "Erteilen" as well. Deny may not be combined with either of
            // the other two hooks.
            if (z.Mit == "1" && z.Erteilen != "1")
                throw Fehler("setzt für " + z.Recht + " \"Mit Erteilung\" ohne \"Erteilen\".");
            if (z.Verweigern == "1" && (z.Erteilen == "1" || z.Mit == "1"))
                throw Fehler("setzt für " + z.Recht + " \"Verweigern\" zugleich mit \"Erteilen\".");
        }
        // Outside strict mode the hooks are ranked: deny first, then grant option, then grant. A
        // server entry carrying both D and G therefore reads as Verweigert.
        return z.Verweigern == "1" ? Zustand.Verweigert
            : z.Mit == "1" ? Zustand.MitErteilung
            : z.Erteilen == "1" ? Zustand.Erteilt
            : Zustand.Nichts;
    }

    /// <summary>Die gesammelten Haken eines Eintrags beim Lesen der vorhandenen Rechte.</summary>
    private sealed class Flags
    {
        internal bool Erteilt, Mit, Verweigert;
    }

    /// <summary>Der Zustand eines Rechts.</summary>
    private enum Zustand
    {
        /// <summary>Nicht vergeben.</summary>
        Nichts,

        /// <summary>Erteilt (GRANT).</summary>
        Erteilt,

        /// <summary>Erteilt mit Erteilungsoption (GRANT … WITH GRANT OPTION).</summary>
        MitErteilung,

        /// <summary>Verweigert (DENY).</summary>
        Verweigert,
    }

    /// <summary>Eine Zeile des Rasters der Berechtigungen.</summary>
    private sealed record Zeile(string Klasse, string Element, string Recht, string Erteilen, string Mit, string Verweigern)
    {
        /// <summary>Der Schluessel aus Klasse, Element und Recht.</summary>
        internal string Schluessel => Klasse + "\u0001" + Element + "\u0001" + Recht;
    }
}
