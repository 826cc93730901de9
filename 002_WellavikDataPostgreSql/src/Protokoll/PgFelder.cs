using System.Data.Common;
using System.Globalization;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Die Fehlerfelder einer <c>ErrorResponse</c>/<c>NoticeResponse</c>, gelesen nach der Protokollbeschreibung.
/// Das Detailfeld wird nur mit eingeschaltetem Fehlerdetail übernommen, sonst durch einen Hinweis ersetzt.
/// </summary>
internal sealed class PgFelder
{
    /// <summary>
    /// Upper bound on the length of a single field value while reading.
    /// </summary>
    public const int Felddeckel = 65536;

    /// <summary>Was an die Stelle des Detailfeldes tritt, wenn es nicht übernommen werden soll.</summary>
    public const string DetailAusgeblendet = "Detail ausgeblendet, weil es vertrauliche Daten enthalten kann; mit „Include Error Detail=true“ in der Verbindungszeichenfolge erscheint es.";

    /// <summary>Schweregrad in der vom Server gemeldeten, möglicherweise übersetzten Fassung.</summary>
    public string Severity { get; private set; } = string.Empty;

    /// <summary>Schweregrad in der unübersetzten Fassung.</summary>
    public string InvariantSeverity { get; private set; } = string.Empty;

    /// <summary>Der fünfstellige SQLSTATE-Code.</summary>
    public string SqlState { get; private set; } = string.Empty;

    public string MessageText { get; private set; } = string.Empty;

    public string? Detail { get; private set; }

    public string? Hint { get; private set; }

    /// <summary>Stellung des Fehlerzeichens im Befehlstext.</summary>
    public int Position { get; private set; }

    /// <summary>Stellung im intern erzeugten Text.</summary>
    public int InternalPosition { get; private set; }

    public string? InternalQuery { get; private set; }

    public string? Where { get; private set; }

    public string? SchemaName { get; private set; }

    public string? TableName { get; private set; }

    public string? ColumnName { get; private set; }

    public string? DataTypeName { get; private set; }

    public string? ConstraintName { get; private set; }

    public string? File { get; private set; }

    public string? Line { get; private set; }

    /// <summary>Name der Routine, die den Fehler meldete.</summary>
    public string? Routine { get; private set; }

    /// <summary>Ein selbst erzeugter Fehler ohne Serverantwort.</summary>
    public static PgFelder Eigen(string sqlState, string text)
    {
        return new PgFelder
        {
            Severity = "ERROR",
            InvariantSeverity = "ERROR",
            SqlState = sqlState,
            MessageText = text
        };
    }

    /// <summary>Liest die Felder aus dem Nachrichteninhalt.</summary>
    public static PgFelder Lies(ReadOnlySpan<byte> inhalt, byte typ, bool mitDetail)
    {
        PgLeser leser = new PgLeser(inhalt, typ);
        PgFelder felder = new PgFelder();
        while (true)
        {
            // A zero byte ends the list of fields.
            byte feldart = leser.Byte();
            if (feldart == 0)
            {
                break;
            }

            // Every field, known or not, is read, so the position stays correct; unknown kinds are
            // skipped.
            string wert = leser.Text(Felddeckel);
            switch ((char)feldart)
            {
                case 'S':
                    felder.Severity = wert;
                    break;
                // V seit PostgreSQL 9.6.
                case 'V':
                    felder.InvariantSeverity = wert;
                    break;
                case 'C':
                    felder.SqlState = wert;
                    break;
                case 'M':
                    felder.MessageText = wert;
                    break;
                case 'D':
                    // The field still sets Detail when it is hidden, so callers can tell that a
                    // detail was sent.
                    felder.Detail = mitDetail ? wert : DetailAusgeblendet;
                    break;
                case 'H':
                    felder.Hint = wert;
                    break;
                case 'P':
                    // Positions are 1-based character indexes; a value that cannot be parsed gives
                    // 0, which stands for no position.
                    felder.Position = Zahl(wert);
                    break;
                case 'p':
                    felder.InternalPosition = Zahl(wert);
                    break;
                case 'q':
                    felder.InternalQuery = wert;
                    break;
                case 'W':
                    felder.Where = wert;
                    break;
                case 's':
                    felder.SchemaName = wert;
                    break;
                case 't':
                    felder.TableName = wert;
                    break;
                case 'c':
                    felder.ColumnName = wert;
                    break;
                case 'd':
                    felder.DataTypeName = wert;
                    break;
                case 'n':
                    felder.ConstraintName = wert;
                    break;
                case 'F':
                    felder.File = wert;
                    break;
                case 'L':
                    felder.Line = wert;
                    break;
                case 'R':
                    felder.Routine = wert;
                    break;
            }
        }

        // Leftover bytes after the terminator are treated as a malformed message.
        leser.PruefeEnde();

        // Older servers send only the localized S field, so the check for FATAL or PANIC may meet
        // a translated word.
        if (felder.InvariantSeverity.Length == 0)
        {
            // Ohne unübersetzten Schweregrad gilt der gemeldete.
            felder.InvariantSeverity = felder.Severity;
        }

        return felder;
    }

    /// <summary>
    /// Ob der Fehler die Verbindung beendet (FATAL oder PANIC).
    /// </summary>
    public bool Schwer => InvariantSeverity is "FATAL" or "PANIC";

    private static int Zahl(string wert)
    {
        return int.TryParse(wert, NumberStyles.None, CultureInfo.InvariantCulture, out int ergebnis) ? ergebnis : 0;
    }
}
