namespace Wellavik.Data.Tds.Protokoll;

// Die Daten einer FedAuth-Anmeldung: Bibliothek, Workflow, Echo-Bit, Token und Nonce.
internal sealed record TdsFedAuthDaten(byte Bibliothek, byte Workflow, bool Echo, byte[] Token, byte[] Nonce);
