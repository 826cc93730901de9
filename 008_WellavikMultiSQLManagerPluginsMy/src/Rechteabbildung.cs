using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Die Modellnamen der Berechtigungen auf die Rechte von MySQL und MariaDB (GRANT/REVOKE): eine reine Schicht ohne Server.
/// </summary>
/// <remarks>
/// MySQL kennt für diese Abbildung die Server-, die Datenbank- und die Objektebene.
/// </remarks>
internal static class Rechteabbildung
{
    /// <summary>Die Rechtsebenen: Server, Datenbank und Objekt.</summary>
    internal static readonly string[] Klassen = ["SERVER", "DATABASE", "OBJECT"];

    /// <summary>Wörter, die in einem Recht nicht vorkommen dürfen.</summary>
    private static readonly string[] Sperrwoerter = ["TO", "ON", "FROM", "AS", "WITH", "FOR", "OPTION", "CASCADE",
        "GRANT", "DENY", "REVOKE", "PRIVILEGES", "PUBLIC", "IDENTIFIED", "BY", "USAGE", "PROXY", "ROLE"];

    /// <summary>Der Eintrag einer Modellgruppe: ihre Modellnamen, das MySQL-Recht und ob es nur MariaDB kennt.</summary>
    private readonly record struct Eintrag(string[] Modell, string MySql, bool NurMariaDb = false);

    /// <summary>
    /// Die Objektart auf ihre Rechtsebene: Server, Datenbank, sonst Objekt.
    /// </summary>
    internal static string Klasse(Myobjektart art) => art switch
    {
        Myobjektart.Server => "SERVER",
        Myobjektart.Datenbank => "DATABASE",
        _ => "OBJECT",
    };

    /// <summary>
    /// Die Modellnamen aller Rechte einer Ebene, ohne Doppelte.
    /// </summary>
    internal static List<string> Rechte(string klasse, bool mariaDb)
    {
        var rechte = new List<string>();
        // Funktion is not listed. Its only entry, EXECUTE, also comes from Prozedur, so OBJECT
        // loses nothing. The order of this array sets the order of the result.
        foreach (var art in new[] { Myobjektart.Server, Myobjektart.Datenbank, Myobjektart.Tabelle, Myobjektart.Prozedur })
        {
            if (Klasse(art) != klasse) continue;
            // Entries marked as MariaDB-only are included only when mariaDb is true.
            foreach (var (modell, _, nurMariaDb) in Tabelle[art])
                if (!nurMariaDb || mariaDb)
                    foreach (var recht in modell) if (!rechte.Contains(recht)) rechte.Add(recht);
        }
        return rechte;
    }

    /// <summary>
    /// Ob ein Recht gültig ist: nicht leer, höchstens 64 Zeichen, Wörter aus A-Z mit je einem Leerzeichen dazwischen,
    /// nicht <c>ALL</c> und ohne Sperrwort.
    /// </summary>
    internal static bool Gueltig(string recht)
    {
        // Leading and trailing spaces are rejected here. The loop below rejects doubled spaces.
        if (string.IsNullOrEmpty(recht) || recht.Length > 64 || recht[0] == ' ' || recht[^1] == ' ') return false;
        var leerDavor = false;
        // leerDavor records that the previous character was a space, so CREATE  TABLE with two
        // spaces is invalid.
        foreach (var c in recht)
            if (c == ' ') { if (leerDavor) return false; leerDavor = true; }
            else { leerDavor = false; if (c is < 'A' or > 'Z') return false; }
        // ALL and every right starting with ALL followed by a space are rejected.
        if (recht == "ALL" || recht.StartsWith("ALL ", StringComparison.Ordinal)) return false;
        // Whole words are compared exactly, so GRANT OPTION fails on both words, while GRANTED
        // passes this check.
        foreach (var brocken in recht.Split(' ')) if (Array.IndexOf(Sperrwoerter, brocken) >= 0) return false;
        return true;
    }

    /// <summary>
    /// Ein Modellrecht auf das MySQL-Recht und die Modellgruppe — null, wo die Ebene es nicht trägt.
    /// </summary>
    internal static (string MySql, string[] Modell)? ZuMySql(Myobjektart art, string recht, bool mariaDb)
    {
        if (!Gueltig(recht)) return null;
        foreach (var (modell, schluessel, nurMariaDb) in Tabelle[art])
            if (nurMariaDb is false || mariaDb) if (Array.IndexOf(modell, recht) >= 0) return (schluessel, modell);
        return null;
    }

