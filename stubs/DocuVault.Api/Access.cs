using DocuVault.Blazor.Models;

namespace DocuVault.Api;

/// <summary>Who may see and act on folders and documents. Callers hold store.Sync.</summary>
public static class Access
{
    public const int All = 31;

    public static bool CanSeeFolder(Store store, User user, Folder folder) =>
        HasPermission(store, user, folder, PermissionFlags.View);

    public static bool CanSeeDocument(Store store, User user, Document document) =>
        HasPermission(store, user, document, PermissionFlags.View);

    public static bool HasPermission(Store store, User user, Folder folder, int flag) =>
        PermissionFlags.HasFlag(Rights(store, user, folder), flag);

    public static bool HasPermission(Store store, User user, Document document, int flag) =>
        PermissionFlags.HasFlag(Rights(store, user, document), flag);

    /// <summary>The user's mask on a folder: everything for admins and for what they created,
    /// and their unexpired grants on it and on every folder above it.</summary>
    public static int Rights(Store store, User user, Folder folder)
    {
        if (user.IsAdmin) return All;
        var rights = 0;
        for (Folder? f = folder; f != null; f = store.Folders.FirstOrDefault(p => p.Id == f.ParentFolderId))
            rights |= f.CreatedById == user.Id ? All : Granted(store, user, "folder", f.Id);
        return rights;
    }

    public static int Rights(Store store, User user, Document document) =>
        user.IsAdmin || document.CreatedById == user.Id ? All
            : Granted(store, user, "document", document.Id) |
              (store.Folders.FirstOrDefault(f => f.Id == document.FolderId) is { } folder ? Rights(store, user, folder) : 0);

    private static int Granted(Store store, User user, string type, int id) =>
        store.Grants.Where(g => g.ResourceType == type && g.ResourceId == id && g.UserId == user.Id &&
                                !UserPermissionDto.HasExpired(g.ExpiresAt))
            .Aggregate(0, (mask, g) => mask | g.Permission);
}
