using System;
using System.Collections.Generic;
using Wellavik.Global.Licensing;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Programmstruktur der Manager-Freischaltungen:<br/>
/// - innerhalb des Programms „Manager" die Untermodule (Plugins),
/// - jedes Untermodul ein eigenes Merkmal, freigeschaltet durch die vorkommende <c>feature</c>-Info.
/// </summary>
public static class ManagerLicenseCatalog
{
    /// <summary>Programm-Kennung im Manager.</summary>
    public const string ProductId = "manager";

    /// <summary>Übergeordneter Knoten aller Plugins.</summary>
    public const string Plugins = ProductId + ":plugin";

    /// <summary>Merkmal je Plugin: <c>manager:plugin.&lt;pfad&gt;</c>.</summary>
    public static string Plugin(string kennung) => Plugins + "." + kennung;

    /// <summary>
    /// Only the common plugin node is declared; each plugin's key comes from Plugin, e.g.
    /// Plugin("export") gives "manager:plugin.export". All keys and edition ids start with
    /// ProductId, so the licensed grant "manager:*" shares that prefix, and renaming ProductId
    /// changes every stored key.
    /// </summary>
    public static LicenseProduct Product { get; } = new(
        ProductId,
        "Wellavik.MultiSQLManager",
        new[]
        {
            new LicenseFeature(
                Plugins,
                "Plugins (je Plugin ein Merkmal unter diesem Knoten)",
                LicenseRequirement.Any)
        },
        new[]
        {
            new LicenseEdition(ProductId + ":frei", "Frei", 1,
                System.Array.Empty<string>(), new Dictionary<string, long>()),
            new LicenseEdition(ProductId + ":lizenziert", "Lizenziert", 2,
                new[] { ProductId + ":*" }, new Dictionary<string, long>())
        },
        Array.Empty<LicenseLimit>());
}
