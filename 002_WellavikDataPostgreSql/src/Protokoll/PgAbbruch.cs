using System;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Die Schutzrunde zum laufenden Befehl: Zeitlimit, Abbruch-Token und Cancel-Request.
/// </summary>
/// <remarks>
/// Der Cancel-Request geht über eine eigene Verbindung. Nur die Antwort <c>57014</c> bestätigt den
/// Abbruch; kommt nach Ablauf der Wächterfrist keine, wird die Leitung abgerissen.
/// </remarks>
internal sealed class PgAbbruch : IDisposable {

    private readonly PgConnectionStringBuilder _einstellungen;
    private readonly TimeProvider _zeit;
    private readonly int _prozess;
    private readonly byte[] _geheimnis;
    private readonly int _wachhundSekunden;
    private volatile PgAbbruchgrund _grund;
    private PgAbbruchgrund _vorgemerkt;
    private bool _draussen;
    private bool _zuEnde;
    private bool _beendet;
    private bool _abgerissen;
    private bool _angefragt;
    private Wartefrist _wachhund;
    private CancellationTokenRegistration _wachhundAnmeldung;
    private bool _wachhundLaeuft;
    private CancellationToken _aufrufer;
    private CancellationToken _ausloeser;
    private ITimer? _zweiter;
    private readonly Func<int, byte[], CancellationToken, ValueTask>? _weg;
    private readonly Lock _sperre = new();
    private readonly CancellationTokenSource _leitung = new();
    private Task _anfrage = Task.CompletedTask;

    public PgAbbruch(object besitzer, PgConnectionStringBuilder einstellungen, PgSitzung sitzung, TimeProvider zeit, int sekunden, int wachhundSekunden, Func<int, byte[], CancellationToken, ValueTask>? weg = null) {
        _weg = weg;
        Besitzer = besitzer;
        _einstellungen = einstellungen;
        _zeit = zeit;
        _prozess = sitzung.ProzessId;
        _geheimnis = sitzung.Geheimnis;
        Sekunden = sekunden;
        _wachhundSekunden = Math.Max(1, wachhundSekunden);
    }

    /// <summary>Der Befehl, der den Abbruch anmeldet.</summary>
    public object Besitzer {
        get;
    }

    /// <summary>Das Zeitlimit in Sekunden, 0 für keines.</summary>
    public int Sekunden {
        get;
    }

    /// <summary>Das Token, das ausgelöst wird, wenn die Leitung abgerissen werden muss.</summary>
    public CancellationToken Leitungstoken => _leitung.Token;

    /// <summary>Warum die Runde ausgelöst wurde (<see cref="PgAbbruchgrund.Keiner" />, solange nichts sie ausgelöst hat).</summary>
    public PgAbbruchgrund Grund => _grund;

    /// <summary>Ob der Server den Abbruch bestätigt hat und die Verbindung wiederverwendbar bleibt.</summary>
    public bool Heil {
        get; private set;
    }

    /// <summary>Die Ausnahme, mit der die Runde geendet hat.</summary>
    public Exception? Ergebnis {
        get; private set;
    }

    /// <summary>Der zuletzt gestartete Cancel-Request (oder ein erledigter Task).</summary>
    public Task Anfrage {
        get {
            using (_sperre.EnterScope()) {
                return _anfrage;
            }
        }
    }

    /// <summary>Bindet eine Frist an den Abbruch.</summary>
    public CancellationTokenRegistration Beobachte(CancellationToken frist, CancellationToken aufrufer) {
        _aufrufer = aufrufer;

        if (!frist.CanBeCanceled) {
            return default;
        }

        // The callback may run on any thread and takes no execution context; it only triggers the
        // round.
        return frist.UnsafeRegister(static abbruch => ((PgAbbruch)abbruch!).FristAbgelaufen(), this);
    }

    /// <summary>Eine Frist ist um: hat der Aufrufer abgebrochen, zählt das Token, sonst das Zeitlimit.</summary>
    private void FristAbgelaufen() {
        var aufrufer = _aufrufer;
        // If both the caller token and the timeout fire, the caller's cancellation counts.
        Ausloesen(aufrufer.IsCancellationRequested ? PgAbbruchgrund.Token : PgAbbruchgrund.Zeitlimit, aufrufer);
    }

