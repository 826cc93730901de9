using System.Data.Common;
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

public sealed partial class MySqlPlugin
{
    /// <summary>
    ///     Reicht die Warnungen einer Verbindung als Meldungen an das Ziel weiter, bis das
    ///     Abonnement abbestellt wird.
    /// </summary>
    private sealed class MeldungsAbo : IDisposable
    {
        private readonly MySqlConnection _verbindung;
        private readonly Action<Meldung> _ziel;
        /// <summary>
        /// 0 while subscribed, 1 once unsubscribed.
        /// </summary>
        private int _abbestellt;

        /// <summary>Hängt den Empfänger an die Verbindung.</summary>
        public MeldungsAbo(MySqlConnection verbindung, Action<Meldung> ziel)
        {
            _verbindung = verbindung;
            _ziel = ziel;
            verbindung.InfoMessage += Empfange;
        }

        private void Empfange(object? sender, MySqlInfoMessageEventArgs e)
        {
            // Each entry of one warning event becomes its own message, in the order the driver
            // lists them.
            foreach (var fehler in e.Errors)
                _ziel(Mymeldungen.AusWarnung(fehler));
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent. The handler is detached exactly once, even
            // with repeated or concurrent calls.
            if (Interlocked.Exchange(ref _abbestellt, 1) == 0)
            {
                _verbindung.InfoMessage -= Empfange;
            }
        }
    }

    /// <summary>Abonnement ohne Wirkung für Verbindungen anderer Treiber.</summary>
    private sealed class KeinAbo : IDisposable
    {
        public static readonly KeinAbo Instanz = new();
        public void Dispose()
        {
        }
    }
}
