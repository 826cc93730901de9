namespace Wellavik.Data.Tds.Protokoll;

// Die Antwort der Voranmeldung: gewählte Verschlüsselung, ob der Server WellavikSQL ist, ob FedAuth verlangt wird, die Nonce und MARS.
internal sealed record TdsVoranmeldungAntwort(byte Verschluesselung, bool IstWellavikSql, bool FedAuthErforderlich, byte[] Nonce, bool Mars = false);