    /// <summary>Die Runde auslösen; nur der erste Grund zählt.</summary>
    /// <remarks>Der Cancel-Request geht erst hinaus, wenn der Befehl schon gesendet ist.</remarks>
    public Task Ausloesen(PgAbbruchgrund grund, CancellationToken token = default) {
        using (_sperre.EnterScope()) {
            // Only the first reason counts, and nothing happens once the round has ended.
            if (_beendet || _grund != PgAbbruchgrund.Keiner) {
                return Task.CompletedTask;
            }

            _ausloeser = token;
            _grund = grund;

            // If the reply already arrived, the reason is recorded, but there is no command left
            // to cancel.
            if (_zuEnde) {
                return Task.CompletedTask;
            }

            StarteWachhund();
            // Before the command is sent a cancel request could hit the previous statement, so it
            // waits for Gesendet.
            return _draussen ? FrageAn() : Task.CompletedTask;
        }
    }

    /// <remarks>Ein schon gekündigtes Token oder ein vorgemerkter Abbruch beendet die Runde, ehe der Befehl hinausgeht.</remarks>
    public void VorSenden(CancellationToken aufrufer) {
        if (aufrufer.IsCancellationRequested) {
            Ausloesen(PgAbbruchgrund.Token, aufrufer);
        }

        using (_sperre.EnterScope()) {
            // Nothing is pending, so the next command may run and the reply is expected again.
            if (_grund == PgAbbruchgrund.Keiner && _vorgemerkt == PgAbbruchgrund.Keiner) {
                _zuEnde = false;
                return;
            }

            if (_grund == PgAbbruchgrund.Keiner) {
                // A cancel that the server never confirmed for the previous command is applied to
                // this one instead.
                _grund = _vorgemerkt;
            }

            // The command never went out, so the connection stays usable.
            Heil = true;
            _beendet = true;
            StoppeWachhund();
        }

        throw Ende(null, null);
    }

    /// <summary>Der Befehl ist draußen; ein schon ausgelöster Abbruch schickt jetzt den Cancel-Request.</summary>
    public void Gesendet() {
        using (_sperre.EnterScope()) {
            _draussen = true;
            if (_grund != PgAbbruchgrund.Keiner && !_beendet) {
                FrageAn();
            }
        }
    }

    /// <summary>Die Antwort ist da: nur <c>57014</c> bestätigt den Abbruch, sonst wird er für den nächsten Befehl vorgemerkt.</summary>
    /// <returns>Die Ausnahme des bestätigten Abbruchs, sonst <see langword="null" />.</returns>
    public Exception? Bereit(PgException? serverfehler) {
        using (_sperre.EnterScope()) {
            _draussen = false;
            _zuEnde = true;

            if (_grund == PgAbbruchgrund.Keiner) {
                return null;
            }

            // Without 57014 the cancel request came too late for this command; the server may
            // still apply it to the next one, so the reason is kept for VorSenden.
            if (serverfehler == null || serverfehler.SqlState != "57014") {
                _vorgemerkt = _grund;
                _grund = PgAbbruchgrund.Keiner;
                _beendet = true;
                StoppeWachhund();
                return null;
            }

            // A confirmed cancel leaves the connection usable only if the line was not already
            // torn down.
            Heil = !_abgerissen;
            _beendet = true;
            StoppeWachhund();
        }

        return Ende(serverfehler, null);
    }

    /// <remarks>Die Verbindung ist verloren; die Runde endet ohne Bestätigung.</remarks>
    public Exception Verloren(PgException? serverfehler, Exception? ursache) {
        using (_sperre.EnterScope()) {
            _beendet = true;
            Heil = false;
            StoppeWachhund();
        }

        return Ende(serverfehler, ursache);
    }

    /// <remarks>Baut die Ausnahme zum Grund und merkt sie sich als <see cref="Ergebnis" />.</remarks>
    private Exception Ende(PgException? serverfehler, Exception? ursache) {
        var ursacheGemeldet = serverfehler ?? ursache;
        // If Heil is false, the message says the connection was closed.
        var anmerkung = Heil ? string.Empty : " Der Server hat den Abbruch nicht bestätigt; die Verbindung ist geschlossen.";

        Exception ausnahme = Ergebnis = _grund switch {
            PgAbbruchgrund.Zeitlimit => new PgException($"Zeitüberschreitung: Der Server hat innerhalb von {Sekunden} Sekunden nicht geantwortet (Command Timeout); der Befehl wurde abgebrochen.{anmerkung}", new TimeoutException($"Das Zeitlimit von {Sekunden} Sekunden ist abgelaufen.", ursacheGemeldet)),
            PgAbbruchgrund.Token => new OperationCanceledException($"Der Befehl wurde über das CancellationToken abgebrochen.{anmerkung}", ursacheGemeldet, _ausloeser),
            _ when Heil && serverfehler is { SqlState: "57014" } serverAusnahme => serverAusnahme,
            _ => new PgException($"Der Befehl wurde abgebrochen (Cancel).{anmerkung}", ursacheGemeldet),
        };

        return ausnahme;
    }

