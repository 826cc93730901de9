using Wellavik.Data.Tds;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

public sealed partial class SqlServerPlugin
{
    /// <summary>
    /// Übersetzt TDS-InfoMessage-Ereignisse in Meldungen der Anwendung.
    /// Abbestellt wird nur einmal, per Interlocked.
    /// </summary>
    private sealed class MeldungsAbo : IDisposable
    {
        private readonly TdsConnection _verbindung;
        private readonly Action<Meldung> _ziel;
        /// <summary>
        /// The flag as found, restored on Dispose so the connection is left as it was.
        /// </summary>
        private readonly bool _vorher;
        private int _abbestellt;

        public MeldungsAbo(TdsConnection verbindung, Action<Meldung> ziel)
        {
            _verbindung = verbindung;
            _ziel = ziel;
            _vorher = verbindung.FireInfoMessageEventOnUserErrors;
            // Die Schwere bewerten die Empfänger selbst; auch Benutzerfehler kommen darum als Meldung.
            verbindung.FireInfoMessageEventOnUserErrors = true;
            // The handler is attached only after the flag is set, so it sees user errors from the
            // first message on.
            verbindung.InfoMessage += Empfange;
        }

        private void Empfange(object? sender, TdsInfoMessageEventArgs e)
        {
            foreach (var meldung in e.Errors)
            {
                _ziel(new Meldung(
                    meldung.Message,
                    meldung.Number,
                    meldung.Class,
                    meldung.State,
                    meldung.LineNumber,
                    string.IsNullOrEmpty(meldung.Procedure) ? null : meldung.Procedure,
                    meldung.Class > 10,
                    meldung.SqlState));
            }
        }

        public void Dispose()
        {
            // Only the first Dispose, even when calls run concurrently, detaches the handler and
            // restores the flag. A second call restores nothing over a later setting.
            if (Interlocked.Exchange(ref _abbestellt, 1) is 0)
            {
                _verbindung.InfoMessage -= Empfange;
                _verbindung.FireInfoMessageEventOnUserErrors = _vorher;
            }
        }
    }

    /// <summary>Das Abonnement bei einer Verbindung, die keine TDS-Verbindung ist: nichts abzumelden.</summary>
    private sealed class KeinAbo : IDisposable
    {
        /// <summary>Die eine Instanz: sie ist zustandslos.</summary>
        public static readonly KeinAbo Instanz = new();
        public void Dispose() { }
    }
}
