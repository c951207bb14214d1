namespace DocuVault.Api;

/// <summary>Who may see and act on folders and documents.</summary>
public static class Access
{
    public static bool CanSeeFolder(Store store, User user, Folder folder) =>
        user.IsAdmin || folder.CreatedById == user.Id;

    public static bool CanSeeDocument(Store store, User user, Document document) =>
        user.IsAdmin || document.CreatedById == user.Id;
}
