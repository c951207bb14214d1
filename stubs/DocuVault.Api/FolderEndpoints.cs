using DocuVault.Blazor.Models;

namespace DocuVault.Api;

public static class FolderEndpoints
{
    public record UpdateFolderBody(string Name, string? Description);
    public record GrantBody(string UserId, int Permission, DateTime? ExpiresAt);

    public static void MapFolderEndpoints(this WebApplication app)
    {
        var folders = app.MapGroup("api/folders");

        // A folder the user sees whose parent they do not see counts as one of their roots.
        folders.MapGet("", (HttpContext context, Store store) =>
        {
            var me = context.Me();
            lock (store.Sync)
                return Api.Ok(store.Folders
                    .Where(f => Access.CanSeeFolder(store, me, f) &&
                                (Find(store, f.ParentFolderId) is not { } parent || !Access.CanSeeFolder(store, me, parent)))
                    .OrderBy(f => f.Name).Select(f => ToDto(store, me, f)).ToList());
        });

        folders.MapGet("{id:int}", (int id, HttpContext context, Store store) =>
        {
            lock (store.Sync)
                return Visible(store, context.Me(), id) is { } folder
                    ? Api.Ok(ToDto(store, context.Me(), folder)) : Api.NotFound("Folder");
        });

        folders.MapGet("my-folders", (HttpContext context, Store store) =>
        {
            var me = context.Me();
            lock (store.Sync)
                return Api.Ok(store.Folders.Where(f => f.CreatedById == me.Id)
                    .OrderBy(f => f.Name).Select(f => ToDto(store, me, f)).ToList());
        });

        folders.MapPost("", (CreateFolderRequest body, HttpContext context, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name)) return Api.Fail(400, "A folder name is required.");
            var me = context.Me();
            lock (store.Sync)
            {
                if (body.ParentFolderId is { } parentId)
                {
                    if (Visible(store, me, parentId) is not { } parent) return Api.NotFound("Parent folder");
                    if (!Access.HasPermission(store, me, parent, PermissionFlags.Edit)) return Api.Forbidden();
                }
                var folder = new Folder
                {
                    Id = store.NextId(),
                    Name = body.Name.Trim(),
                    Description = body.Description,
                    ParentFolderId = body.ParentFolderId,
                    CreatedById = me.Id
                };
                store.Folders.Add(folder);
                return Api.Ok(ToDto(store, me, folder), "Folder created.");
            }
        });

        folders.MapPut("{id:int}", (int id, UpdateFolderBody body, HttpContext context, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name)) return Api.Fail(400, "A folder name is required.");
            var me = context.Me();
            lock (store.Sync)
            {
                if (Visible(store, me, id) is not { } folder) return Api.NotFound("Folder");
                if (!Access.HasPermission(store, me, folder, PermissionFlags.Edit)) return Api.Forbidden();
                folder.Name = body.Name.Trim();
                folder.Description = body.Description;
                return Api.Ok(ToDto(store, me, folder), "Folder updated.");
            }
        });

        folders.MapDelete("{id:int}", (int id, HttpContext context, Store store) =>
        {
            var me = context.Me();
            lock (store.Sync)
            {
                if (Visible(store, me, id) is not { } folder) return Api.NotFound("Folder");
                if (!Access.HasPermission(store, me, folder, PermissionFlags.Delete)) return Api.Forbidden();
                if (store.Folders.Any(f => f.ParentFolderId == id) || store.Documents.Any(d => d.FolderId == id))
                    return Api.Fail(400, "Only an empty folder can be deleted.");
                store.Folders.Remove(folder);
                return Api.Ok(true, "Folder deleted.");
            }
        });

        MapPermissionEndpoints(folders, "folder", "Folder",
            (store, user, id) => Find(store, id) is { } folder ? Access.Rights(store, user, folder) : null);
    }

    /// <summary>GET, POST and DELETE {id}/permissions of folders or documents. rights gives the
    /// caller's mask on the resource, or null when there is no such resource.</summary>
    public static void MapPermissionEndpoints(RouteGroupBuilder group, string type, string what,
        Func<Store, User, int, int?> rights)
    {
        group.MapGet("{id:int}/permissions", (int id, HttpContext context, Store store) =>
        {
            lock (store.Sync)
            {
                if (!PermissionFlags.HasFlag(rights(store, context.Me(), id) ?? 0, PermissionFlags.View))
                    return Api.NotFound(what);
                return Api.Ok(store.Grants.Where(g => g.ResourceType == type && g.ResourceId == id)
                    .Select(g => new UserPermissionDto
                    {
                        UserId = g.UserId,
                        UserFullName = store.UserName(g.UserId),
                        UserEmail = store.FindUser(g.UserId)?.Email ?? string.Empty,
                        Permission = g.Permission,
                        GrantedByName = store.UserName(g.GrantedById),
                        ExpiresAt = g.ExpiresAt
                    }).ToList());
            }
        });

        // A second grant to the same user replaces the first.
        group.MapPost("{id:int}/permissions", (int id, GrantBody body, HttpContext context, Store store) =>
        {
            if (body.Permission is < 1 or > Access.All) return Api.Fail(400, "Select at least one permission.");
            var me = context.Me();
            lock (store.Sync)
            {
                var mask = rights(store, me, id) ?? 0;
                if (!PermissionFlags.HasFlag(mask, PermissionFlags.View)) return Api.NotFound(what);
                if (!PermissionFlags.HasFlag(mask, PermissionFlags.Share)) return Api.Forbidden();
                if (store.FindUser(body.UserId) == null) return Api.NotFound("User");
                store.Grants.RemoveAll(g => g.ResourceType == type && g.ResourceId == id && g.UserId == body.UserId);
                store.Grants.Add(new Grant
                {
                    ResourceType = type,
                    ResourceId = id,
                    UserId = body.UserId,
                    Permission = body.Permission,
                    ExpiresAt = body.ExpiresAt,
                    GrantedById = me.Id
                });
                return Api.Ok(true, "Access granted.");
            }
        });

        group.MapDelete("{id:int}/permissions/{userId}", (int id, string userId, HttpContext context, Store store) =>
        {
            lock (store.Sync)
            {
                var mask = rights(store, context.Me(), id) ?? 0;
                if (!PermissionFlags.HasFlag(mask, PermissionFlags.View)) return Api.NotFound(what);
                if (!PermissionFlags.HasFlag(mask, PermissionFlags.Share)) return Api.Forbidden();
                return store.Grants.RemoveAll(g => g.ResourceType == type && g.ResourceId == id && g.UserId == userId) > 0
                    ? Api.Ok(true, "Access revoked.") : Api.NotFound("Permission");
            }
        });
    }

    public static Folder? Find(Store store, int? id) => store.Folders.FirstOrDefault(f => f.Id == id);

    public static Folder? Visible(Store store, User user, int id) =>
        Find(store, id) is { } folder && Access.CanSeeFolder(store, user, folder) ? folder : null;

    public static string PathOf(Store store, Folder folder) =>
        (Find(store, folder.ParentFolderId) is { } parent ? PathOf(store, parent) : string.Empty) + "/" + folder.Name;

    /// <summary>The folder with its counts, and its subfolders one level down.</summary>
    private static FolderDto ToDto(Store store, User user, Folder folder, bool withSubFolders = true)
    {
        var subFolders = store.Folders
            .Where(f => f.ParentFolderId == folder.Id && Access.CanSeeFolder(store, user, f))
            .OrderBy(f => f.Name).ToList();
        return new FolderDto
        {
            Id = folder.Id,
            Name = folder.Name,
            Path = PathOf(store, folder),
            DocumentCount = store.Documents.Count(d => d.FolderId == folder.Id && Access.CanSeeDocument(store, user, d)),
            SubFolderCount = subFolders.Count,
            SubFolders = withSubFolders ? subFolders.Select(f => ToDto(store, user, f, false)).ToList() : new()
        };
    }
}
