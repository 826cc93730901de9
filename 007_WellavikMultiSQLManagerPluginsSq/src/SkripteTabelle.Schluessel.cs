using System.Text;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Das Skript einer Tabelle, ihrer Spalten und ihrer Schlüssel sowie der
/// Schablonen einer Tabelle und einer Sicht: die Schlüssel und
/// Fremdschlüssel.
/// </summary>
internal static partial class SkripteTabelle
{
    /// <summary>
    /// Ein Schlüssel (PRIMARY KEY oder UNIQUE) mit seinen Spalten.
    /// </summary>
    internal sealed class Schluessel
    {
        public bool Primaer;
        public bool Gruppiert;
        public string? Dateigruppe;
        public bool Partitioniert;
        public string Name = string.Empty;
        /// <summary>
        /// The defaults match the server's: locks allowed, no fill factor, no sequential key
        /// option.
        /// </summary>
        public Indexoptionen Optionen = new Indexoptionen(false, false, false, true, true, 0, null);
        public List<(string Spalte, bool Absteigend)> Spalten = new List<(string Spalte, bool Absteigend)>();
    }

    /// <summary>
    /// Die Optionen eines Schlüssels.
    /// </summary>
    internal sealed record Indexoptionen(
        bool Aufgefuellt,
        bool KeineNeuberechnung,
        bool DuplikateIgnorieren,
        bool ZeilenSperren,
        bool SeitenSperren,
        long Fuellfaktor,
        bool? SequenziellerSchluessel,
        string? Komprimierung = null)
    {
        /// <summary>
        /// Die Optionen in der Reihenfolge, in der ein CREATE INDEX sie
        /// schreibt.
        /// </summary>
        internal string Text(bool mitOnline, bool eindeutig = true)
        {
            string wert(bool an) => an ? "ON" : "OFF";
            var b = new StringBuilder(160);
            b.Append("PAD_INDEX = ").Append(wert(Aufgefuellt))
                .Append(", STATISTICS_NORECOMPUTE = ").Append(wert(KeineNeuberechnung));
            if (mitOnline)
                b.Append(", SORT_IN_TEMPDB = OFF");
            // IGNORE_DUP_KEY is valid only on a unique index, so callers pass false for others.
            if (eindeutig)
                b.Append(", IGNORE_DUP_KEY = ").Append(wert(DuplikateIgnorieren));
            if (mitOnline)
                b.Append(", DROP_EXISTING = OFF, ONLINE = OFF");
            b.Append(", ALLOW_ROW_LOCKS = ").Append(wert(ZeilenSperren))
                .Append(", ALLOW_PAGE_LOCKS = ").Append(wert(SeitenSperren));
            // Fill factor 0 means the server default and is left out; values outside 1 to 100 are
            // not written.
            if (Fuellfaktor is > 0 and <= 100)
                b.Append(", FILLFACTOR = ").Append(Fuellfaktor.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (SequenziellerSchluessel is { } sequenziell)
                b.Append(", OPTIMIZE_FOR_SEQUENTIAL_KEY = ").Append(wert(sequenziell));
            // Die Komprimierung steht mit am Index: es ist die, die der
            // Schlüssel bekommt.
            if (this.Komprimierung is { } verfahren)
                b.Append(", DATA_COMPRESSION = ").Append(verfahren);
            return b.ToString();
        }
    }

    /// <summary>
    /// PRIMARY KEY oder UNIQUE mit Art, Spalten und Optionen, ohne den
    /// führenden Namen: so geht er in CREATE und in ADD CONSTRAINT.
    /// </summary>
    internal static void SchluesselText(
        StringBuilder b,
        string art,
        bool gruppiert,
        IReadOnlyList<(string Spalte, bool Absteigend)> spalten,
        Indexoptionen optionen,
        string? dateigruppe)
    {
        b.Append(art).Append(gruppiert ? " CLUSTERED " : " NONCLUSTERED ").Append("\r\n")
            .Append('(').Append("\r\n");
        for (int i = 0; i < spalten.Count; i++)
            b.Append('\t').Append(TsqlText.Klammer(spalten[i].Spalte))
                .Append(spalten[i].Absteigend ? " DESC" : " ASC")
                .Append(i < spalten.Count - 1 ? "," : string.Empty)
                .Append("\r\n");
        // Text(false) leaves out SORT_IN_TEMPDB, DROP_EXISTING and ONLINE, which a constraint
        // inside CREATE or ADD cannot take.
        b.Append(")WITH (").Append(optionen.Text(false)).Append(')');
        if (dateigruppe is not null)
            b.Append(" ON ").Append(TsqlText.Klammer(dateigruppe));
    }

    /// <summary>
    /// Ein Schlüssel als eigene Anweisung ALTER TABLE ... ADD CONSTRAINT.
    /// </summary>
    internal static void SchluesselAnfuegen(
        StringBuilder b,
        string tabelle,
        string name,
        bool primaer,
        bool gruppiert,
        IReadOnlyList<(string Spalte, bool Absteigend)> spalten,
        Indexoptionen optionen,
        string? dateigruppe)
    {
        b.Append("ALTER TABLE ").Append(tabelle)
            .Append(" ADD  CONSTRAINT ").Append(TsqlText.Klammer(name)).Append(' ');
        SchluesselText(b, primaer ? "PRIMARY KEY" : "UNIQUE", gruppiert, spalten, optionen, dateigruppe);
        b.Append("\r\n").Append("GO\r\n");
    }
}
