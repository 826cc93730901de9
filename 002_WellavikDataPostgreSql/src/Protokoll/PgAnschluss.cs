using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Ein physischer PostgreSQL-Anschluss inkl. Session-Wissen und Zurücksetzen-am-Rückgeben-Flags.
/// </summary>
internal sealed class PgAnschluss
    : IPoolleitung , IDisposable
{

	public PgVorbereitungen Vorbereitungen { get; } = new PgVorbereitungen();

	public PgFormate Formate { get; } = new PgFormate();


	public PgAnschluss( PgLeitung leitung , PgSitzung sitzung , int poolstand )
	{
		Leitung = leitung;
		Sitzung = sitzung;
		Poolstand = poolstand;
		// Sessions flagged IstWellavikSql get timetz handled as text; the flag is fixed at
		// construction.
		Formate.TimetzAlsText = sitzung.IstWellavikSql;
		// Environment.TickCount64 counts milliseconds, so age is Environment.TickCount64 minus
		// Geboren.
		Geboren = Environment.TickCount64;
	}


	/// <summary>Startet, authentifiziert und initialisiert einen Anschluss.</summary>
	public static async Task<PgAnschluss> VerbindeAsync(
		PgConnectionStringBuilder einstellungen ,
		TimeProvider zeit ,
		Action<PgNotice>? melde ,
		int deckel ,
		int poolstand ,
		CancellationToken abbruch )
	{
		var anmeldung = new PgAnmeldung( einstellungen , zeit , melde , abbruch );
		var ( leitung , sitzung ) = await anmeldung.VerbindeAsync( deckel ).ConfigureAwait( false );
		return new PgAnschluss( leitung , sitzung , poolstand );
	}


	public PgLeitung Leitung { get; }


	public PgSitzung Sitzung { get; }


	/// <summary>Poolstand, mit dem dieser Anschluss angelegt wurde.</summary>
	public int Poolstand { get; }


	/// <summary>Tickzählerstand beim Start dieses Anschlusses.</summary>
	public long Geboren { get; }


	/// <summary>Tickzählerstand der letzten Nutzung.</summary>
	public long LetzteNutzung { get; set; }


	/// <summary>Wird auf <see langword="true"/> gesetzt, sobald diese Leitung nicht mehr benutzbar ist.</summary>
	public bool Verloren { get; set; }


	/// <summary>Wird gesetzt, sobald der Anschluss zurückgesetzt wurde.</summary>
	public bool ZuruecksetzenVorgemerkt { get; set; }


	/// <summary>Ist der Anschluss benutzbar, keine WellavikSql-Sitzung und ohne offene Transaktion?</summary>
	public bool Ruhig => !Verloren
	                     && !Sitzung.IstWellavikSql
	                     && Sitzung.Transaktionszustand == 'I';


	/// <summary>Vergisst bekannte Vorbereitungen und Formate und merkt das Zurücksetzen vor.</summary>
	public void Zuruecksetzen()
	{
		Vorbereitungen.Vergiss();
		Formate.Vergiss();
		// Known prepared statements and formats are forgotten here; the flag only marks the reset.
		ZuruecksetzenVorgemerkt = true;
	}


	public void Dispose()
	{
		// Verloren doubles as a once-only guard: a second Dispose skips the goodbye, but
		// Leitung.Dispose still runs every time.
		if ( !Verloren )
		{
			// Set before sending, so the connection counts as lost even if sending Terminate
			// throws.
			Verloren = true;
			try
			{
				PgAnmeldung.SendeTerminate( Leitung );
			}
			catch ( Exception )
			{
			}
		}
		Leitung.Dispose();
	}
}
