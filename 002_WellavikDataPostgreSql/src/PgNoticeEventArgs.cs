namespace Wellavik.Data.PostgreSql;

/// <summary>Die Angaben zu einer <see cref="PgNotice"/>, die der Server sendet.</summary>
public sealed class PgNoticeEventArgs : EventArgs
{
    /// <summary>Baut die Angaben zu einer Meldung des Servers.</summary>
    internal PgNoticeEventArgs(PgNotice notice)
    {
        // The notice is handed through unchanged. One instance per message from the server.
        Notice = notice;
    }

    /// <summary>Die Meldung des Servers.</summary>
    public PgNotice Notice { get; }
}
