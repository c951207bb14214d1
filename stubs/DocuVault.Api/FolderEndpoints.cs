namespace DocuVault.Api;

public static class FolderEndpoints
{
    public static void MapFolderEndpoints(this WebApplication app)
    {
    }
}