    /// <summary>
    /// Die vorhandenen MySQL-Rechte auf die Modellnamen ihrer Gruppen; dazu die Zahl der vorhandenen Rechte,
    /// die keiner Gruppe der Ebene entsprechen.
    /// </summary>
    internal static (List<string> ModellEinwand, int Überschuss) ZuModell(
        Myobjektart art, IReadOnlyCollection<string> vorhanden, bool mariaDb)
    {
        var ergebnis = new List<string>();
        var angebotene = 0;
        foreach (var (modell, schluessel, nurMariaDb) in Tabelle[art])
        {
            if (nurMariaDb && !mariaDb) continue;
            // Present rights are matched case-insensitively, so select matches SELECT.
            if (!Enthaelt(vorhanden, schluessel)) continue;
            angebotene++;
            ergebnis.AddRange(modell);
        }
        // The excess is the present count minus the matched entries. For example, on Tabelle with
        // SELECT, INSERT and TRIGGER it is 1. A right listed twice counts once as matched and once
        // as excess.
        return (ergebnis, vorhanden.Count - angebotene);
    }

    private static bool Enthaelt(IReadOnlyCollection<string> liste, string recht)
    {
        foreach (var eintrag in liste)
            if (string.Equals(eintrag, recht, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// ZuMySql, ZuModell and Rechte index this directly, so an object kind without an entry throws
    /// KeyNotFoundException.
    /// </summary>
    private static readonly FrozenDictionary<Myobjektart, Eintrag[]> Tabelle = new Dictionary<Myobjektart, Eintrag[]>
    {
        [Myobjektart.Server] =
        [
            new Eintrag(["CONNECT ANY DATABASE", "SELECT ALL USER SECURABLES"], "SELECT"),
            new Eintrag(["VIEW SERVER STATE"], "PROCESS"),
            new Eintrag(["VIEW ANY DATABASE"], "SHOW DATABASES"),
            new Eintrag(["SHUTDOWN"], "SHUTDOWN"),
            new Eintrag(["ALTER ANY CONNECTION"], "CONNECTION ADMIN", true),
        ],
        [Myobjektart.Datenbank] =
        [
            new Eintrag(["SELECT"], "SELECT"),
            new Eintrag(["INSERT"], "INSERT"),
            new Eintrag(["UPDATE"], "UPDATE"),
            new Eintrag(["DELETE"], "DELETE"),
            new Eintrag(["EXECUTE"], "EXECUTE"),
            new Eintrag(["REFERENCES"], "REFERENCES"),
            new Eintrag(["ALTER"], "ALTER"),
            new Eintrag(["VIEW DEFINITION"], "SHOW VIEW"),
            new Eintrag(["CREATE TABLE"], "CREATE"),
            new Eintrag(["CREATE VIEW"], "CREATE VIEW"),
            new Eintrag(["CREATE PROCEDURE", "CREATE FUNCTION"], "CREATE ROUTINE"),
        ],
        [Myobjektart.Tabelle] =
        [
            new Eintrag(["SELECT"], "SELECT"),
            new Eintrag(["INSERT"], "INSERT"),
            new Eintrag(["UPDATE"], "UPDATE"),
            new Eintrag(["DELETE"], "DELETE"),
            new Eintrag(["REFERENCES"], "REFERENCES"),
            new Eintrag(["ALTER"], "ALTER"),
            new Eintrag(["VIEW DEFINITION"], "SHOW VIEW"),
        ],
        [Myobjektart.Prozedur] =
        [
            new Eintrag(["EXECUTE"], "EXECUTE"),
        ],
        [Myobjektart.Funktion] =
        [
            new Eintrag(["EXECUTE"], "EXECUTE"),
        ]
    }.ToFrozenDictionary();

    /// <summary>Die Modellnamen der Serverrollen.</summary>
    internal static readonly string[] Serverrollen = ["sysadmin", "dbcreator", "securityadmin"];

    /// <summary>
    /// Je Serverrolle das MySQL-Recht, das sie trägt: sysadmin ALL PRIVILEGES, dbcreator CREATE,
    /// securityadmin CREATE USER; sonst null.
    /// </summary>
    internal static string? Merkmal(string serverrolle) => serverrolle switch
    {
        "sysadmin" => "ALL PRIVILEGES",
        "dbcreator" => "CREATE",
        "securityadmin" => "CREATE USER",
        _ => null,
    };

    /// <summary>
    /// Ob ein Recht gefährlich ist: auf Serverebene jedes außer VIEW ANY DATABASE, sonst jedes auf der Datenbank mysql.
    /// </summary>
    internal static bool Gefaehrlich(Myobjektart art, string recht, string datenbank) =>
        art == Myobjektart.Server ? recht != "VIEW ANY DATABASE" : string.Equals(datenbank, "mysql", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ob eine Serverrolle gefährlich ist: sysadmin, securityadmin und dbcreator.
    /// </summary>
    internal static bool GefaehrlicheServerrolle(string serverrolle) =>
        serverrolle is "sysadmin" or "securityadmin" or "dbcreator";
}
