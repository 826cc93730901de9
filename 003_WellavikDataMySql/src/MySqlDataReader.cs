/*
 * Reads the result sets of a sequence of statement steps strictly forward over one connection. The
 * first step comes from ErsteMengeAsync and later ones from WeiterAsync, which sends each
 * remaining step of the MyAblauf and switches _antwort to its response. The reader pulls events
 * from that response: a set header fills _spalten, rows move the current-row flag, and
 * OUT-parameter sets are copied into parameters. Before moving to the next response, the finished
 * one's counters are booked into the reader totals. Every typed getter goes through Roh or Spalte,
 * which check the open state, the ordinal, the current row and NULL before MyWerte converts the
 * raw bytes in text or binary form. Close drains whatever is left, may report warnings and hands
 * the connection back.
 */
namespace Wellavik.Data.MySql
{
    using global::System;
    using global::System.Collections;
    using global::System.Data;
    using global::System.Data.Common;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.IO;
    using global::System.Runtime.CompilerServices;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using global::Wellavik.Data.MySql.Protokoll;
    using global::System.Collections.ObjectModel;

    /// <summary>
    ///     Reiner Vorwaertsleser ueber die Ergebnismengen eines Ablaufs; jeder weitere Schritt
    ///     kommt von <see cref='MyAblauf.Naechster' />.
    /// </summary>
    public sealed class MySqlDataReader : DbDataReader, IDbColumnSchemaGenerator
    {
        /// <summary>
        /// Cached completed tasks, so ReadAsync and IsDBNullAsync return without allocating when
        /// the answer is known synchronously.
        /// </summary>
        private static readonly Task<bool> Ja = Task.FromResult(true);
        private static readonly Task<bool> Nein = Task.FromResult(false);

        private readonly MySqlConnection _verbindung;
        /// <summary>
        /// When null, WeiterAsync marks the reader finished at once and closing skips draining, so
        /// only preset columns or nothing can be produced.
        /// </summary>
        private readonly MyAblauf? _ablauf;
        /// <summary>
        /// Restarted on every Read, ReadAsync, NextResult and close-time drain; the protocol path
        /// dereferences it with !, so it has to be present whenever _vorgegeben is null.
        /// </summary>
        private readonly MyFrist? _frist;
        private readonly CommandBehavior _verhalten;
        /// <summary>
        /// Preset columns: NaechsteMengeAsync offers them as one set and never touches the response
        /// stream. _mengeZuEnde stays true, so Read on that set returns false.
        /// </summary>
        private readonly MySpalte[]? _vorgegeben;
        private readonly MyNulldatum _nulldatum;
        private readonly bool _nulldatumAlsText;

        /// <summary>
        /// Response to the step currently being read; WeiterAsync replaces it, and Verbuche books
        /// it once.
        /// </summary>
        private MyAntwort? _antwort;
        private MySchritt? _schritt;
        private MySpalte[] _spalten = Array.Empty<MySpalte>();
        /// <summary>
        /// True only after a row was delivered to the caller; PruefeZeile rejects value access
        /// otherwise.
        /// </summary>
        private bool _aufZeile;
        /// <summary>
        /// A row already consumed by VorschauAsync to learn HasRows; the next Read delivers it
        /// without reading from the response.
        /// </summary>
        private bool _vorgemerkt;
        /// <summary>
        /// Starts true so that Read before any set header, or after a set ends, returns false
        /// without touching _antwort.
        /// </summary>
        private bool _mengeZuEnde = true;
        /// <summary>
        /// No further steps will be sent; set when the steps run out and on any error path.
        /// </summary>
        private bool _fertig;
        private bool _geschlossen;
        /// <summary>
        /// Whether the current response's affected rows, last id and warnings are already in the
        /// totals. It starts true because there is no response yet, and it is set again on failure
        /// so a failed response is never booked.
        /// </summary>
        private bool _abgerechnet = true;
        private bool _hatZeilen;
        /// <summary>
        /// Guarantees that a response's error goes through Fehlerfall and is thrown only once, even
        /// if several paths call WirfFehler.
        /// </summary>
        private bool _fehlerGemeldet;
        private bool _vorgegebenGelesen;
        /// <summary>
        /// Stays null until some response reports an affected count, which makes RecordsAffected
        /// return -1.
        /// </summary>
        private ulong? _betroffen;
        private long _letzteId;
        private int _warnungen;
        /// <summary>
        /// Number of set headers entered; CommandBehavior.SingleResult stops after the first.
        /// </summary>
        private int _mengen;
        /// <summary>
        /// Rows counted in the current set only, reset per set; used by CommandBehavior.SingleRow.
        /// </summary>
        private long _zeilen;

        internal MySqlDataReader(MySqlConnection verbindung, MyAblauf? ablauf, MyFrist? frist,
            CommandBehavior verhalten, MySpalte[]? vorgegeben)
        {
            _verbindung = verbindung;
            _ablauf = ablauf;
            _frist = frist;
            _verhalten = verhalten;
            _vorgegeben = vorgegeben;
            var einstellungen = verbindung.Einstellungen;
            // Either setting turns zero dates into the minimum value; with neither, MyWerte is
            // told to fail on them.
            _nulldatum = einstellungen.AllowZeroDateTime || einstellungen.ConvertZeroDateTime
                ? MyNulldatum.Kleinstwert
                : MyNulldatum.Fehler;
            // Only AllowZeroDateTime lets GetString return a date column as its raw text.
            _nulldatumAlsText = einstellungen.AllowZeroDateTime;
        }

        /// <summary>Unterdrueckt das Melden der Warnungen beim Schliessen.</summary>
        internal bool OhneWarnungen { get; set; }

        public override int FieldCount
        {
            get
            {
                PruefeOffen();
                return _spalten.Length;
            }
        }

        public override bool HasRows => _hatZeilen;
        public override bool IsClosed => _geschlossen;

