using System.Collections.Generic;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Eine beim Server vorbereitete Anweisung.
/// </summary>
internal sealed class MyVorbereitung
{
    /// <summary>
    /// Erstellt die Aufzeichnung einer vorbereiteten Anweisung.
    /// </summary>
    public MyVorbereitung(string sql, uint id, int parameter)
    {
        // Knoten stays null until the record is entered into MyVorbereitungen; null marks a record
        // that is not or no longer listed.
        Sql = sql;
        Id = id;
        Parameter = parameter;
    }

    /// <summary>
    /// Der Text der Anweisung.
    /// </summary>
    public string Sql { get; }

    /// <summary>
    /// Der Bezeichner, den der Server vergab.
    /// </summary>
    public uint Id { get; }

    /// <summary>
    /// Die Anzahl der Parameter.
    /// </summary>
    public int Parameter { get; }

    /// <summary>
    /// Gibt an, ob lange Daten gesendet wurden.
    /// </summary>
    public bool LangeDatenGesendet { get; set; }

    /// <summary>
    /// Der Platz in der Reihe nach der letzten Verwendung.
    /// </summary>
    internal LinkedListNode<MyVorbereitung> Knoten { get; set; }
}