    private Task FrageAn() {
        // Only one first cancel request per round; later triggers return the same task.
        if (!_angefragt) {
            _angefragt = true;
            _anfrage = Task.Run(() => SendeAbbruchAsync(false));
        }

        return _anfrage;
    }

    private async Task SendeAbbruchAsync(bool zweiter) {
        // Ohne Prozessnummer und Geheimnis kann kein Cancel-Request gelingen.
        if (_prozess != 0 && _geheimnis.Length != 0) {
            try {
                // Bounds the separate cancel connection by the watchdog time, so a hanging server
                // cannot block this task.
                using var frist = new Wartefrist(_wachhundSekunden, _zeit, CancellationToken.None);
                if (_weg is not null) {
                    await _weg(_prozess, _geheimnis, frist.Token).ConfigureAwait(false);
                    return;
                }
                var anmeldung = new PgAnmeldung(_einstellungen, _zeit, static _ => { }, frist.Token);
                await anmeldung.AbbrechenAsync(_prozess, _geheimnis).ConfigureAwait(false);
                return;
            } catch (Exception) {
                // Der Cancel-Request ist gescheitert; dann bleibt nur das Abreißen der Leitung.
            }
        }

        // Der zweite Versuch reißt nicht selbst ab.
        if (zweiter) {
            return;
        }

        using (_sperre.EnterScope()) {
            Reisse();
        }
    }

    /// <summary>Startet die Wächterfrist und nach ihrer Hälfte einen zweiten Cancel-Request.</summary>
    private void StarteWachhund() {
        // Runs at most once until stopped, so triggering again starts no extra timers.
        if (_wachhundLaeuft) {
            return;
        }

        _wachhundLaeuft = true;
        // Example: with 10 watchdog seconds the line is torn down after 10 s, and a second cancel
        // request goes out after 5 s.
        _wachhund = new Wartefrist(_wachhundSekunden, _zeit, CancellationToken.None);
        _wachhundAnmeldung = _wachhund.Token.UnsafeRegister(static abbruch => ((PgAbbruch)abbruch!).Wachhund(), this);
        _zweiter = _zeit.CreateTimer(static abbruch => ((PgAbbruch)abbruch!).ZweiteAnfrage(), this, TimeSpan.FromSeconds(_wachhundSekunden / 2.0), System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <summary>Schickt nach halber Wächterzeit einen zweiten Cancel-Request hinter dem ersten her.</summary>
    private void ZweiteAnfrage() {
        using (_sperre.EnterScope()) {
            // A second request makes sense only while the command is still out and the first one
            // has been sent.
            if (_beendet || _abgerissen || !_draussen || !_angefragt) {
                return;
            }

            var erste = _anfrage;
            _anfrage = Task.Run(async () => {
                await erste.ConfigureAwait(false);
                await SendeAbbruchAsync(true).ConfigureAwait(false);
            });
        }
    }

    /// <summary>Hält Wächterfrist und zweiten Cancel-Request an.</summary>
    private void StoppeWachhund() {
        if (!_wachhundLaeuft) {
            return;
        }

        _wachhundLaeuft = false;
        // Unregister before Dispose so the watchdog cannot fire after the round has ended.
        _wachhundAnmeldung.Unregister();
        _wachhund.Dispose();
        _zweiter?.Dispose();
        _zweiter = null;
    }

    /// <summary>Die Wächterfrist ist abgelaufen: die Leitung wird abgerissen.</summary>
    private void Wachhund() {
        using (_sperre.EnterScope()) {
            Reisse();
        }
    }

    /// <remarks>Reißt die Leitung ab, solange die Runde nicht beendet ist.</remarks>
    private void Reisse() {
        // Once the round has ended, the connection is not torn down again.
        if (_beendet) {
            return;
        }

        _abgerissen = true;
        _leitung.Cancel();
    }

    /// <remarks>Beendet die Runde und gibt das Leitungstoken frei.</remarks>
    public void Dispose() {
        using (_sperre.EnterScope()) {
            _beendet = true;
            StoppeWachhund();
        }

        // Done outside the lock; after Dispose the round no longer cancels the line, because
        // _beendet is set.
        _leitung.Dispose();
    }
}