        public override int RecordsAffected
        {
            get
            {
                var gesamt = _betroffen;
                // The current response is added while it is not yet booked, so the value is right
                // mid-stream without counting twice: booked total 3 plus unbooked 2 gives 5. After
                // Verbuche, _betroffen already holds 5 and nothing is added.
                if (!_abgerechnet && _antwort?.Betroffen is { } eben)
                {
                    gesamt = gesamt.GetValueOrDefault() + eben;
                }
                // Clamped to int.MaxValue; -1 when no response reported a count.
                return gesamt is { } wert ? (int)Math.Min(int.MaxValue, wert) : -1;
            }
        }

        public override int Depth => 0;
        internal MyAntwort? Antwort => _antwort;

        public override object this[int ordinal] => GetValue(ordinal);

        public override object this[string name] => GetValue(GetOrdinal(name));

        /// <summary>
        /// Prefers a nonzero id of the still unbooked response, otherwise the last nonzero id
        /// booked by Verbuche.
        /// </summary>
        internal long LetzteId => _antwort is { LetzteId: not 0 } eben && !_abgerechnet
            ? eben.LetzteId
            : _letzteId;

        /// <summary>Der rohe Wert einer Spalte als Text; null fuer NULL.</summary>
        internal string? Rohtext(int ordinal) =>
            IsDBNull(ordinal) ? null : MyLeser.Text(_antwort!.Wert(ordinal), 1048576);

        public override string GetName(int ordinal) => Spalte(ordinal).Name;

        public override string GetDataTypeName(int ordinal) => Spalte(ordinal).Typname;

