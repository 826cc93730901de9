/*
 * Holds one result set read from the server: column names, rows as string arrays, a warning count
 * and the closing MyOk value.
 */
using System;
using System.Collections.Generic;
using Wellavik.Data.MySql.Protokoll;

namespace Wellavik.Data.MySql.Protokoll;

internal sealed class MyErgebnis
{
	public const int Zeilendeckel = 100000;

	public int Warnungen { get; set; }

	public MyOk Ende { get; set; }

	public string[] Spalten { get; set; } = Array.Empty<String>();

	public List<String[]> Zeilen { get; } = new List<String[]>();
}
