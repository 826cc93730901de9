// Stand-in for the outside library Wellavik.Global.Licensing, which can't be had here.
// It holds only the types and members that Core's ManagerLicenseCatalog and the service's
// Program.cs use: plain records, an enum and the exception. It checks nothing.
namespace Wellavik.Global.Licensing;

public enum LicenseRequirement
{
    Any
}

public sealed record LicenseFeature(string Key, string Text, LicenseRequirement Requirement);

public sealed record LicenseEdition(string Id, string Name, int Rank, string[] Grants, Dictionary<string, long> Limits);

public sealed record LicenseLimit;

public sealed record LicenseProduct(string Id, string Name, LicenseFeature[] Features, LicenseEdition[] Editions,
    LicenseLimit[] Limits);

public class LicenseRequiredException(string message) : Exception(message);
