using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.PostgreSql.Protokoll;

namespace Wellavik.Data.PostgreSql;

/// <summary>Der <strong>geöffnete Ergebnisstrom</strong>, Anweisung für Anweisung: je Ergebnismenge eine Zeilenbeschreibung, je Zeile eine Reihe unveränderter Werte, übergeben ohne Kopie.</summary>
public sealed class PgDataReader : DbDataReader, IDbColumnSchemaGenerator
{
	private readonly PgConnection _verbindung;
	private readonly PgAntwort _antwort;
	private readonly CommandBehavior _verhalten;

	/// <summary>Aus einer Abfrage schon ausgewertet mitgegeben; dann kommt die Antwort nicht vom Kabel.</summary>
	private readonly IReadOnlyList<PgSpalte[]> _vorgegeben;
	private readonly Dictionary<(uint, short), PgKatalogspalte> _katalog;

	private bool _aufZeile;
	/// <summary>Die nächste Zeile ist schon gelesen (NextResult oder HasRows) und soll als <em>erste</em> der Menge gelten, nicht als zweite.</summary>
	private bool _vorgemerkt;
	private bool _antwortZuEnde;
	private bool _geschlossen;
	private bool _hatZeilen;
	/// <summary>Der Fehler des Servers ist schon geworfen und dem Auftrag zugeordnet worden; danach nichts mehr melden.</summary>
	private bool _fehlerGemeldet;
	private int _mengen;
	private long _zeilen;
	private int _vorgegebenIndex = -1;
	private PgSpalte[] _spalten = [];
	private bool _mengeZuEnde = true;
	/// <summary>Der Auftrag, der diesen Leser gebildet hat: für die Ausgabeparameter und die Zuordnung von Serverfehlern.</summary>
	internal PgAuftrag Auftrag { get; init; }

	internal PgDataReader(PgConnection verbindung, PgAntwort antwort, CommandBehavior verhalten,
		IReadOnlyList<PgSpalte[]> vorgegeben, Dictionary<(uint Tabelle, short Spalte), PgKatalogspalte> katalog)
	{
		_verbindung = verbindung;
		_antwort = antwort;
		_verhalten = verhalten;
		_vorgegeben = vorgegeben;
		_katalog = katalog;
		// Ohne Antwort gibt es nichts mehr nachzulesen.
		_antwortZuEnde = antwort is null;
	}

