namespace Wellavik.MultiSQLManager.Core;

/// <summary>Eine Stichprobe der serverseitigen Sitzungen.</summary>
public sealed record Stichprobe(
	long Sitzung,
	string Datenbank,
	string Benutzer,
	string Anwendung,
	string Rechner,
	DateTimeOffset? Beginn,
	DateTimeOffset? Ende,
	bool Aktiv,
	string? Text,
	string? Warten);
