/*
 * Models a permission as an integer bit mask. Flags combine by OR, presets name the common masks,
 * and a grant whose mask matches no preset is labelled by listing its flags.
 */
namespace DocuVault.Blazor.Models;

/// <summary>Bit flags of a permission mask, with the named presets the grant dialog offers.</summary>
public static class PermissionFlags
{
    public const int View = 1, Download = 2, Edit = 4, Delete = 8, Share = 16;

    /// <summary>
    /// Each preset adds the next flag to the one before: 3 is View plus Download, 7 adds Edit, and
    /// 31 sets all five flags.
    /// </summary>
    public static readonly (string Label, int Value)[] Presets =
        [("View Only", 1), ("Download", 3), ("Edit", 7), ("Full Access", 31)];

    public static readonly (string Label, int Flag)[] AllFlags =
        [("View", View), ("Download", Download), ("Edit", Edit), ("Delete", Delete), ("Share", Share)];

    /// <summary>
    /// True only when every bit of flag is set in mask, so a flag of several bits needs all of
    /// them.
    /// </summary>
    public static bool HasFlag(int mask, int flag) => (mask & flag) == flag;

    public static string Describe(int mask)
    {
        var names = AllFlags.Where(f => HasFlag(mask, f.Flag)).Select(f => f.Label).ToList();
        // A mask with none of the five bits, such as 0, reads "None".
        return names.Count == 0 ? "None" : string.Join(", ", names);
    }
}

public class UserPermissionDto
{
    public string UserId { get; set; } = string.Empty;
    public string UserFullName { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    public int Permission { get; set; }
    public string GrantedByName { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }

    public bool IsExpired => HasExpired(ExpiresAt);

    /// <summary>A grant is good through its expiry date and gives nothing from the next day on.</summary>
    public static bool HasExpired(DateTime? expiresAt) => expiresAt?.Date < DateTime.UtcNow.Date;
    /// <summary>
    /// With no matching preset, FirstOrDefault gives a default tuple whose Label is null, so ??
    /// falls through to Describe: mask 5 reads "View, Edit".
    /// </summary>
    public string PermissionLabel =>
        PermissionFlags.Presets.FirstOrDefault(p => p.Value == Permission).Label
        ?? PermissionFlags.Describe(Permission);
    /// <summary>
    /// The colours follow the preset masks, and any other mask, such as 5, gets the last colour.
    /// </summary>
    public string PermissionColor => Permission switch
    {
        1 => "#6b7280",
        3 => "#059669",
        7 => "#2563eb",
        31 => "#7c3aed",
        _ => "#d97706"
    };
}
