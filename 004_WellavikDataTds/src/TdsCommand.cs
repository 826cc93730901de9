using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>
/// Ein auszuführender Befehl eines TDS-Servers als <see cref="DbCommand"/>.
/// </summary>
public class TdsCommand : DbCommand
{
    private volatile TdsDataReader? _leser;
    private int? _zeitlimit;
    private TdsConnection? _verbindung;
    private TdsTransaction? _transaktion;
    private string _text = string.Empty;
    private readonly TdsParameterCollection _parameter = new();
    private IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider>? _schluesselspeicher;

    /// <inheritdoc />
    public override CommandType CommandType { get; set; } = CommandType.Text;

    /// <summary>
    /// Legt einen Befehl ohne Verbindung und mit leerem Befehlstext an.
    /// </summary>
    public TdsCommand()
    { }

    /// <summary>
    /// Legt den Befehl zum Befehlstext <paramref name="commandText"/> auf der Verbindung
    /// <paramref name="connection"/> an.
    /// </summary>
    /// <param name="connection">Verbindung des Befehls oder <c>null</c>, wenn der Aufrufer sie
    /// vor der Ausführung zuweist.</param>
    public TdsCommand(string commandText, TdsConnection? connection = null)
    {
        // A null text is stored as empty, as in the setter.
        _text = commandText ?? string.Empty;
        _verbindung = connection;
    }

    /// <inheritdoc />
    [AllowNull]
    public override string CommandText
    {
        get => _text;
        set => _text = value ?? string.Empty;
    }