	public override int FieldCount => _spalten.Length;
	public override bool HasRows => _hatZeilen;
	public override bool IsClosed => _geschlossen;
	public override int RecordsAffected
		=> _antwort is { Betroffen: >= 0 } ? (int)Math.Min(int.MaxValue, _antwort.Betroffen) : -1;
	public override int Depth => 0;
	public override object this[int ordinal] => GetValue(ordinal);
	public override object this[string name] => GetValue(GetOrdinal(name));
	public override string GetName(int ordinal) => Spalte(ordinal).Name;
	public override string GetDataTypeName(int ordinal) => Spalte(ordinal).Typname;
	[return: DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
	public override System.Type GetFieldType(int ordinal) => Spalte(ordinal).Typ.ClrTyp;

	/// <summary>Per Name – genau, dann ohne Rücksicht auf Groß/Klein; wo beide zutreffen, gewinnt die erste Spalte in der Abfrage.</summary>
	public override int GetOrdinal(string name)
	{
		ArgumentNullException.ThrowIfNull(name);
		// An exact match wins even when an earlier column differs from it only in case; for
		// example with "id" and "ID", asking for "ID" gives the second column.
		for (var i = 0; i < _spalten.Length; i++)
			if (string.Equals(_spalten[i].Name, name, StringComparison.Ordinal)) return i;
		for (var i = 0; i < _spalten.Length; i++)
			if (string.Equals(_spalten[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
		throw new IndexOutOfRangeException($"Die Spalte „{name}“ gibt es nicht.");
	}

	public override bool IsDBNull(int ordinal)
	{
		PruefeZeile(ordinal);
		// A value of type void reports as NULL even when the server sent bytes for it.
		return _antwort.IstNull(ordinal) || _spalten[ordinal].Typ.Art == PgArt.Void;
	}

	public override Task<bool> IsDBNullAsync(int ordinal, CancellationToken cancellationToken)
	{
		try { return IsDBNull(ordinal) ? Ja : Nein; }
		catch (Exception e) { return Task.FromException<bool>(e); }
	}

	// -- Die Werte: je Spalte nach ihrem Typ, und wo der Verlauf es vorsieht, auch kopiert (GetBytes/GetChars). --

	/// <summary>Der allgemeine Weg: der Wert nach seinem Typ, wie ADO.NET ihn versteht; was keine eigene Art hat, als Text.</summary>
	public override object GetValue(int ordinal)
	{
		if (IsDBNull(ordinal)) return DBNull.Value;
		var spalte = _spalten[ordinal];
		var typ = spalte.Typ;
		var wert = _antwort.Wert(ordinal);
		return typ.Art switch
		{
			PgArt.Bool => PgWerte.Bool(typ, spalte.Binaer, wert),
			PgArt.Int2 => PgWerte.Int2(typ, spalte.Binaer, wert),
			PgArt.Int4 => PgWerte.Int4(typ, spalte.Binaer, wert),
			PgArt.Int8 => PgWerte.Int8(typ, spalte.Binaer, wert),
			PgArt.Oid => PgWerte.Oid(typ, spalte.Binaer, wert),
			PgArt.Float4 => PgWerte.Float4(typ, spalte.Binaer, wert),
			PgArt.Float8 => PgWerte.Float8(typ, spalte.Binaer, wert),
			PgArt.Numeric => PgWerte.Dezimal(typ, spalte.Binaer, wert),
			PgArt.Char => PgWerte.Zeichen(typ, spalte.Binaer, wert),
			PgArt.Bytea => PgWerte.Bytea(typ, spalte.Binaer, wert),
			PgArt.Date => PgWerte.Datum(typ, spalte.Binaer, wert),
			PgArt.Time => PgWerte.Zeit(typ, spalte.Binaer, wert),
			PgArt.TimeTz => PgWerte.ZeitMitZone(typ, spalte.Binaer, wert),
			PgArt.Timestamp or PgArt.TimestampTz => PgWerte.Zeitpunkt(typ, spalte.Binaer, wert),
			PgArt.Interval => PgWerte.Zeitspanne(typ, spalte.Binaer, wert),
			PgArt.Uuid => PgWerte.Uuid(typ, spalte.Binaer, wert),
			PgArt.Inet => PgWerte.Netz(typ, spalte.Binaer, wert).Adresse,
			PgArt.Cidr => PgWerte.Netz(typ, spalte.Binaer, wert),
			PgArt.Macaddr => PgWerte.Mac(typ, spalte.Binaer, wert),
			PgArt.Array => PgArrays.Wert(typ, spalte.Binaer, wert),
			_ => PgWerte.Text(typ, spalte.Binaer, wert)
		};
	}

	/// <summary>Alles auf einmal, bis zur kürzeren der beiden Reihen – so ist es Vorschrift.</summary>
	public override int GetValues(object[] values)
	{
		ArgumentNullException.ThrowIfNull(values);
		// With a three-slot array and five columns, three values are filled and 3 is returned.
		var anzahl = Math.Min(values.Length, _spalten.Length);
		for (var i = 0; i < anzahl; i++) values[i] = GetValue(i);
		return anzahl;
	}

	public override bool GetBoolean(int ordinal)
	{
		var (spalte, wert) = Roh(ordinal);
		return spalte.Typ.Art is PgArt.Bool
			? PgWerte.Bool(spalte.Typ, spalte.Binaer, wert) : throw Falsch(spalte, "bool");
	}

	/// <summary>
	/// The checked cast throws OverflowException for values outside 0 to 255, such as an int2 of
	/// 300 or of -1.
	/// </summary>
	public override byte GetByte(int ordinal) => checked((byte)Ganzzahl(ordinal, "byte"));

	public override short GetInt16(int ordinal)
	{
		var (spalte, wert) = Roh(ordinal);
		return spalte.Typ.Art is PgArt.Int2
			? PgWerte.Int2(spalte.Typ, spalte.Binaer, wert) : checked((short)Ganzzahl(ordinal, "short"));
	}

	public override int GetInt32(int ordinal)
	{
		var (spalte, wert) = Roh(ordinal);
		return spalte.Typ.Art is PgArt.Int4
			? PgWerte.Int4(spalte.Typ, spalte.Binaer, wert) : checked((int)Ganzzahl(ordinal, "int"));
	}

	public override long GetInt64(int ordinal)
	{
		var (spalte, wert) = Roh(ordinal);
		return spalte.Typ.Art is PgArt.Int8
			? PgWerte.Int8(spalte.Typ, spalte.Binaer, wert) : Ganzzahl(ordinal, "long");
	}

	public override float GetFloat(int ordinal)
	{
		var (spalte, wert) = Roh(ordinal);
		return spalte.Typ.Art is PgArt.Float4
			? PgWerte.Float4(spalte.Typ, spalte.Binaer, wert) : throw Falsch(spalte, "float");
	}

	public override double GetDouble(int ordinal)
	{
		var (spalte, wert) = Roh(ordinal);
		return spalte.Typ.Art switch
		{
			PgArt.Float4 => PgWerte.Float4(spalte.Typ, spalte.Binaer, wert),
			PgArt.Float8 => PgWerte.Float8(spalte.Typ, spalte.Binaer, wert),
			_ => throw Falsch(spalte, "double"),
		};
	}

	public override decimal GetDecimal(int ordinal)
	{
		var (spalte, wert) = Roh(ordinal);
		return spalte.Typ.Art switch
		{
			PgArt.Numeric => PgWerte.Dezimal(spalte.Typ, spalte.Binaer, wert),
			PgArt.Int2 or PgArt.Int4 or PgArt.Int8 => Ganzzahl(ordinal, "decimal"),
			_ => throw Falsch(spalte, "decimal"),
		};
	}

	public override DateTime GetDateTime(int ordinal)
	{
		var (spalte, wert) = Roh(ordinal);
		return spalte.Typ.Art switch
		{
			PgArt.Date => PgWerte.Datum(spalte.Typ, spalte.Binaer, wert),
			PgArt.Timestamp or PgArt.TimestampTz => PgWerte.Zeitpunkt(spalte.Typ, spalte.Binaer, wert),
			_ => throw Falsch(spalte, "DateTime"),
		};
	}

	public override Guid GetGuid(int ordinal)
	{
		var (spalte, wert) = Roh(ordinal);
		return spalte.Typ.Art is PgArt.Uuid
			? PgWerte.Uuid(spalte.Typ, spalte.Binaer, wert) : throw Falsch(spalte, "Guid");
	}

	/// <summary>Der Text – aus Textarten, einem Zeichen, einer Zahl oder einer Zeitspanne.</summary>
	public override string GetString(int ordinal)
	{
		var (spalte, wert) = Roh(ordinal);
		return spalte.Typ.Art switch
		{
			PgArt.Unbekannt or PgArt.Text or PgArt.Jsonb => PgWerte.Text(spalte.Typ, spalte.Binaer, wert),
			PgArt.Char => PgWerte.Zeichen(spalte.Typ, spalte.Binaer, wert).ToString(),
			PgArt.Numeric => PgWerte.NumericText(spalte.Typ, spalte.Binaer, wert),
			PgArt.Interval => PgWerte.IntervallText(spalte.Typ, spalte.Binaer, wert),
			_ => throw Falsch(spalte, "string"),
		};
	}

	public override char GetChar(int ordinal)
	{
		var spalte = Spalte(ordinal);
		if (spalte.Typ.Art is PgArt.Char)
		{
			var (_, wert) = Roh(ordinal);
			return PgWerte.Zeichen(spalte.Typ, spalte.Binaer, wert);
		}
		var text = GetString(ordinal);
		// For a text column the first character is returned, so "abc" gives 'a'; an empty string
		// throws.
		return text is { Length: > 0 } ? text[0] : throw new InvalidCastException("Der Wert ist leer.");
	}

	/// <summary>GetBytes für bytea mit dataOffset/length/buffer/bufferOffset; buffer null gibt die Länge.</summary>
	public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
	{
		var (spalte, wert) = Roh(ordinal);
		if (spalte.Typ.Art is not PgArt.Bytea) throw Falsch(spalte, "byte[]");
		ArgumentOutOfRangeException.ThrowIfNegative(dataOffset);
		// In text format the stored bytes are an encoding of the bytea, so the decoded length is
		// worked out instead of taken from the span.
		var laenge = spalte.Binaer
			? wert.Length
			: PgWerte.ByteaLaenge(spalte.Typ, wert);
		if (buffer is null) return laenge;
		// An offset at or past the end gives 0 and copies nothing.
		if (dataOffset >= laenge) return 0;
		// With 10 bytes, dataOffset 4 and length 100, six bytes are copied.
		var anzahl = (int)Math.Min(length, laenge - dataOffset);
		var ziel = buffer.AsSpan(bufferOffset, anzahl);
		if (spalte.Binaer)
		{
			wert.Slice((int)dataOffset, anzahl).CopyTo(ziel);
			return anzahl;
		}
		return PgWerte.ByteaKopiere(spalte.Typ, wert, dataOffset, ziel);
	}

	/// <summary>GetChars über den Text von GetString; buffer null gibt die Länge.</summary>
	public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
	{
		var text = GetString(ordinal);
		if (buffer is null) return text.Length;
		// This mirrors GetBytes: with 8 characters, offset 6 and length 5, two characters are
		// copied.
		if (dataOffset >= text.Length) return 0;
		var anzahl = (int)Math.Min(length, text.Length - dataOffset);
		text.AsSpan((int)dataOffset, anzahl).CopyTo(buffer.AsSpan(bufferOffset));
		return anzahl;
	}

	/// <summary>GetStream für bytea und Textarten: ein nur lesbarer MemoryStream über die Bytes.</summary>
	public override Stream GetStream(int ordinal)
	{
		var (spalte, wert) = Roh(ordinal);
		return spalte.Typ.Art switch
		{
			PgArt.Bytea => new MemoryStream(PgWerte.Bytea(spalte.Typ, spalte.Binaer, wert), writable: false),
			PgArt.Unbekannt or PgArt.Text => new MemoryStream(wert.ToArray(), writable: false),
			PgArt.Jsonb => new MemoryStream(Encoding.UTF8.GetBytes(PgWerte.Text(spalte.Typ, spalte.Binaer, wert)), writable: false),
			_ => throw Falsch(spalte, "Stream"),
		};
	}

	/// <summary>GetTextReader für Textarten: ein StringReader über den ganzen Text; andere Typen werfen InvalidCastException.</summary>
	public override TextReader GetTextReader(int ordinal)
	{
		var spalte = Spalte(ordinal);
		if (spalte.Typ.Art is not (PgArt.Unbekannt or PgArt.Text or PgArt.Char or PgArt.Jsonb))
			throw Falsch(spalte, "TextReader");
		return new StringReader(GetString(ordinal));
	}

	// -- Generics: Direkt-Casts, NULL sichtbar machen. --

	public override T GetFieldValue<T>(int ordinal)
	{
		// For object the request goes through GetValue, so NULL comes back as DBNull.Value and is
		// not thrown.
		if (typeof(T) == typeof(object)) return (T)GetValue(ordinal);
		if (IsDBNull(ordinal))
		{
			if (typeof(T) == typeof(System.DBNull)) return (T)(object)System.DBNull.Value;
			// NULL nimmt nur ein NULL-fähiger Typ (Verweistyp oder Nullable) als default auf.
			if (default(T) is not null)
				throw new InvalidCastException($"Die Spalte {ordinal} ({_spalten[ordinal].Name}) ist NULL; lesen lässt sie sich als NULL-fähiger Typ oder als object.");
			return default!;
		}
		// Die häufigen Typen eigens: ohne Boxing.
		if (typeof(T) == typeof(int)) { var w = GetInt32(ordinal); return Unsafe.As<int, T>(ref w); }
		if (typeof(T) == typeof(long)) { var w = GetInt64(ordinal); return Unsafe.As<long, T>(ref w); }
		if (typeof(T) == typeof(short)) { var w = GetInt16(ordinal); return Unsafe.As<short, T>(ref w); }
		if (typeof(T) == typeof(bool)) { var w = GetBoolean(ordinal); return Unsafe.As<bool, T>(ref w); }
		if (typeof(T) == typeof(double)) { var w = GetDouble(ordinal); return Unsafe.As<double, T>(ref w); }
		if (typeof(T) == typeof(float)) { var w = GetFloat(ordinal); return Unsafe.As<float, T>(ref w); }
		if (typeof(T) == typeof(decimal)) { var w = GetDecimal(ordinal); return Unsafe.As<decimal, T>(ref w); }
		if (typeof(T) == typeof(DateTime)) { var w = GetDateTime(ordinal); return Unsafe.As<DateTime, T>(ref w); }
		if (typeof(T) == typeof(Guid)) { var w = GetGuid(ordinal); return Unsafe.As<Guid, T>(ref w); }
		if (typeof(T) == typeof(byte)) { var w = GetByte(ordinal); return Unsafe.As<byte, T>(ref w); }
		if (typeof(T) == typeof(string)) return (T)(object)GetString(ordinal)!;
		if (typeof(T) == typeof(int?)) { int? w = GetInt32(ordinal); return Unsafe.As<int?, T>(ref w); }
		if (typeof(T) == typeof(long?)) { long? w = GetInt64(ordinal); return Unsafe.As<long?, T>(ref w); }
		if (typeof(T) == typeof(short?)) { short? w = GetInt16(ordinal); return Unsafe.As<short?, T>(ref w); }
		if (typeof(T) == typeof(bool?)) { bool? w = GetBoolean(ordinal); return Unsafe.As<bool?, T>(ref w); }
		if (typeof(T) == typeof(double?)) { double? w = GetDouble(ordinal); return Unsafe.As<double?, T>(ref w); }
		if (typeof(T) == typeof(float?)) { float? w = GetFloat(ordinal); return Unsafe.As<float?, T>(ref w); }
		if (typeof(T) == typeof(decimal?)) { decimal? w = GetDecimal(ordinal); return Unsafe.As<decimal?, T>(ref w); }
		if (typeof(T) == typeof(DateTime?)) { DateTime? w = GetDateTime(ordinal); return Unsafe.As<DateTime?, T>(ref w); }
		if (typeof(T) == typeof(Guid?)) { Guid? w = GetGuid(ordinal); return Unsafe.As<Guid?, T>(ref w); }
		if (typeof(T) == typeof(byte?)) { byte? w = GetByte(ordinal); return Unsafe.As<byte?, T>(ref w); }
		// Alles übrige über die allgemeine Umwandlung.
		return (T)Umwandeln(ordinal, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
	}

	public override IEnumerator GetEnumerator() => new DbEnumerator(this);

	/// <summary>GetSchemaTable: die Beschreibung der aktuellen Menge als DataTable; ohne Spalten null.</summary>
	public override DataTable GetSchemaTable()
	{
		PruefeOffen();
		// A set without columns, such as after the last NextResult, has no schema table and gives
		// null.
		return _spalten.Length == 0 ? null : PgSpaltenschema.Tabelle(_spalten, MitKatalog,
			_verbindung.DataSource, _verbindung.Database);
	}

	/// <summary>IDbColumnSchemaGenerator::GetColumnSchema: dieselbe Beschreibung als ReadOnlyCollection.</summary>
	public ReadOnlyCollection<DbColumn> GetColumnSchema()
	{
		PruefeOffen();
		return PgSpaltenschema.Spalten(_spalten, MitKatalog, _verbindung.DataSource, _verbindung.Database);
	}

	/// <summary>
	/// Catalog details go into the schema only when KeyInfo was asked for.
	/// </summary>
	private bool MitKatalog => (_verhalten & CommandBehavior.KeyInfo) != 0;

	// -- Das Blättern: Read nimmt, was ohne Warten geht; erst sonst wird von der Antwort nachgelesen. --

	public override bool Read()
	{
		PruefeOffen();
		return VersucheZeile(fuerAufrufer: true, out var zeile) ? zeile : ZeileAsync(true, CancellationToken.None).AsTask().GetAwaiter().GetResult();
	}

	public override Task<bool> ReadAsync(CancellationToken cancellationToken)
	{
		try
		{
			PruefeOffen();
			if (VersucheZeile(fuerAufrufer: true, out var zeile)) return zeile ? Ja : Nein;
			var aufgabe = ZeileAsync(true, cancellationToken);
			// A task that already completed is mapped to the cached results so that no new Task is
			// created.
			return aufgabe.IsCompletedSuccessfully ? (aufgabe.Result ? Ja : Nein) : aufgabe.AsTask();
		}
		catch (Exception e) { return Task.FromException<bool>(e); }
	}

	public override bool NextResult() => NaechsteMengeAsync(CancellationToken.None).AsTask().GetAwaiter().GetResult();

	public override Task<bool> NextResultAsync(CancellationToken cancellationToken)
		=> NaechsteMengeAsync(cancellationToken).AsTask();

	public override void Close() => SchliesseAsync().AsTask().GetAwaiter().GetResult();
	public override Task CloseAsync() => SchliesseAsync().AsTask();

	/// <summary>Schließt den Leser und, bei CommandBehavior.CloseConnection, die Verbindung; danach die DbDataReader-Basis.</summary>
	public override async ValueTask DisposeAsync()
	{
		await SchliesseAsync().ConfigureAwait(false);
		await base.DisposeAsync().ConfigureAwait(false);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) Close();
		base.Dispose(disposing);
	}

	// -- Inneres --

	/// <summary>Die erste Ergebnismenge, schon zur Anweisung in den Leser geholt: ExecuteReader kehrt erst zurück, wenn dieser Teil abgeschlossen ist.</summary>
	internal async ValueTask ErsteMengeAsync(CancellationToken abbruch) => await NaechsteMengeAsync(abbruch).ConfigureAwait(false);

	/// <summary>Der Server-Fehler dieser Antwort ist schon gemeldet und dem Auftrag zugeordnet worden.</summary>
	internal bool FehlerGemeldet => _fehlerGemeldet;

	/// <summary>Wechselt in die nächste Ergebnismenge: aus der Antwort des Servers oder, ohne Antwort, aus den vorgegebenen Mengen.</summary>
	private async ValueTask<bool> NaechsteMengeAsync(CancellationToken abbruch)
	{
		PruefeOffen();
		if (_vorgegeben is not null)
		{
			// Ohne Antwort: durch die vorgegebenen Mengen; bei SingleResult nur die erste.
			_aufZeile = false;
			// With preset sets only the first one is visible under SingleResult; later calls clear
			// the columns and return false.
			if ((_verhalten & CommandBehavior.SingleResult) != 0 && _vorgegebenIndex >= 0)
			{
				_spalten = [];
				return false;
			}
			_vorgegebenIndex++;
			_spalten = _vorgegebenIndex < _vorgegeben.Count ? _vorgegeben[_vorgegebenIndex] : [];
			// A preset set with no columns counts as absent, the same as running past the end of
			// the list.
			return _spalten.Length != 0;
		}
		try
		{
			// Den Rest der aktuellen Menge überspringen.
			while (!_mengeZuEnde)
				await ZeileAsync(fuerAufrufer: false, abbruch).ConfigureAwait(false);
			_spalten = [];
			_aufZeile = false;
			_hatZeilen = false;
			_vorgemerkt = false;
			_zeilen = 0;
			// After ReadyForQuery nothing more belongs to this command, so further NextResult
			// calls keep returning false without reading.
			if (_antwortZuEnde) return false; // die Antwort ist zu Ende
			// Bei SingleResult wird der Rest der Antwort nach der ersten Menge verworfen.
			if ((_verhalten & CommandBehavior.SingleResult) != 0 && _mengen > 0)
			{
				await RestAsync(abbruch).ConfigureAwait(false);
				return false;
			}
			while (true)
			{
				switch (await _antwort.NaechstesAsync(abbruch).ConfigureAwait(false))
				{
					case PgEreignis.Menge:
						_spalten = _antwort.Spalten;
						_mengen++;
						_mengeZuEnde = false;
						HaengeKatalogAn();
						// Die erste Zeile schon jetzt geholt: dann weiß man bei NextResult, ob die Menge überhaupt Zeilen hat (HasRows), und die Zeile ist nicht noch einmal zu holen.
						await VorschauAsync(abbruch).ConfigureAwait(false);
						// Die Ausgabeparameter des Auftrags kommen aus der ersten Zeile.
						if (_vorgemerkt && Auftrag is { MitAusgaben: true } auftrag) FuelleAusgaben(auftrag);
						// Returning true means a set with columns was entered, even when it turned
						// out to have no rows; HasRows tells the two apart.
						return true;
					// CommandComplete without a RowDescription before it, and commands that return
					// no set, are skipped so that NextResult lands on the next statement that does
					// return rows.
					case PgEreignis.Fertig:
						continue;
					case PgEreignis.OhneMenge:
						continue;
					case PgEreignis.Bereit:
						// The response is marked ended before WirfFehler, so a thrown server error
						// leaves the reader in a state where Close does not try to drain again.
						_antwortZuEnde = true;
						WirfFehler();
						return false;
					case PgEreignis.Zeile:
					default:
						throw PgFehler.Unlesbar("DataRow ausserhalb einer Ergebnismenge");
				}
			}
		}
		catch (Exception e) when (Zerbricht(e))
		{
			throw Abriss(e, abbruch);
		}
	}

	/// <summary>Liest die erste Zeile einer frischen Menge schon voraus und merkt sie für Read vor.</summary>
	private async ValueTask VorschauAsync(CancellationToken abbruch)
	{
		switch (await _antwort.NaechstesAsync(abbruch).ConfigureAwait(false))
		{
			case PgEreignis.Zeile:
				_vorgemerkt = true;
				_hatZeilen = true;
				break;
			// An empty set ends right here, so Read on it returns false at once through the
			// _mengeZuEnde check.
			case PgEreignis.Fertig: // eine leere Ergebnismenge
				_mengeZuEnde = true;
				break;
			case PgEreignis.Bereit:
				_mengeZuEnde = true;
				_antwortZuEnde = true;
				WirfFehler();
				// A server error at this point is raised by WirfFehler first; only without one
				// does the protocol breach below get thrown.
				throw PgFehler.Unlesbar("ReadyForQuery mitten in einer Ergebnismenge");
			default:
				throw PgFehler.Unlesbar("unerwartete Nachricht nach RowDescription");
		}
	}

	private async ValueTask<bool> ZeileAsync(bool fuerAufrufer, CancellationToken abbruch)
	{
		if (VersucheZeile(fuerAufrufer, out var zeile)) return zeile;
		try
		{
			var ereignis = await _antwort.NaechstesAsync(abbruch).ConfigureAwait(false);
			return Behandle(ereignis);
		}
		catch (Exception e) when (Zerbricht(e))
		{
			throw Abriss(e, abbruch);
		}
	}

	/// <summary>Der Teil von Read, der ohne Warten auf die Antwort auskommt.</summary>
	/// <returns>true, wenn <paramref name="zeile"/> schon gilt; false, wenn das Lesen der Antwort kommen muss.</returns>
	private bool VersucheZeile(bool fuerAufrufer, out bool zeile)
	{
		zeile = false;
		// Nach dem Mengenende gibt es keine Zeile mehr.
		if (_mengeZuEnde) { _aufZeile = false; return true; }
		// Die am Mengenwechsel vorgemerkte Zeile: einmal herausgegeben, dann geholt wie eine frische.
		if (_vorgemerkt) { _vorgemerkt = false; _zeilen++; return (_aufZeile = zeile = true); }
		// SingleRow stops the caller after the first row, but the internal skip loop passes
		// fuerAufrufer false so that NextResult and Close can still drain the rows the server
		// keeps sending.
		if (fuerAufrufer && (_verhalten & CommandBehavior.SingleRow) != 0 && _zeilen >= 1) { _aufZeile = false; return true; }
		try
		{
			// False here means nothing is buffered yet, and the caller must fall back to the
			// awaiting path; no state has changed at that point.
			if (!_antwort.Versuche(out var ereignis)) return false;
			zeile = Behandle(ereignis);
			return true;
		}
		catch (Exception e) when (Zerbricht(e))
		{
			throw Abriss(e, CancellationToken.None);
		}
	}

	/// <summary>Wertet ein geholtes Ereignis innerhalb einer Ergebnismenge aus.</summary>
	private bool Behandle(PgEreignis ereignis)
	{
		switch (ereignis)
		{
			case PgEreignis.Zeile:
				_zeilen++;
				_aufZeile = true;
				return true;
			case PgEreignis.Fertig:
				_mengeZuEnde = true;
				_aufZeile = false;
				return false;
			case PgEreignis.Bereit:
				_mengeZuEnde = true;
				_aufZeile = false;
				_antwortZuEnde = true;
				WirfFehler();
				throw PgFehler.Unlesbar("ReadyForQuery mitten in einer Ergebnismenge");
			default:
				throw PgFehler.Unlesbar("unerwartete Nachricht in einer Ergebnismenge");
		}
	}

	/// <summary>Liest den Rest dieser Antwort bis ReadyForQuery, ohne etwas daraus zu machen.</summary>
	private async ValueTask RestAsync(CancellationToken abbruch)
	{
		// These flags are cleared first so that a Read after discarding finds the set over instead
		// of handing out a stale pre-read row.
		_mengeZuEnde = true;
		_aufZeile = false;
		_vorgemerkt = false;
		// Every event up to ReadyForQuery is read and dropped, including further sets and rows.
		while (!_antwortZuEnde)
			if (await _antwort.NaechstesAsync(abbruch).ConfigureAwait(false) is PgEreignis.Bereit)
				_antwortZuEnde = true;
		// WirfFehler runs after the drain, so the connection is at ReadyForQuery before the server
		// error reaches the caller.
		WirfFehler();
	}

	private async ValueTask SchliesseAsync()
	{
		// Close, CloseAsync, Dispose and DisposeAsync all arrive here, so a second call does
		// nothing; the flag is set before draining so a failing drain is not retried.
		if (_geschlossen) return;
		_geschlossen = true;
		try
		{
			// Führt dieser Leser die Verbindung noch, wird der Rest der Antwort gelesen.
			if (!_antwortZuEnde && _verbindung.FuehrtLeser(this))
				try { await RestAsync(CancellationToken.None).ConfigureAwait(false); }
				catch (Exception e) when (Zerbricht(e))
				{
					// Ein Abbruch durch den Benutzer oder das Token wird beim Schließen geschluckt.
					var fehler = Abriss(e, CancellationToken.None);
					// Only a cancellation that the cancel request has resolved, for a user or
					// token reason, is swallowed; every other failure still surfaces from Close.
					var heiler = _antwort.IstHeilerAbbruch(fehler)
						&& _antwort.Abbruch.Grund is PgAbbruchgrund.Benutzer or PgAbbruchgrund.Token;
					if (!heiler) throw fehler;
				}
		}
		finally
		{
			// The finally block runs even when draining throws, so the connection is always
			// released and, with CloseConnection, closed.
			_spalten = [];
			_aufZeile = false;
			_verbindung.LeserFertig(this);
			if ((_verhalten & CommandBehavior.CloseConnection) != 0) _verbindung.Close();
		}
	}

	/// <summary>Wirft den Fehler des Servers ein einziges Mal und ordnet ihn zuvor dem Auftrag zu.</summary>
	private void WirfFehler()
	{
		// The error is raised at most once; later paths that also reach ReadyForQuery, such as
		// Close after a failed Read, stay silent.
		if (_antwort.Fehler is { } fehler && !_fehlerGemeldet)
		{
			_fehlerGemeldet = true;
			// The error is tied to the command before it is thrown, so the command can report it
			// together with the statement that failed.
			if (Auftrag is { } auftrag) _verbindung.Zuordnen(auftrag, fehler, _antwort.FehlerAnweisung);
			throw fehler;
		}
	}

	/// <summary>Füllt die Ausgabeparameter des Auftrags aus der vorgemerkten ersten Zeile.</summary>
	private void FuelleAusgaben(PgAuftrag auftrag)
	{
		// The output parameters are read through the normal getters, which require a current row;
		// the flag is reset afterwards so the pre-read row is still handed out to the first Read.
		_aufZeile = true;
		try { auftrag.Ausgaben(this, _antwort.Anweisung); }
		finally { _aufZeile = false; }
	}

	/// <summary>Ob ein Fehler die Antwort abreißt: ein Serverfehler nur, wenn er das Ergebnis eines Abbruchs ist, jeder andere immer.</summary>
	private bool Zerbricht(Exception fehler)
		=> fehler is not PgException { IsServerError: true } || ReferenceEquals(_antwort?.Abbruch?.Ergebnis, fehler);

	private Exception Abriss(Exception fehler, CancellationToken abbruch)
	{
		// Every flag is set to "ended" before the connection is told of the failure, so no later
		// call reads again from a broken stream.
		_antwortZuEnde = true;
		_mengeZuEnde = true;
		_aufZeile = false;
		_vorgemerkt = false;
		return _verbindung.Scheitern(_antwort, fehler, "beim Lesen der Antwort", abbruch);
	}

	/// <summary>Hängt jeder Spalte der Menge ihren Katalogeintrag an, soweit der Katalog ihn kennt.</summary>
	private void HaengeKatalogAn()
	{
		if (_katalog is null) return;
		// Columns without a table, or not in the catalog, keep their Katalog value unchanged.
		foreach (var spalte in _spalten)
			if (_katalog.TryGetValue((spalte.TabellenOid, spalte.Spaltennummer), out var eintrag))
				spalte.Katalog = eintrag;
	}

	private void PruefeOffen()
	{
		if (_geschlossen) throw new InvalidOperationException("Der Leser ist geschlossen.");
	}

	private PgSpalte Spalte(int ordinal)
	{
		PruefeOffen();
		// The unsigned compare also rejects negative ordinals: -1 becomes 4294967295, which is
		// above any length.
		if ((uint)ordinal >= (uint)_spalten.Length)
			throw new IndexOutOfRangeException($"Die Spalte {ordinal} gibt es nicht; die Menge hat {_spalten.Length} Spalten.");
		return _spalten[ordinal];
	}

	private void PruefeZeile(int ordinal)
	{
		Spalte(ordinal);
		if (!_aufZeile) throw new InvalidOperationException("Keine aktuelle Zeile: zuerst Read aufrufen (und nur, solange es true liefert).");
	}

	private Roher Roh(int ordinal)
	{
		PruefeZeile(ordinal);
		var spalte = _spalten[ordinal];
		// Void columns count as NULL in the same way IsDBNull does, so the typed getters and
		// IsDBNull always agree.
		if (_antwort.IstNull(ordinal) || spalte.Typ.Art == PgArt.Void)
			throw new InvalidCastException($"Die Spalte {ordinal} ({spalte.Name}) ist NULL; IsDBNull fragt das vorher ab.");
		return new Roher(spalte, _antwort.Wert(ordinal));
	}

	/// <summary>Jeder ganzzahlige Wert der Spalte als long; andere Typen werfen.</summary>
	private long Ganzzahl(int ordinal, string ziel)
	{
		var (spalte, wert) = Roh(ordinal);
		return spalte.Typ.Art switch
		{
			PgArt.Int2 => PgWerte.Int2(spalte.Typ, spalte.Binaer, wert),
			PgArt.Int4 => PgWerte.Int4(spalte.Typ, spalte.Binaer, wert),
			PgArt.Int8 => PgWerte.Int8(spalte.Typ, spalte.Binaer, wert),
			PgArt.Oid => PgWerte.Oid(spalte.Typ, spalte.Binaer, wert),
			PgArt.Char => PgWerte.Zeichen(spalte.Typ, spalte.Binaer, wert),
			_ => throw Falsch(spalte, ziel),
		};
	}

	/// <summary>Die Umwandlung in einen beliebigen Zieltyp, nach der Art der Spalte; zuletzt über GetValue.</summary>
	private object Umwandeln(int ordinal, System.Type ziel)
	{
		if (ziel == typeof(int)) return GetInt32(ordinal);
		if (ziel == typeof(long)) return GetInt64(ordinal);
		if (ziel == typeof(short)) return GetInt16(ordinal);
		if (ziel == typeof(byte)) return GetByte(ordinal);
		if (ziel == typeof(bool)) return GetBoolean(ordinal);
		if (ziel == typeof(double)) return GetDouble(ordinal);
		if (ziel == typeof(float)) return GetFloat(ordinal);
		if (ziel == typeof(decimal)) return GetDecimal(ordinal);
		if (ziel == typeof(DateTime)) return GetDateTime(ordinal);
		if (ziel == typeof(Guid)) return GetGuid(ordinal);
		if (ziel == typeof(char)) return GetChar(ordinal);
		if (ziel == typeof(Stream)) return GetStream(ordinal);
		if (ziel == typeof(TextReader)) return GetTextReader(ordinal);
		var (spalte, wert) = Roh(ordinal);
		var typ = spalte.Typ;
		// Only Oid reads directly as uint; integer columns go through a checked cast, so a
		// negative int4 throws.
		if (ziel == typeof(uint)) return typ.Art is PgArt.Oid ? PgWerte.Oid(typ, spalte.Binaer, wert) : checked((uint)Ganzzahl(ordinal, "uint"));
		if (ziel == typeof(TimeSpan)) return typ.Art switch { PgArt.Time => PgWerte.Zeit(typ, spalte.Binaer, wert), PgArt.Interval => PgWerte.Zeitspanne(typ, spalte.Binaer, wert), _ => throw Falsch(spalte, "TimeSpan") };
		// For timestamptz the offset comes from the DateTime kind that Zeitpunkt returns.
		if (ziel == typeof(DateTimeOffset)) return typ.Art switch { PgArt.TimeTz => PgWerte.ZeitMitZone(typ, spalte.Binaer, wert), PgArt.TimestampTz => new DateTimeOffset(PgWerte.Zeitpunkt(typ, spalte.Binaer, wert)), _ => throw Falsch(spalte, "DateTimeOffset") };
		if (ziel == typeof(System.DateOnly)) return typ.Art is PgArt.Date ? System.DateOnly.FromDateTime(PgWerte.Datum(typ, spalte.Binaer, wert)) : throw Falsch(spalte, "DateOnly");
		if (ziel == typeof(System.TimeOnly))
		{
			if (typ.Art is not PgArt.Time) throw Falsch(spalte, "TimeOnly");
			var zeit = PgWerte.Zeit(typ, spalte.Binaer, wert);
			// 864,000,000,000 ticks is exactly 24 hours; time allows 24:00:00, which TimeOnly
			// cannot hold.
			if (zeit.Ticks >= 864_000_000_000L) throw new InvalidCastException("24:00:00 lässt sich nicht als TimeOnly darstellen.");
			return System.TimeOnly.FromTimeSpan(zeit);
		}
		if (ziel == typeof(byte[]))
		{
			// A binary value of unknown type is handed out as its raw bytes.
			if (typ.Art is PgArt.Unbekannt && spalte.Binaer) return wert.ToArray();
			if (typ.Art is not PgArt.Bytea) throw Falsch(spalte, "byte[]");
			return PgWerte.Bytea(typ, spalte.Binaer, wert);
		}
		if (ziel == typeof(IPAddress))
		{
			if (typ.Art is not (PgArt.Inet or PgArt.Cidr)) throw Falsch(spalte, "IPAddress");
			return PgWerte.Netz(typ, spalte.Binaer, wert).Adresse;
		}
		if (ziel == typeof((IPAddress, int)))
		{
			if (typ.Art is not (PgArt.Inet or PgArt.Cidr)) throw Falsch(spalte, "(IPAddress, int)");
			return PgWerte.Netz(typ, spalte.Binaer, wert);
		}
		if (ziel == typeof(PhysicalAddress))
		{
			if (typ.Art is not PgArt.Macaddr) throw Falsch(spalte, "PhysicalAddress");
			return PgWerte.Mac(typ, spalte.Binaer, wert);
		}
		// Ein Array, das in einem anderen Arraytyp verlangt wird: mit NULL-fähigen Elementen gelesen.
		if (typ.Art is PgArt.Array && ziel.IsArray && ziel != typ.ClrTyp
			&& PgArrays.WertNullbar(typ, spalte.Binaer, wert) is { } nullbar && ziel.IsInstanceOfType(nullbar))
			return nullbar;
		var allgemein = GetValue(ordinal);
		// The final fallback accepts the boxed value from GetValue only if it is already an
		// instance of the target type, so no conversion happens here.
		return ziel.IsInstanceOfType(allgemein) ? allgemein : throw Falsch(spalte, ziel.Name);
	}

	private static InvalidCastException Falsch(PgSpalte s, string ziel)
		=> new($"Die Spalte {s.Name} vom Typ {s.Typname} lässt sich nicht als {ziel} lesen (ihr Typ ist {s.Typ.ClrTyp.Name}).");

	/// <summary>Die beiden fertigen Antworten, statt sie je Aufruf neu anzulegen.</summary>
	private static readonly Task<bool> Ja = Task.FromResult(true), Nein = Task.FromResult(false);

	/// <summary>Spalte und unveränderter Wert der aktuellen Zeile, ohne Kopie.</summary>
	private readonly ref struct Roher
	{
		private readonly PgSpalte _spalte;
		private readonly ReadOnlySpan<byte> _wert;

		public Roher(PgSpalte spalte, ReadOnlySpan<byte> wert)
		{
			_spalte = spalte;
			_wert = wert;
		}

		public void Deconstruct(out PgSpalte spalte, out ReadOnlySpan<byte> wert)
		{
			spalte = _spalte;
			wert = _wert;
		}
	}
}
