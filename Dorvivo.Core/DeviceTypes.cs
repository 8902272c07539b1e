namespace Dorvivo.Core;

/// Usage de l'appareil : caisse, borne, écran cuisine ou écran d'appel.
public enum DeviceType { Pos, Kiosk, Kds, Call }

/// Les types d'appareil : identifiant, libellé, aide et chemin de chaque écran.
public static class DeviceTypes
{
    /// Ordre des catégories.
    public static readonly DeviceType[] All = { DeviceType.Pos, DeviceType.Kiosk, DeviceType.Kds, DeviceType.Call };

    /// Identifiant de l'appareil.
    public static string Id(this DeviceType t) => t switch
    {
        DeviceType.Pos => "pos",
        DeviceType.Kiosk => "kiosk",
        DeviceType.Kds => "kds",
        _ => "call",
    };

    /// <summary>
    /// Label, Hint and Path follow Id: the discard arm covers Call and any undefined enum value.
    /// </summary>
    public static string Label(this DeviceType t) => t switch
    {
        DeviceType.Pos => "Caisse",
        DeviceType.Kiosk => "Borne",
        DeviceType.Kds => "Écran cuisine",
        _ => "Écran d'appel",
    };

    /// <summary>
    /// Parse accepts every string Id returns, plus the French names, so Id output always parses
    /// back to the same value.
    /// </summary>
    public static string Hint(this DeviceType t) => t switch
    {
        DeviceType.Pos => "Prise de commande et encaissement au comptoir",
        DeviceType.Kiosk => "Commande en libre-service par les clients",
        DeviceType.Kds => "Suivi des commandes en préparation",
        _ => "Numéros prêts et annonce sonore en salle",
    };

    /// Chemin de l'écran pour un slug ; l'écran d'appel vit sous celui de la cuisine.
    public static string Path(this DeviceType t, string slug) => t switch
    {
        DeviceType.Pos => $"/pos/{slug}",
        DeviceType.Kiosk => $"/kiosk/{slug}",
        DeviceType.Kds => $"/kds/{slug}",
        _ => $"/kds/{slug}/appel",
    };

    /// Depuis un id ("pos") ou un nom français ("caisse"), sans tenir compte de la casse ni des espaces.
    public static DeviceType? Parse(string? id) => id?.Trim().ToLowerInvariant() switch
    {
        "pos" or "caisse" => DeviceType.Pos,
        "kiosk" or "borne" => DeviceType.Kiosk,
        "kds" or "cuisine" or "ecran-cuisine" => DeviceType.Kds,
        "appel" or "call" or "ecran-appel" => DeviceType.Call,
        _ => null,
    };
}