        [return: DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
        public override Type GetFieldType(int ordinal) => Spalte(ordinal).ClrTyp;

        /// <summary>
        /// An exact match wins over a case-insensitive one, so with columns "id" and "ID" the name
        /// "ID" finds the second. Among equal matches the lowest ordinal wins.
        /// </summary>
        public override int GetOrdinal(string name)
        {
            ArgumentNullException.ThrowIfNull(name);
            PruefeOffen();
            for (var i = 0; i < _spalten.Length; i++)
            {
                if (string.Equals(_spalten[i].Name, name, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            for (var i = 0; i < _spalten.Length; i++)
            {
                if (string.Equals(_spalten[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            throw new IndexOutOfRangeException($"Die Spalte „{name}“ gibt es nicht.");
        }

        public override bool IsDBNull(int ordinal)
        {
            PruefeZeile(ordinal);
            // A column whose type is itself NULL counts as NULL even when the row carries bytes
            // for it.
            return _antwort!.IstNull(ordinal) || _spalten[ordinal].Art == MyArt.Null;
        }

        public override Task<bool> IsDBNullAsync(int ordinal, CancellationToken cancellationToken)
        {
            try
            {
                // The check never waits, so it runs synchronously; exceptions are returned as
                // faulted tasks instead of being thrown from the call.
                return IsDBNull(ordinal) ? Ja : Nein;
            }
            catch (Exception fehler)
            {
                return Task.FromException<bool>(fehler);
            }
        }

        public override object GetValue(int ordinal) => IsDBNull(ordinal)
            ? DBNull.Value
            : Umwandle(_spalten[ordinal], _antwort!.Wert(ordinal), _antwort.Binaer);

        /// <summary>Der Wert einer Spalte: in der Art, die <see cref='MySpalte.ClrTyp' /> sagt.</summary>
        private object Umwandle(MySpalte s, ReadOnlySpan<byte> b, bool bin)
        {
            // Checked casts make a value outside the CLR type's range throw OverflowException
            // instead of wrapping. Year columns read as int, and every kind not listed falls back
            // to text.
            return s.Art switch
            {
                MyArt.Bool => MyWerte.Ganzzahl(s, bin, b) != 0,
                MyArt.SByte => checked((sbyte)MyWerte.Ganzzahl(s, bin, b)),
                MyArt.Byte => checked((byte)MyWerte.OhneVorzeichen(s, bin, b)),
                MyArt.Int16 => checked((short)MyWerte.Ganzzahl(s, bin, b)),
                MyArt.UInt16 => checked((ushort)MyWerte.OhneVorzeichen(s, bin, b)),
                MyArt.Int32 or MyArt.Jahr => checked((int)MyWerte.Ganzzahl(s, bin, b)),
                MyArt.UInt32 => checked((uint)MyWerte.OhneVorzeichen(s, bin, b)),
                MyArt.Int64 => MyWerte.Ganzzahl(s, bin, b),
                MyArt.UInt64 => MyWerte.OhneVorzeichen(s, bin, b),
                MyArt.Bit => MyWerte.Bit(s, b),
                MyArt.Dezimal => MyWerte.Dezimal(s, b),
                MyArt.Float => MyWerte.Float(s, bin, b),
                MyArt.Double => MyWerte.Double(s, bin, b),
                MyArt.Zeitpunkt => MyWerte.Zeitpunkt(s, bin, b, _nulldatum),
                MyArt.Zeit => MyWerte.Zeit(s, bin, b),
                MyArt.Guid => MyWerte.Guid(s, b),
                MyArt.Bytes => b.ToArray(),
                MyArt.Vektor => MyWerte.Vektor(s, b),
                _ => MyWerte.Text(b),
            };
        }

        public override int GetValues(object[] values)
        {
            ArgumentNullException.ThrowIfNull(values);
            // Fills only as many slots as both the array and the row allow, and returns that
            // count; extra slots stay untouched.
            var anzahl = Math.Min(values.Length, _spalten.Length);
            for (var i = 0; i < anzahl; i++)
            {
                values[i] = GetValue(i);
            }
            return anzahl;
        }

        /// <summary>
        /// Any nonzero integer counts as true, so 2 gives true. Non-integer kinds throw
        /// InvalidCastException from Lang.
        /// </summary>
        public override bool GetBoolean(int ordinal) => Lang(ordinal, "bool") != 0;

        /// <summary>
        /// Checked: -1 or 256 throws OverflowException rather than wrapping to 255 or 0.
        /// </summary>
        public override byte GetByte(int ordinal) => checked((byte)Lang(ordinal, "byte"));

        public override short GetInt16(int ordinal) => checked((short)Lang(ordinal, "short"));

        public override int GetInt32(int ordinal) => checked((int)Lang(ordinal, "int"));

        public override long GetInt64(int ordinal) => Lang(ordinal, "long");

        public override float GetFloat(int ordinal)
        {
            var (s, b, bin) = Roh(ordinal);
            // Double and decimal are narrowed to float and may lose precision; integer kinds go
            // through Lang and then to float.
            return s.Art switch
            {
                MyArt.Float => MyWerte.Float(s, bin, b),
                MyArt.Double => (float)MyWerte.Double(s, bin, b),
                MyArt.Dezimal => (float)MyWerte.Dezimal(s, b),
                _ when IstGanzzahl(s.Art) => Lang(ordinal, "float"),
                _ => throw Falsch(s, "float"),
            };
        }

        public override double GetDouble(int ordinal)
        {
            var (s, b, bin) = Roh(ordinal);
            return s.Art switch
            {
                MyArt.Double => MyWerte.Double(s, bin, b),
                MyArt.Float => MyWerte.Float(s, bin, b),
                MyArt.Dezimal => (double)MyWerte.Dezimal(s, b),
                _ when IstGanzzahl(s.Art) => Lang(ordinal, "double"),
                _ => throw Falsch(s, "double"),
            };
        }

        public override decimal GetDecimal(int ordinal)
        {
            var (s, b, bin) = Roh(ordinal);
            // UInt64 and Bit use ULang, so values above long.MaxValue still convert; other
            // integers use Lang.
            return s.Art switch
            {
                MyArt.Dezimal => MyWerte.Dezimal(s, b),
                MyArt.Double => (decimal)MyWerte.Double(s, bin, b),
                MyArt.Float => (decimal)MyWerte.Float(s, bin, b),
                MyArt.UInt64 or MyArt.Bit => (decimal)ULang(ordinal, "decimal"),
                _ when IstGanzzahl(s.Art) => Lang(ordinal, "decimal"),
                _ => throw Falsch(s, "decimal"),
            };
        }

        public override DateTime GetDateTime(int ordinal)
        {
            var (s, b, bin) = Roh(ordinal);
            // Only date-time columns qualify; a zero date follows the _nulldatum mode chosen in
            // the constructor.
            if (s.Art != MyArt.Zeitpunkt)
            {
                throw Falsch(s, nameof(DateTime));
            }
            return MyWerte.Zeitpunkt(s, bin, b, _nulldatum);
        }

        public override Guid GetGuid(int ordinal)
        {
            var (s, b, _) = Roh(ordinal);
            if (s.Art != MyArt.Guid)
            {
                throw Falsch(s, nameof(Guid));
            }
            return MyWerte.Guid(s, b);
        }

        public override string GetString(int ordinal)
        {
            var (s, b, bin) = Roh(ordinal);
            // No numeric-to-text conversion: decimals return their wire text, dates qualify only
            // under AllowZeroDateTime, and other kinds throw.
            return s.Art switch
            {
                MyArt.Dezimal => MyWerte.Text(b),
                MyArt.Zeitpunkt when _nulldatumAlsText => MyWerte.ZeitpunktText(s, bin, b),
                MyArt.Text or MyArt.Json => MyWerte.Text(b),
                _ => throw Falsch(s, "string"),
            };
        }

        public override char GetChar(int ordinal)
        {
            var wert = GetString(ordinal);
            // The first character of the text; an empty string throws instead of returning a
            // default character.
            return wert is { Length: > 0 } ? wert[0] : throw new InvalidCastException("Der Wert ist leer.");
        }

        /// <summary>
        /// A null buffer asks for the total length. An offset at or past the end gives 0. Otherwise
        /// n = min(length, bytes left, buffer room): a 10-byte value with offset 4, length 100 and
        /// 3 free buffer slots copies bytes 4 to 6 and returns 3.
        /// </summary>
        public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
        {
            var (s, b, _) = Roh(ordinal);
            if (s.Art != MyArt.Bytes)
            {
                throw Falsch(s, "byte[]");
            }
            ArgumentOutOfRangeException.ThrowIfNegative(dataOffset);
            if (buffer is null)
            {
                return b.Length;
            }
            if (dataOffset >= b.Length)
            {
                return 0;
            }
            var n = (int)Math.Min(Math.Min(length, b.Length - dataOffset), buffer.Length - bufferOffset);
            b.Slice((int)dataOffset, n).CopyTo(buffer.AsSpan(bufferOffset, n));
            return n;
        }

        /// <summary>
        /// Same scheme as GetBytes, but on the string from GetString, so it has the same type rules
        /// and counts characters.
        /// </summary>
        public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
        {
            var wert = GetString(ordinal);
            if (buffer is null)
            {
                return wert.Length;
            }
            if (dataOffset >= wert.Length)
            {
                return 0;
            }
            var n = (int)Math.Min(Math.Min(length, wert.Length - dataOffset), buffer.Length - bufferOffset);
            wert.AsSpan((int)dataOffset, n).CopyTo(buffer.AsSpan(bufferOffset));
            return n;
        }

        public override Stream GetStream(int ordinal)
        {
            var (s, b, _) = Roh(ordinal);
            if (s.Art is not (MyArt.Bytes or MyArt.Text or MyArt.Json))
            {
                throw Falsch(s, nameof(Stream));
            }
            // ToArray copies the bytes, so the stream is independent of the response buffer; it is
            // read-only.
            return new MemoryStream(b.ToArray(), writable: false);
        }

        public override TextReader GetTextReader(int ordinal)
        {
            var s = Spalte(ordinal);
            if (s.Art is not (MyArt.Text or MyArt.Json))
            {
                throw Falsch(s, nameof(TextReader));
            }
            return new StringReader(GetString(ordinal));
        }

        /// <summary>
        /// Dispatches on T so that common types reuse the typed getters; for value types each
        /// typeof test is a constant, so the JIT keeps only one branch.
        /// </summary>
        public override T GetFieldValue<T>(int ordinal)
        {
            // Asked as object, NULL comes back as DBNull.Value, as GetValue gives it.
            if (typeof(T) == typeof(object))
            {
                return (T)GetValue(ordinal);
            }
            if (IsDBNull(ordinal))
            {
                if (typeof(T) == typeof(DBNull))
                {
                    return (T)(object)DBNull.Value;
                }
                // A NULL can only be returned as null for reference types and Nullable<>; DBNull
                // gets DBNull.Value, and every other value type throws.
                if (default(T) is not null)
                {
                    throw new InvalidCastException(
                        $"Die Spalte {ordinal} ({_spalten[ordinal].Name}) ist NULL; lesen lässt sie sich als NULL-fähiger Typ oder als object.");
                }
                return default!;
            }

            if (typeof(T) == typeof(int))
            {
                var wert = GetInt32(ordinal);
                // Unsafe.As only reinterprets the reference; it is correct here because the typeof
                // test proved T is exactly int. The same holds for each branch below.
                return Unsafe.As<int, T>(ref wert);
            }
            if (typeof(T) == typeof(long))
            {
                var wert = GetInt64(ordinal);
                return Unsafe.As<long, T>(ref wert);
            }
            if (typeof(T) == typeof(short))
            {
                var wert = GetInt16(ordinal);
                return Unsafe.As<short, T>(ref wert);
            }
            if (typeof(T) == typeof(bool))
            {
                var wert = GetBoolean(ordinal);
                return Unsafe.As<bool, T>(ref wert);
            }
            if (typeof(T) == typeof(double))
            {
                var wert = GetDouble(ordinal);
                return Unsafe.As<double, T>(ref wert);
            }
            if (typeof(T) == typeof(float))
            {
                var wert = GetFloat(ordinal);
                return Unsafe.As<float, T>(ref wert);
            }
            if (typeof(T) == typeof(decimal))
            {
                var wert = GetDecimal(ordinal);
                return Unsafe.As<decimal, T>(ref wert);
            }
            if (typeof(T) == typeof(DateTime))
            {
                var wert = GetDateTime(ordinal);
                return Unsafe.As<DateTime, T>(ref wert);
            }
            if (typeof(T) == typeof(Guid))
            {
                var wert = GetGuid(ordinal);
                return Unsafe.As<Guid, T>(ref wert);
            }
            if (typeof(T) == typeof(byte))
            {
                var wert = GetByte(ordinal);
                return Unsafe.As<byte, T>(ref wert);
            }
            if (typeof(T) == typeof(sbyte))
            {
                var wert = checked((sbyte)Lang(ordinal, "sbyte"));
                return Unsafe.As<sbyte, T>(ref wert);
            }
            if (typeof(T) == typeof(ushort))
            {
                var wert = checked((ushort)ULang(ordinal, "ushort"));
                return Unsafe.As<ushort, T>(ref wert);
            }
            if (typeof(T) == typeof(uint))
            {
                var wert = checked((uint)ULang(ordinal, "uint"));
                return Unsafe.As<uint, T>(ref wert);
            }
            if (typeof(T) == typeof(ulong))
            {
                var wert = ULang(ordinal, "ulong");
                return Unsafe.As<ulong, T>(ref wert);
            }
            if (typeof(T) == typeof(TimeSpan))
            {
                var wert = Zeitspanne(ordinal);
                return Unsafe.As<TimeSpan, T>(ref wert);
            }
            if (typeof(T) == typeof(string))
            {
                return (T)(object)GetString(ordinal);
            }
            if (typeof(T) == typeof(int?))
            {
                // Nullable branches are reached only for non-NULL values, since NULL returned
                // earlier; the value is wrapped and reinterpreted like the plain case.
                int? wert = GetInt32(ordinal);
                return Unsafe.As<int?, T>(ref wert);
            }
            if (typeof(T) == typeof(long?))
            {
                long? wert = GetInt64(ordinal);
                return Unsafe.As<long?, T>(ref wert);
            }
            if (typeof(T) == typeof(short?))
            {
                short? wert = GetInt16(ordinal);
                return Unsafe.As<short?, T>(ref wert);
            }
            if (typeof(T) == typeof(bool?))
            {
                bool? wert = GetBoolean(ordinal);
                return Unsafe.As<bool?, T>(ref wert);
            }
            if (typeof(T) == typeof(double?))
            {
                double? wert = GetDouble(ordinal);
                return Unsafe.As<double?, T>(ref wert);
            }
            if (typeof(T) == typeof(float?))
            {
                float? wert = GetFloat(ordinal);
                return Unsafe.As<float?, T>(ref wert);
            }
            if (typeof(T) == typeof(decimal?))
            {
                decimal? wert = GetDecimal(ordinal);
                return Unsafe.As<decimal?, T>(ref wert);
            }
            if (typeof(T) == typeof(DateTime?))
            {
                DateTime? wert = GetDateTime(ordinal);
                return Unsafe.As<DateTime?, T>(ref wert);
            }
            if (typeof(T) == typeof(Guid?))
            {
                Guid? wert = GetGuid(ordinal);
                return Unsafe.As<Guid?, T>(ref wert);
            }
            if (typeof(T) == typeof(byte?))
            {
                byte? wert = GetByte(ordinal);
                return Unsafe.As<byte?, T>(ref wert);
            }
            if (typeof(T) == typeof(sbyte?))
            {
                sbyte? wert = checked((sbyte)Lang(ordinal, "sbyte"));
                return Unsafe.As<sbyte?, T>(ref wert);
            }
            if (typeof(T) == typeof(ushort?))
            {
                ushort? wert = checked((ushort)ULang(ordinal, "ushort"));
                return Unsafe.As<ushort?, T>(ref wert);
            }
            if (typeof(T) == typeof(uint?))
            {
                uint? wert = checked((uint)ULang(ordinal, "uint"));
                return Unsafe.As<uint?, T>(ref wert);
            }
            if (typeof(T) == typeof(ulong?))
            {
                ulong? wert = ULang(ordinal, "ulong");
                return Unsafe.As<ulong?, T>(ref wert);
            }
            if (typeof(T) == typeof(TimeSpan?))
            {
                TimeSpan? wert = Zeitspanne(ordinal);
                return Unsafe.As<TimeSpan?, T>(ref wert);
            }

            // Remaining types are handled by Umwandeln on the underlying type, so DateOnly? is
            // treated as DateOnly and boxed back.
            return (T)Umwandeln(ordinal, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        public override DataTable? GetSchemaTable()
        {
            PruefeOffen();
            // Null when no set is open or the set has no columns.
            return _spalten.Length == 0 ? null : MySpaltenschema.Tabelle(_spalten);
        }

        public ReadOnlyCollection<DbColumn> GetColumnSchema()
        {
            PruefeOffen();
            return MySpaltenschema.Spalten(_spalten);
        }

        public override bool Read()
        {
            PruefeOffen();
            _frist?.Beginne();
            // Fast path: when the answer is already buffered or decided, no async machinery runs;
            // otherwise the call blocks on the async path.
            if (VersucheZeile(fuerAufrufer: true, out var zeile))
            {
                return zeile;
            }
            return ZeileAsync(fuerAufrufer: true, CancellationToken.None).AsTask().GetAwaiter().GetResult();
        }

        public override Task<bool> ReadAsync(CancellationToken cancellationToken)
        {
            try
            {
                PruefeOffen();
                _frist?.Beginne();
                // <see cref='VersucheZeile' />: was schon gelesen vorliegt, ohne Task-Objekt.
                if (VersucheZeile(fuerAufrufer: true, out var zeile))
                {
                    return zeile ? Ja : Nein;
                }
                var pruefung = ZeileAsync(fuerAufrufer: true, cancellationToken);
                // A synchronously finished read still returns the cached tasks; only genuinely
                // pending reads allocate a Task.
                return pruefung.IsCompletedSuccessfully ? pruefung.Result ? Ja : Nein : pruefung.AsTask();
            }
            catch (Exception fehler)
            {
                return Task.FromException<bool>(fehler);
            }
        }

        /// <summary>
        /// Blocks on the async implementation, with no cancellation.
        /// </summary>
        public override bool NextResult() => NaechsteMengeAsync(CancellationToken.None).AsTask().GetAwaiter().GetResult();

        public override Task<bool> NextResultAsync(CancellationToken cancellationToken) =>
            NaechsteMengeAsync(cancellationToken).AsTask();

        public override void Close() => SchliesseAsync().AsTask().GetAwaiter().GetResult();

        public override Task CloseAsync() => SchliesseAsync().AsTask();

        public override async ValueTask DisposeAsync()
        {
            await SchliesseAsync().ConfigureAwait(false);
            await base.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Disposal closes the reader only when disposing; finalizer-driven calls skip Close.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        /// <summary>Steigt in die erste Ergebnismenge ein.</summary>
        internal async ValueTask ErsteMengeAsync(CancellationToken abbruch) =>
            await NaechsteMengeAsync(abbruch).ConfigureAwait(false);

        /// <summary>
        /// Moves to the next set with columns. It drains the unread rows of the current set without
        /// exposing them, resets the per-set state, then walks events and steps until a set header
        /// or the end.
        /// </summary>
        private async ValueTask<bool> NaechsteMengeAsync(CancellationToken abbruch)
        {
            PruefeOffen();
            // The preset set is offered once; the second call clears the columns and returns
            // false. An empty preset array returns false on the first call.
            if (_vorgegeben is not null)
            {
                _aufZeile = false;
                if (_vorgegebenGelesen)
                {
                    _spalten = Array.Empty<MySpalte>();
                    return false;
                }
                _vorgegebenGelesen = true;
                _spalten = _vorgegeben;
                return _spalten.Length != 0;
            }
            _frist!.Beginne();
            try
            {
                // The remaining rows are consumed with fuerAufrufer false, so they are neither
                // measured nor shown to the caller.
                while (!_mengeZuEnde)
                {
                    await ZeileAsync(fuerAufrufer: false, abbruch).ConfigureAwait(false);
                }
                _spalten = Array.Empty<MySpalte>();
                _aufZeile = false;
                _hatZeilen = false;
                _vorgemerkt = false;
                _zeilen = 0;
                // After the first set, SingleResult consumes every remaining response and step,
                // copying OUT values, so the connection is free again.
                if ((_verhalten & CommandBehavior.SingleResult) != 0 && _mengen > 0)
                {
                    await RestAsync(abbruch).ConfigureAwait(false);
                    return false;
                }
                while (true)
                {
                    // When the current response is exhausted, WeiterAsync books it and sends the
                    // next step; false means no steps remain.
                    if (_antwort is null || _antwort.ZuEnde)
                    {
                        if (await WeiterAsync(abbruch).ConfigureAwait(false))
                        {
                            continue;
                        }
                        return false;
                    }
                    switch (await _antwort.NaechstesAsync(abbruch).ConfigureAwait(false))
                    {
                        case MyEreignis.Menge:
                            _spalten = _antwort.Spalten;
                            _mengen++;
                            _mengeZuEnde = false;
                            // Reads one event ahead so HasRows is correct right after NextResult.
                            await VorschauAsync(abbruch).ConfigureAwait(false);
                            return true;
                        case MyEreignis.OhneMenge:
                        case MyEreignis.Ende:
                        case MyEreignis.Abbruch:
                            // Statements without a result set and response ends are skipped, so
                            // NextResult only stops at a set with columns or at the very end; an
                            // error in place of the header is raised by WeiterAsync.
                            continue;
                        // An OUT-parameter set is copied into the step's parameters and never
                        // shown to the caller as a result set.
                        case MyEreignis.Ausgabe:
                            UebernimmAusgaben();
                            continue;
                        default:
                            // Rows or set ends without an open set mean the stream is out of step.
                            throw MyFehler.Unlesbar("eine Zeile ausserhalb einer Ergebnismenge");
                    }
                }
            }
            catch (Exception fehler) when (Zerbricht(fehler))
            {
                throw Abriss(fehler, abbruch);
            }
        }

        /// <summary>
        /// Reads the first event after a set header. A row is held back through _vorgemerkt and
        /// sets HasRows; an immediate set end marks the set empty.
        /// </summary>
        private async ValueTask VorschauAsync(CancellationToken abbruch)
        {
            switch (await _antwort!.NaechstesAsync(abbruch).ConfigureAwait(false))
            {
                case MyEreignis.Zeile:
                    _vorgemerkt = true;
                    _hatZeilen = true;
                    break;
                case MyEreignis.MengeFertig:
                    _mengeZuEnde = true;
                    break;
                default:
                    _mengeZuEnde = true;
                    // Anything else ends the set; the response's own error is thrown if there is
                    // one, and otherwise a protocol error.
                    WirfFehler();
                    throw MyFehler.Unlesbar("das Ende der Antwort mitten in einer Ergebnismenge");
            }
        }

        /// <summary>
        /// Decides synchronously when possible, and otherwise awaits one event from the response
        /// and applies it through Behandle.
        /// </summary>
        private async ValueTask<bool> ZeileAsync(bool fuerAufrufer, CancellationToken abbruch)
        {
            if (VersucheZeile(fuerAufrufer, out var zeile))
            {
                return zeile;
            }
            try
            {
                var ereignis = await _antwort!.NaechstesAsync(abbruch).ConfigureAwait(false);
                return Behandle(ereignis, fuerAufrufer);
            }
            catch (Exception fehler) when (Zerbricht(fehler))
            {
                throw Abriss(fehler, abbruch);
            }
        }

        /// <summary>
        /// Returns true when the outcome is known without waiting, with the row result in zeile;
        /// false tells the caller to await.
        /// </summary>
        private bool VersucheZeile(bool fuerAufrufer, out bool zeile)
        {
            zeile = false;
            // A finished set always answers "no row" and clears the current row.
            if (_mengeZuEnde)
            {
                _aufZeile = false;
                return true;
            }
            try
            {
                // The row held back by VorschauAsync is delivered before anything new is read.
                if (_vorgemerkt)
                {
                    _vorgemerkt = false;
                    return Behandle(MyEreignis.Zeile, fuerAufrufer, out zeile);
                }
                // SingleRow stops the caller after one row, but only the caller: draining
                // (fuerAufrufer false) still consumes the rest of the set.
                if (fuerAufrufer && (_verhalten & CommandBehavior.SingleRow) != 0 && _zeilen >= 1)
                {
                    _aufZeile = false;
                    return true;
                }
                // False when the next event has not arrived yet, which sends the caller onto the
                // async path.
                if (!_antwort!.Versuche(out var ereignis))
                {
                    return false;
                }
                return Behandle(ereignis, fuerAufrufer, out zeile);
            }
            catch (Exception fehler) when (Zerbricht(fehler))
            {
                throw Abriss(fehler, CancellationToken.None);
            }
        }

        /// <summary>
        /// Adapter for the synchronous path: the event was decided, so it returns true and passes
        /// the row result through zeile.
        /// </summary>
        private bool Behandle(MyEreignis ereignis, bool fuerAufrufer, out bool zeile)
        {
            zeile = Behandle(ereignis, fuerAufrufer);
            return true;
        }

        private bool Behandle(MyEreignis ereignis, bool fuerAufrufer)
        {
            switch (ereignis)
            {
                case MyEreignis.Zeile:
                    // Cleared before Vermesse, so if measuring the row throws, the reader is not
                    // left on a stale row.
                    _aufZeile = false;
                    if (fuerAufrufer)
                    {
                        // Only rows handed to the caller are measured; skipped rows are not.
                        _antwort!.Vermesse();
                    }
                    _zeilen++;
                    _aufZeile = fuerAufrufer;
                    return true;
                case MyEreignis.MengeFertig:
                    _mengeZuEnde = true;
                    _aufZeile = false;
                    return false;
                default:
                    _mengeZuEnde = true;
                    _aufZeile = false;
                    // Any other event inside a set ends it; the response's error wins over the
                    // generic protocol error.
                    WirfFehler();
                    throw MyFehler.Unlesbar("das Ende der Antwort mitten in einer Ergebnismenge");
            }
        }

        /// <summary>
        /// Consumes everything left in the current response and in every remaining step, keeping
        /// OUT parameters. Errors come from WeiterAsync's WirfFehler as each response is left.
        /// </summary>
        private async ValueTask RestAsync(CancellationToken abbruch)
        {
            _mengeZuEnde = true;
            _aufZeile = false;
            _vorgemerkt = false;
            do
            {
                while (_antwort is { ZuEnde: false } antwort)
                {
                    if (await antwort.NaechstesAsync(abbruch).ConfigureAwait(false) == MyEreignis.Ausgabe)
                    {
                        UebernimmAusgaben();
                    }
                }
            }
            while (await WeiterAsync(abbruch).ConfigureAwait(false));
        }

        /// <summary>
        /// Before leaving a response, raises its pending error and books its counters, then sends
        /// the next step and advances Naechster.
        /// </summary>
        private async ValueTask<bool> WeiterAsync(CancellationToken abbruch)
        {
            if (_antwort is not null)
            {
                WirfFehler();
                Verbuche();
            }
            // Once finished it stays finished, even if steps remain after an error.
            if (_fertig || _ablauf is null || _ablauf.Naechster >= _ablauf.Schritte.Count)
            {
                _fertig = true;
                return false;
            }
            var schritt = _ablauf.Schritte[_ablauf.Naechster++];
            _schritt = schritt;
            // Cleared before the send, so if SchrittAsync throws, the old response is neither
            // booked again nor read again.
            _antwort = null;
            try
            {
                _antwort = await _verbindung.SchrittAsync(schritt, _frist, abbruch).ConfigureAwait(false);
            }
            catch (MySqlException fehler) when (fehler.Harmlos)
            {
                Fehlerfall(fehler);
                throw;
            }
            _abgerechnet = false;
            return true;
        }

        /// <summary>
        /// Books a response at most once. Affected rows are summed, the last id is kept only when
        /// nonzero, and the warning count is overwritten, so it reflects the last booked response.
        /// </summary>
        private void Verbuche()
        {
            if (_abgerechnet || _antwort is not { } antwort)
            {
                return;
            }
            _abgerechnet = true;
            if (antwort.Betroffen is { } betroffen)
            {
                _betroffen = _betroffen.GetValueOrDefault() + betroffen;
            }
            if (antwort.LetzteId != 0)
            {
                _letzteId = antwort.LetzteId;
            }
            _warnungen = antwort.Warnungen;
            if (_schritt?.Stapelbefehl is { } stapelbefehl)
            {
                // A batch command receives its own count, or -1 when none was reported, plus this
                // response's last id.
                var anzahl = antwort.Betroffen is { } wert ? (int)Math.Min(int.MaxValue, wert) : -1;
                stapelbefehl.Setze(anzahl, antwort.LetzteId);
            }
        }

        /// <summary>
        /// Ends the sequence and marks the response as booked so its counters are never added.
        /// Server errors are passed to the connection.
        /// </summary>
        private void Fehlerfall(MySqlException fehler)
        {
            _fertig = true;
            _abgerechnet = true;
            if (fehler.IsServerError)
            {
                _verbindung.Serverfehler(fehler);
            }
            var schritt = _schritt;
            if (schritt is null)
            {
                return;
            }
            // For this server error on a persistent prepared statement, the statement is dropped
            // from the connection's cache; its id is queued for closing only when the drop
            // succeeded.
            if (fehler.Number == 1615 && schritt.Dauerhaft && schritt.Anweisung is { } anweisung
                && _verbindung.Vorbereitungen.Verwirf(anweisung))
            {
                _verbindung.MerkeSchliessen(anweisung.Id);
            }
            // In a batch, the error is tied to the failing command's index, and that command and
            // all later ones get count 0 and id 0.
            if (_ablauf?.Stapelbefehle is { } stapelbefehle && schritt.Stapelbefehl is { } stapelbefehl)
            {
                fehler.SetzeBefehl(stapelbefehl, schritt.Befehl);
                for (var i = schritt.Befehl; i < stapelbefehle.Count; i++)
                {
                    stapelbefehle[i].Setze(0, 0);
                }
            }
        }

        /// <summary>
        /// Copies an OUT-parameter row into the step's parameters, converted as GetValue would.
        /// Without parameters the row is measured and dropped.
        /// </summary>
        private void UebernimmAusgaben()
        {
            var antwort = _antwort!;
            antwort.Vermesse();
            var ausgaben = _schritt?.Ausgaben;
            if (ausgaben is null)
            {
                return;
            }
            var spalten = antwort.Spalten;
            // The column count must equal the parameter count, otherwise the response is treated
            // as unreadable.
            if (spalten.Length != ausgaben.Count)
            {
                throw MyFehler.Unlesbar(
                    $"die Menge der OUT-Parameter hat {spalten.Length} Spalten, der CALL {ausgaben.Count} OUT/INOUT-Parameter");
            }
            for (var i = 0; i < spalten.Length; i++)
            {
                ausgaben[i].Value = antwort.IstNull(i) || spalten[i].Art == MyArt.Null
                    ? DBNull.Value
                    : Umwandle(spalten[i], antwort.Wert(i), antwort.Binaer);
            }
        }

        /// <summary>
        /// Idempotent: the flag is set before any await, so a second or re-entrant call returns
        /// immediately.
        /// </summary>
        private async ValueTask SchliesseAsync()
        {
            if (_geschlossen)
            {
                return;
            }
            _geschlossen = true;
            try
            {
                // Warnings are reported only when RestBeimSchliessenAsync says all steps ran and
                // none are suppressed.
                if (await RestBeimSchliessenAsync().ConfigureAwait(false))
                {
                    await _verbindung.MeldeWarnungenAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }
            finally
            {
                await _verbindung.SchliesseOffeneAsync().ConfigureAwait(false);
                if ((_verhalten & CommandBehavior.CloseConnection) != 0)
                {
                    await _verbindung.CloseAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Drains the remaining steps only while this reader still owns the connection and steps
        /// remain. It returns whether warnings should be reported, and always releases the reader
        /// in finally.
        /// </summary>
        private async ValueTask<bool> RestBeimSchliessenAsync()
        {
            try
            {
                if (_ablauf is not null && !_fertig && _verbindung.FuehrtLeser(this))
                {
                    _frist!.Beginne();
                    try
                    {
                        await RestAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception fehler) when (Zerbricht(fehler))
                    {
                        throw Abriss(fehler, CancellationToken.None);
                    }
                }
                // Reported only when not suppressed, every step completed, the last booked
                // response had warnings, and the reader still owns the connection.
                return !OhneWarnungen && _fertig && _warnungen > 0 && _verbindung.FuehrtLeser(this);
            }
            finally
            {
                _spalten = Array.Empty<MySpalte>();
                _aufZeile = false;
                _verbindung.LeserFertig(this);
            }
        }

        /// <summary>
        /// Throws the response's error once; a stored abort exception, when present, is thrown
        /// instead of the server error.
        /// </summary>
        private void WirfFehler()
        {
            var fehler = _antwort?.Fehler;
            if (fehler is not null && !_fehlerGemeldet)
            {
                _fehlerGemeldet = true;
                Fehlerfall(fehler);
                throw _antwort!.Abbruchausnahme ?? fehler;
            }
        }

        /// <summary>
        /// Anything but a harmless MySqlException is treated as breaking the response stream.
        /// </summary>
        private static bool Zerbricht(Exception fehler) => fehler is not MySqlException { Harmlos: true };

        /// <summary>
        /// Ends the set and drops any held-back row. Errors the connection recognises with
        /// IstHeilerAbbruch finish the reader and pass unchanged; others are wrapped by Scheitern
        /// with context and the timeout name.
        /// </summary>
        private Exception Abriss(Exception fehler, CancellationToken abbruch)
        {
            _mengeZuEnde = true;
            _aufZeile = false;
            _vorgemerkt = false;
            if (_verbindung.IstHeilerAbbruch(fehler))
            {
                _fertig = true;
                _abgerechnet = true;
                return fehler;
            }
            return _verbindung.Scheitern(fehler, "beim Lesen der Antwort", abbruch, "Command Timeout");
        }

        private void PruefeOffen()
        {
            if (_geschlossen)
            {
                throw new InvalidOperationException("Der Leser ist geschlossen.");
            }
        }

        private MySpalte Spalte(int ordinal)
        {
            PruefeOffen();
            // The uint cast catches negative ordinals in the same comparison: -1 becomes
            // 4294967295, which is never below the length.
            if ((uint)ordinal >= (uint)_spalten.Length)
            {
                throw new IndexOutOfRangeException(
                    $"Die Spalte {ordinal} gibt es nicht; die Menge hat {_spalten.Length} Spalten.");
            }
            return _spalten[ordinal];
        }

        private void PruefeZeile(int ordinal)
        {
            // The ordinal is checked first, so a bad ordinal reports IndexOutOfRangeException even
            // when no row is current.
            Spalte(ordinal);
            if (!_aufZeile)
            {
                throw new InvalidOperationException(
                    "Keine aktuelle Zeile: zuerst Read aufrufen (und nur, solange es true liefert).");
            }
        }

        /// <summary>
        /// Common entry for typed getters: checks the current row, rejects NULL with
        /// InvalidCastException, and hands out column, raw bytes and the binary flag.
        /// </summary>
        private Roher Roh(int ordinal)
        {
            PruefeZeile(ordinal);
            var s = _spalten[ordinal];
            if (_antwort!.IstNull(ordinal) || s.Art == MyArt.Null)
            {
                throw new InvalidCastException($"Die Spalte {ordinal} ({s.Name}) ist NULL; IsDBNull fragt das vorher ab.");
            }
            return new Roher(s, _antwort.Wert(ordinal), _antwort.Binaer);
        }

        /// <summary>
        /// Kinds that Lang and ULang accept; GetFloat, GetDouble and GetDecimal use it to route
        /// integers.
        /// </summary>
        private static bool IstGanzzahl(MyArt art) =>
            art is MyArt.Bool or MyArt.SByte or MyArt.Byte or MyArt.Int16 or MyArt.UInt16 or MyArt.Int32
                or MyArt.UInt32 or MyArt.Int64 or MyArt.UInt64 or MyArt.Bit or MyArt.Jahr;

        /// <summary>
        /// Widens any integer kind to long; unsigned values above long.MaxValue throw
        /// OverflowException, and non-integer kinds throw InvalidCastException naming ziel.
        /// </summary>
        private long Lang(int ordinal, string ziel)
        {
            var (s, b, bin) = Roh(ordinal);
            return s.Art switch
            {
                MyArt.Bool or MyArt.SByte or MyArt.Int16 or MyArt.Int32 or MyArt.Int64 or MyArt.Jahr
                    => MyWerte.Ganzzahl(s, bin, b),
                MyArt.Byte or MyArt.UInt16 or MyArt.UInt32 or MyArt.UInt64
                    => checked((long)MyWerte.OhneVorzeichen(s, bin, b)),
                MyArt.Bit => checked((long)MyWerte.Bit(s, b)),
                _ => throw Falsch(s, ziel),
            };
        }

        /// <summary>
        /// Counterpart of Lang for unsigned targets; a negative signed value such as -1 throws
        /// OverflowException.
        /// </summary>
        private ulong ULang(int ordinal, string ziel)
        {
            var (s, b, bin) = Roh(ordinal);
            return s.Art switch
            {
                MyArt.Bool or MyArt.SByte or MyArt.Int16 or MyArt.Int32 or MyArt.Int64 or MyArt.Jahr
                    => checked((ulong)MyWerte.Ganzzahl(s, bin, b)),
                MyArt.Byte or MyArt.UInt16 or MyArt.UInt32 or MyArt.UInt64
                    => MyWerte.OhneVorzeichen(s, bin, b),
                MyArt.Bit => MyWerte.Bit(s, b),
                _ => throw Falsch(s, ziel),
            };
        }

        /// <summary>
        /// Only time columns qualify; other kinds throw InvalidCastException.
        /// </summary>
        private TimeSpan Zeitspanne(int ordinal)
        {
            var (s, b, bin) = Roh(ordinal);
            if (s.Art != MyArt.Zeit)
            {
                throw Falsch(s, nameof(TimeSpan));
            }
            return MyWerte.Zeit(s, bin, b);
        }

        /// <summary>
        /// Fallback for GetFieldValue: handles char, Stream, TextReader, DateOnly and TimeOnly
        /// specially; any other type must already match the boxed GetValue result, because no
        /// conversion happens.
        /// </summary>
        private object Umwandeln(int ordinal, Type ziel)
        {
            if (ziel == typeof(char))
            {
                return GetChar(ordinal);
            }
            if (ziel == typeof(Stream))
            {
                return GetStream(ordinal);
            }
            if (ziel == typeof(TextReader))
            {
                return GetTextReader(ordinal);
            }
            var s = Spalte(ordinal);
            if (ziel == typeof(DateOnly))
            {
                // The date part of the value only; the time of day is dropped.
                return DateOnly.FromDateTime(GetDateTime(ordinal));
            }
            if (ziel == typeof(TimeOnly))
            {
                var zeit = Zeitspanne(ordinal);
                // TimeOnly covers only [0, 24h), so 25:00:00 or -01:00:00 from a time column
                // throws.
                if (zeit < TimeSpan.Zero || zeit.Ticks >= TimeSpan.TicksPerDay)
                {
                    throw new InvalidCastException(
                        $"Die Zeit {zeit} der Spalte {s.Name} lässt sich nicht als TimeOnly darstellen.");
                }
                return TimeOnly.FromTimeSpan(zeit);
            }
            var wert = GetValue(ordinal);
            if (!ziel.IsInstanceOfType(wert))
            {
                throw Falsch(s, ziel.Name);
            }
            return wert;
        }

        private static InvalidCastException Falsch(MySpalte s, string ziel) =>
            new($"Die Spalte {s.Name} vom Typ {s.Typname} lässt sich nicht als {ziel} lesen (ihr Typ ist {s.ClrTyp.Name}).");

        /// <summary>
        /// A ref struct because it holds a ReadOnlySpan over the response bytes, so it cannot be
        /// boxed, stored in a field or kept across an await.
        /// </summary>
        private readonly ref struct Roher
        {
            private readonly MySpalte _spalte;
            private readonly ReadOnlySpan<byte> _wert;
            private readonly bool _binaer;

            public Roher(MySpalte spalte, ReadOnlySpan<byte> wert, bool binaer)
            {
                _spalte = spalte;
                _wert = wert;
                _binaer = binaer;
            }

            public void Deconstruct(out MySpalte s, out ReadOnlySpan<byte> b, out bool binaer)
            {
                s = _spalte;
                b = _wert;
                binaer = _binaer;
            }
        }
    }
}
