using System;
using System.Collections.Generic;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Die vorbereiteten Anweisungen einer Verbindung, jüngste zuerst bewahrt.
/// </summary>
internal sealed class MyVorbereitungen
{
    /// <summary>
    /// Die Anzahl an Anweisungen, die die Verbindung bewahrt; ist sie voll, verdrängt eine
    /// neue Vorbereitung die älteste.
    /// </summary>
    public const int Hoechstens = 256;

    /// <summary>
    /// Die Anzahl der vorbereiteten Anweisungen.
    /// </summary>
    public int Anzahl => _nachText.Count;

    /// <summary>
    /// Sucht die Aufzeichnung einer Anweisung und rückt sie nach vorn.
    /// </summary>
    public MyVorbereitung Finde(string sql)
    {
        // A hit also counts as use, so the entry moves to the front and becomes the last one to be
        // evicted.
        if (!_nachText.TryGetValue(sql, out MyVorbereitung vorbereitung))
        {
            return null;
        }
        _reihe.Remove(vorbereitung.Knoten);
        _reihe.AddFirst(vorbereitung.Knoten);
        return vorbereitung;
    }

    /// <summary>
    /// Entfernt die älteste Aufzeichnung, ist die Liste voll.
    /// </summary>
    public MyVorbereitung Verdraenge()
    {
        LinkedListNode<MyVorbereitung> knoten;
        // Nothing is evicted until the count reaches 256; the caller must call this before Neu so
        // the cap is not exceeded.
        if (_nachText.Count < Hoechstens || (knoten = _reihe.Last) == null)
        {
            return null;
        }
        Entferne(knoten.Value);
        // The record is returned so the caller can close the statement on the server as well.
        return knoten.Value;
    }

    /// <summary>
    /// Trägt eine Aufzeichnung vorn ein und verdrängt eine bisherige gleichen Textes.
    /// </summary>
    /// <returns>Die verdrängte Aufzeichnung oder <c>null</c>.</returns>
    public MyVorbereitung Neu(MyVorbereitung v)
    {
        MyVorbereitung fremd = null;
        // Text is compared ordinally, so statements differing only in case are kept apart.
        if (_nachText.TryGetValue(v.Sql, out MyVorbereitung gleich))
        {
            // A record with the same text is replaced and handed back, letting the caller release
            // its server statement.
            Entferne(gleich);
            fremd = gleich;
        }
        v.Knoten = _reihe.AddFirst(v);
        _nachText[v.Sql] = v;
        return fremd;
    }

    /// <summary>
    /// Nimmt alle Aufzeichnungen zurück.
    /// </summary>
    public void Leere()
    {
        foreach (MyVorbereitung v in _reihe)
        {
            // Nodes are cleared first so records still held elsewhere report themselves as
            // unlisted in Verwirf.
            v.Knoten = null;
        }
        _reihe.Clear();
        _nachText.Clear();
    }

    /// <summary>
    /// Entfernt eine Aufzeichnung, sofern sie noch die eingetragene ist.
    /// </summary>
    public bool Verwirf(MyVorbereitung v)
    {
        // A record already replaced by another with the same text must not remove that newer
        // entry.
        if (v.Knoten == null ||
            !_nachText.TryGetValue(v.Sql, out MyVorbereitung gleich) ||
            gleich != v)
        {
            return false;
        }
        Entferne(v);
        return true;
    }

    /// <summary>
    /// Entfernt eine Aufzeichnung aus dem Verzeichnis und der Reihe.
    /// </summary>
    private void Entferne(MyVorbereitung v)
    {
        LinkedListNode<MyVorbereitung> knoten = v.Knoten;
        if (knoten != null)
        {
            _reihe.Remove(knoten);
            v.Knoten = null;
        }
        _nachText.Remove(v.Sql);
    }

    /// <summary>
    /// Die Anweisungen nach ihrem Text, die Reihe nach Letztgebrauch.
    /// </summary>
    private readonly Dictionary<string, MyVorbereitung> _nachText =
        new Dictionary<string, MyVorbereitung>(StringComparer.Ordinal);

    /// <summary>
    /// Front holds the most recently used entry and the tail the eviction candidate; both
    /// collections always hold the same records.
    /// </summary>
    private readonly LinkedList<MyVorbereitung> _reihe = new LinkedList<MyVorbereitung>();
}