    /// <summary>
    /// Zeitlimit des Befehls in Sekunden. Unangegeben gilt das Zeitlimit der Verbindung, ohne
    /// Verbindung 30 Sekunden.
    /// </summary>
    public override int CommandTimeout
    {
        // The command's own limit comes first, then the connection's, then 30 seconds.
        get => _zeitlimit ?? _verbindung?.CommandTimeout ?? 30;
        set
        {
            // Zero is accepted; only negative values are rejected.
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value), "Das Zeitlimit darf nicht negativ sein.");
            _zeitlimit = value;
        }
    }

    /// <inheritdoc />
    public override bool DesignTimeVisible { get; set; }

    /// <inheritdoc />
    public override UpdateRowSource UpdatedRowSource { get; set; }

    /// <summary>
    /// Verbindung, auf der der Befehl ausgeführt wird.
    /// </summary>
    public TdsConnection? Connection { get => _verbindung; set => _verbindung = value; }

    /// <summary>
    /// Parameter des Befehls.
    /// </summary>
    public TdsParameterCollection Parameters => _parameter;

    /// <summary>
    /// Always-Encrypted-Einstellung dieses Befehls.
    /// </summary>
    public TdsCommandColumnEncryptionSetting ColumnEncryptionSetting { get; set; }

    /// <summary>
    /// Meldet die Schlüsselspeicheranbieter für diesen Befehl.
    /// </summary>
    public void RegisterColumnEncryptionKeyStoreProvidersOnCommand(IDictionary<string, TdsColumnEncryptionKeyStoreProvider> customProviders)
        => _schluesselspeicher = TdsSchluesselring.Pruefe(customProviders);

    #region Datenbankanbieter

    /// <inheritdoc />
    protected override DbConnection? DbConnection
    {
        get => _verbindung;
        // Assigning a connection of another provider throws InvalidCastException.
        set => _verbindung = (TdsConnection?)value;
    }

    /// <inheritdoc />
    protected override DbParameterCollection DbParameterCollection => _parameter;

    /// <inheritdoc />
    protected override DbTransaction? DbTransaction
    {
        get => Transaction;
        set => Transaction = (TdsTransaction?)value;
    }

    /// <summary>
    /// Transaktion des Befehls; eine bereits beendete Transaktion gilt als keine.
    /// </summary>
    public new TdsTransaction? Transaction
    {
        // After commit or rollback the command runs without a transaction, although the ended
        // object stays assigned.
        get => _transaktion is { IstBeendet: true } ? null : _transaktion;
        set => _transaktion = value;
    }

    /// <inheritdoc />
    public new TdsParameter CreateParameter() => new();

    /// <inheritdoc />
    protected override DbParameter CreateDbParameter() => new TdsParameter();

    /// <inheritdoc />
    public override void Cancel()
    {
        var leser = _leser;
        // The volatile field is read once, so a concurrent reassignment cannot switch readers
        // mid-call. Without a running reader this does nothing. It blocks until the abort
        // finishes.
        leser?.Abbrechen(Abbruchgrund.Benutzer).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public override void Prepare() { }

    /// <inheritdoc />
    public override int ExecuteNonQuery()
        => ExecuteNonQueryAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        var leser = await StarteAsync(CommandBehavior.Default, true, cancellationToken).ConfigureAwait(false);
        await using (leser.ConfigureAwait(false))
        {
            // Every result set is drained so that errors in later sets are collected and
            // RecordsAffected covers all statements.
            while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false))
            { }
            // Errors collected while draining are raised only now, after the reader has finished.
            leser.WirfGesammelte();
            return leser.RecordsAffected;
        }
    }

    /// <inheritdoc />
    public override object? ExecuteScalar()
        => ExecuteScalarAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        var leser = await StarteAsync(CommandBehavior.Default, true, cancellationToken).ConfigureAwait(false);
        await using (leser.ConfigureAwait(false))
        {
            // The value is read before draining. No row yields null, not DBNull.
            var wert = await leser.ReadAsync(cancellationToken).ConfigureAwait(false) ? Skalar(leser) : null;
            while (await leser.NextResultAsync(cancellationToken).ConfigureAwait(false))
            { }
            leser.WirfGesammelte();
            return wert;
        }
    }

    /// <summary>
    /// Liest den Skalarwert aus der ersten Spalte der aktuellen Zeile.
    /// </summary>
    internal virtual object? Skalar(TdsDataReader leser) => leser.GetValue(0);

    /// <inheritdoc />
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        => ExecuteDbDataReaderAsync(behavior, CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        => await StarteAsync(behavior, false, cancellationToken).ConfigureAwait(false);

    #endregion

    /// <summary>
    /// Die Satzklammer <c>SET …</c> vor und nach dem Befehlstext für <see cref="CommandBehavior.KeyInfo"/>
    /// und <see cref="CommandBehavior.SchemaOnly"/>; <c>null</c>, wenn keine nötig ist.
    /// </summary>
    internal static (string vor, string nach)? Optionen(CommandBehavior behavior)
    {
        var vor = "";
        var nach = "";
        if ((behavior & CommandBehavior.KeyInfo) != 0)
            vor += " SET NO_BROWSETABLE ON;";
        if ((behavior & CommandBehavior.SchemaOnly) != 0)
        {
            vor += " SET FMTONLY ON;";
            nach += " SET FMTONLY OFF;";
        }
        if ((behavior & CommandBehavior.KeyInfo) != 0)
            nach += " SET NO_BROWSETABLE OFF;";
        // Always opens with FMTONLY OFF, and the closing part undoes the settings in reverse
        // order. KeyInfo|SchemaOnly gives " SET FMTONLY OFF; SET NO_BROWSETABLE ON; SET FMTONLY
        // ON; " before and " SET FMTONLY OFF; SET NO_BROWSETABLE OFF;" after. Null when neither
        // flag is set.
        return vor.Length == 0 ? null : (" SET FMTONLY OFF;" + vor + " ", nach);
    }

    /// <summary>
    /// Ermittelt bei Always Encrypted zuerst die Chiffriermetadaten der Parameter beim Server und
    /// startet dann die Anfrage auf der Verbindung.
    /// </summary>
    private async Task<TdsDataReader> StarteAsync(CommandBehavior behavior, bool sammeln, CancellationToken cancellationToken)
    {
        var verbindung = _verbindung
            ?? throw new InvalidOperationException("Der Befehl hat keine Verbindung.");
        var (verschluesseln, beschreiben) = Verschluesselung(ColumnEncryptionSetting, verbindung, CommandType, _parameter);
        var entschluesselung = verschluesseln ? new TdsEntschluesselung(_schluesselspeicher, verbindung.Schluesselspeicher) : null;
        // The null-forgiving operator holds because describing implies encrypting, so the
        // decryptor exists.
        var chiffren = beschreiben
            ? await BeschreibeAsync(verbindung, _text, CommandType, _parameter, behavior, Transaction, CommandTimeout, entschluesselung!, cancellationToken).ConfigureAwait(false)
            : null;
        // The connection builds the request through the delegate at start time. The callback
        // stores the reader so that Cancel can reach it.
        return await verbindung.StarteAnfrageAsync(Transaction,
            () => Baue(verbindung, behavior, entschluesselung, chiffren),
            behavior, sammeln, CommandTimeout, leser => _leser = leser, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Baut die Anfrage je nach Befehlsart samt Satzklammer. Parameter gehen als RPC mit, verschlüsselte
    /// mit den Chiffren aus <paramref name="chiffren"/>.
    /// </summary>
    private TdsAnfrage Baue(TdsConnection verbindung, CommandBehavior behavior, TdsEntschluesselung? entschluesselung,
        IReadOnlyDictionary<string, (TdsChiffre chiffre, TdsAead aead)>? chiffren)
    {
        PruefeArt(CommandType);
        var (text, art, mitOptionen, rueckgabe) = MitOptionen(behavior, _text, CommandType, _parameter);
        // RPC is needed either to fetch a procedure's return value or because the parameters
        // require it.
        var rpc = (rueckgabe || TdsRpc.Braucht(art, _parameter))
            ? TdsRpc.Baue(text, art, _parameter, verbindung.Sitzung, rueckgabe, chiffren)
            : null;
        return new TdsAnfrage(text,
            rpc?.Nutzlast,
            mitOptionen,
            rpc is { HatAusgabe: true } ? new Action<TdsAntwort>(rpc.Uebernimm) : null,
            0,
            entschluesselung,
            null);
    }

    /// <summary>
    /// Entscheidung zur Always-Encrypted-Nutzung dieses Befehls nach Abgleich mit der Einstellung
    /// der Verbindung. <paramref name="verschluesseln"/> meldet, dass Werte ver- oder entschlüsselt
    /// werden; <paramref name="beschreiben"/>, dass zuvor die Chiffriermetadaten der Parameter beim
    /// Server abzufragen sind.
    /// </summary>
    internal static (bool verschluesseln, bool beschreiben) Verschluesselung(TdsCommandColumnEncryptionSetting gewaehlt,
        TdsConnection verbindung, CommandType art, TdsParameterCollection parameter)
    {
        // UseConnectionSetting resolves to Enabled or Disabled from the connection.
        var wirkt = gewaehlt is TdsCommandColumnEncryptionSetting.UseConnectionSetting
            ? verbindung.SpaltenverschluesselungAn ? TdsCommandColumnEncryptionSetting.Enabled : TdsCommandColumnEncryptionSetting.Disabled
            : gewaehlt;
        if (wirkt is TdsCommandColumnEncryptionSetting.Disabled)
            return (false, false);
        // Any setting other than Disabled requires encryption to be enabled on the connection.
        if (!verbindung.SpaltenverschluesselungAn)
            throw new InvalidOperationException($"ColumnEncryptionSetting={wirkt} verlangt Column Encryption Setting=Enabled in der Verbindungszeichenfolge.");
        verbindung.PruefeBereit();
        // The server must have acknowledged column encryption at login.
        if (!verbindung.Sitzung.Spaltenverschluesselung)
            throw new TdsException("Der Server hat Always Encrypted (COLUMNENCRYPTION) bei der Anmeldung nicht bestätigt.");
        var beschreiben = false;
        // Metadata is fetched only for Enabled, only when parameters go as RPC, and only if some
        // parameter is not a return value. The loop stops at the first such parameter.
        if (wirkt is TdsCommandColumnEncryptionSetting.Enabled && TdsRpc.Braucht(art, parameter))
            for (var i = 0; i < parameter.Count && !beschreiben; i++)
                beschreiben = parameter[i].Direction != ParameterDirection.ReturnValue;
        return (true, beschreiben);
    }

    /// <summary>
    /// Fragt beim Server die Chiffriermetadaten der Parameter ab (<c>sp_describe_parameter_encryption</c>)
    /// und öffnet je Spaltenschlüssel den Chiffrierschlüssel nur einmal. Liefert je Parametername die
    /// Chiffre und den geöffneten Schlüssel.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, (TdsChiffre chiffre, TdsAead aead)>> BeschreibeAsync(
        TdsConnection verbindung, string befehlstext, CommandType befehlsart, TdsParameterCollection parameter,
        CommandBehavior behavior, TdsTransaction? transaktion, int zeitlimit,
        TdsEntschluesselung entschluesselung, CancellationToken abbruch)
    {
        PruefeArt(befehlsart);
        var (text, art, _, rueckgabe) = MitOptionen(behavior, befehlstext, befehlsart, parameter);
        // A stored procedure is handed over as EXEC text, because the describe procedure takes
        // T-SQL.
        var sql = art == CommandType.StoredProcedure ? TdsRpc.ProzedurAlsText(text, parameter, false) : text;
        var deklaration = TdsRpc.Deklarationstext(art, parameter, verbindung.Sitzung, rueckgabe);
        // Disabled keeps this helper command from describing its own parameters and recursing. It
        // runs in the caller's transaction and with the caller's timeout.
        await using var beschreibung = new TdsCommand("sp_describe_parameter_encryption", verbindung)
        {
            CommandType = CommandType.StoredProcedure,
            Transaction = transaktion,
            CommandTimeout = zeitlimit,
            ColumnEncryptionSetting = TdsCommandColumnEncryptionSetting.Disabled,
        };
        beschreibung.Parameters.Add(new TdsParameter("@tsql", TdsType.NVarChar) { Size = -1, Value = sql });
        beschreibung.Parameters.Add(new TdsParameter("@params", TdsType.NVarChar) { Size = -1, Value = deklaration });
        // Keys are indexed by their ordinal from the first result set. The first row for an
        // ordinal creates the key, and every row adds one encrypted value to it.
        var ceke = new Dictionary<int, TdsCek>();
        // Parameter names match regardless of case.
        var chiffren = new Dictionary<string, (TdsChiffre chiffre, TdsAead aead)>(StringComparer.OrdinalIgnoreCase);
        var leser = await beschreibung.ExecuteReaderAsync(abbruch).ConfigureAwait(false);
        await using (leser.ConfigureAwait(false))
        {
            while (await leser.ReadAsync(abbruch).ConfigureAwait(false))
            {
                var ordinale = leser.GetInt32(0);
                if (!ceke.TryGetValue(ordinale, out var cek))
                    ceke[ordinale] = cek = new TdsCek(leser.GetInt32(1), leser.GetInt32(2), leser.GetInt32(3), (byte[])leser.GetValue(4));
                cek.Werte.Add(new TdsCekWert((byte[])leser.GetValue(5), leser.GetString(6), leser.GetString(7), leser.GetString(8)));
            }
            // Both result sets are required, even when the first one is empty.
            if (!await leser.NextResultAsync(abbruch).ConfigureAwait(false))
                throw new TdsException("sp_describe_parameter_encryption hat keine zweite Ergebnismenge geliefert.");
            while (await leser.ReadAsync(abbruch).ConfigureAwait(false))
            {
                var name = leser.GetString(1);
                var algorithmus = leser.GetByte(2);
                var verschluesselungsart = leser.GetByte(3);
                var ordinaleCek = leser.GetInt32(4);
                // Rows with encryption type 0 or algorithm 0 are plaintext parameters and get no
                // entry.
                if (verschluesselungsart == 0 || algorithmus == 0)
                    continue;
                // The second set may only refer to keys listed in the first set.
                if (!ceke.TryGetValue(ordinaleCek, out var cek))
                    throw new TdsException($"sp_describe_parameter_encryption nennt für {name} den Spaltenschlüssel {ordinaleCek}, den die erste Menge nicht hat.");
                var chiffre = new TdsChiffre(cek, verschluesselungsart, algorithmus, leser.GetByte(5));
                TdsSpaltenverschluesselung.PruefeChiffre(chiffre);
                // The name gets a leading @ so that lookups match the parameter names. A key is
                // opened only once and cached on the key, so all parameters using it share the
                // opened key.
                chiffren[name.StartsWith('@') ? name : "@" + name] = (chiffre, cek.Geoeffnet ??= entschluesselung.Oeffne(cek));
            }
            // Any further result sets are consumed before the reader is disposed.
            while (await leser.NextResultAsync(abbruch).ConfigureAwait(false))
            { }
        }
        return chiffren;
    }

    /// <summary>Weist <see cref="CommandType.TableDirect"/> zurück.</summary>
    internal static void PruefeArt(CommandType art)
    {
        if (art == CommandType.TableDirect)
            throw new NotSupportedException("CommandType.TableDirect wird nicht unterstützt (SqlClient kennt es ebenso wenig).");
    }

    /// <summary>
    /// Setzt die Satzklammer <see cref="Optionen">Optionen <paramref name="behavior"/></see> um den Text.
    /// </summary>
    /// <remarks>
    /// Mit Satzklammer laufen gespeicherte Prozeduren als Text statt als RPC; ein Rückgabewert wird dann
    /// im Text mit abgefragt, außer bei <see cref="CommandBehavior.SchemaOnly"/>.
    /// </remarks>
    internal static (string text, CommandType art, bool mitOptionen, bool rueckgabe) MitOptionen(
        CommandBehavior behavior, string text, CommandType art, TdsParameterCollection parameter)
    {
        var (vor, nach) = Optionen(behavior) is (var o, var k) ? (o, k) : (null, null);
        // Without options, the text and command kind pass through unchanged.
        if (vor is null) return (text, art, false, false);
        // The return value is fetched inside the text only for stored procedures without
        // SchemaOnly that have a return parameter.
        var rueckgabe = art == CommandType.StoredProcedure
            && (behavior & CommandBehavior.SchemaOnly) == 0
            && TdsRpc.HatRueckgabe(parameter);
        // The newline keeps a trailing line comment in the text from swallowing the closing SET
        // statements. The result always runs as Text with a header.
        return (((art == CommandType.StoredProcedure
            ? vor + TdsRpc.ProzedurAlsText(text, parameter, rueckgabe)
            : vor + text) + "\n" + nach), CommandType.Text, true, rueckgabe);
    }
}
