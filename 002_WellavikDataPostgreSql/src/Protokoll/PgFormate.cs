namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Die bekannten Ergebnisformate je Anweisungsschlüssel. Über die Grenze von 1024 Schlüsseln
/// verwirft der Speicher den am längsten nicht benutzten.
/// </summary>
internal sealed class PgFormate
{
    public const int Hoechstens = 1024;

    private readonly Dictionary<string, LinkedListNode<Eintrag>> _nachSchluessel = new(StringComparer.Ordinal);
    private readonly LinkedList<Eintrag> _reihe = new();

    /// <summary>Ob Spalten der Art timetz im Textformat gelesen werden.</summary>
    public bool TimetzAlsText
    {
        get;
        set;
    }

    public int Anzahl => _nachSchluessel.Count;

    /// <summary>Die Ergebnisformate des Schlüssels in der Stellung der Spalten (sonst leer).</summary>
    public short[] Finde(string schluessel)
    {
        if (!_nachSchluessel.TryGetValue(schluessel, out LinkedListNode<Eintrag>? knoten))
        {
            return [];
        }

        // The front of the list is the most recently used entry, and eviction removes from the
        // back.
        if (!ReferenceEquals(_reihe.First, knoten))
        {
            _reihe.Remove(knoten);
            _reihe.AddFirst(knoten);
        }

        return knoten.Value.Formate;
    }

    /// <summary>
    /// Merkt die Beschreibung des Schlüssels. Steht derselbe Schlüssel schon mit denselben Spaltenarten,
    /// werden nur fehlende Formate ergänzt; sonst ersetzt die neue Beschreibung den Eintrag.
    /// </summary>
    public void Merke(string schluessel, PgSpalte[] spalten)
    {
        if (_nachSchluessel.TryGetValue(schluessel, out LinkedListNode<Eintrag>? knoten) && Gleich(knoten.Value.Typen, spalten))
        {
            // Same column types but no formats yet: formats are filled in without resetting the
            // entry's place in the list.
            if (knoten.Value.Formate.Length == 0)
            {
                knoten.Value.Formate = PgVorbereitung.Formate(spalten, TimetzAlsText);
            }

            return;
        }

        // Changed column types replace the entry, so formats built for the old types are never
        // reused.
        if (knoten is not null)
        {
            _reihe.Remove(knoten);
            _nachSchluessel.Remove(schluessel);
        }

        // Eviction happens before insertion, so the count never rises above 1024.
        while (_nachSchluessel.Count >= Hoechstens)
        {
            LinkedListNode<Eintrag>? aeltester = _reihe.Last;
            if (aeltester is null)
            {
                break;
            }

            _reihe.RemoveLast();
            _nachSchluessel.Remove(aeltester.Value.Schluessel);
        }

        uint[] typen = new uint[spalten.Length];
        for (int i = 0; i < spalten.Length; i++)
        {
            typen[i] = spalten[i].TypOid;
        }

        // New entries start with empty formats, so Finde returns nothing until a later Merke with
        // the same types fills them.
        _nachSchluessel[schluessel] = _reihe.AddFirst(new Eintrag(schluessel, typen));
    }

    /// <summary>Vergisst einen einzelnen Schlüssel.</summary>
    public void Vergiss(string schluessel)
    {
        if (_nachSchluessel.Remove(schluessel, out LinkedListNode<Eintrag>? knoten))
        {
            _reihe.Remove(knoten);
        }
    }

    /// <summary>Vergisst alle Schlüssel.</summary>
    public void Vergiss()
    {
        _nachSchluessel.Clear();
        _reihe.Clear();
    }

    private static bool Gleich(uint[] typen, PgSpalte[] spalten)
    {
        if (typen.Length != spalten.Length)
        {
            return false;
        }

        for (int i = 0; i < typen.Length; i++)
        {
            if (typen[i] != spalten[i].TypOid)
            {
                return false;
            }
        }

        return true;
    }

    private sealed class Eintrag
    {
        public Eintrag(string schluessel, uint[] typen)
        {
            Schluessel = schluessel;
            Typen = typen;
            Formate = [];
        }

        public string Schluessel { get; }

        /// <summary>Die Spaltenarten der Beschreibung, an der das Ergebnis geprüft wird.</summary>
        public uint[] Typen { get; }

        /// <summary>Leer, solange keine Formate gemerkt sind.</summary>
        public short[] Formate { get; set; }
    }
}
