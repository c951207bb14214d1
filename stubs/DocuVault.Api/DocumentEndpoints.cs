using DocuVault.Blazor.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;

namespace DocuVault.Api;

public static class DocumentEndpoints
{
    public record MoveBody(int TargetFolderId);
    public record RestoreBody(int VersionNumber, string? ChangeNote);

    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static void MapDocumentEndpoints(this WebApplication app)
    {
        var documents = app.MapGroup("api/documents");

        documents.MapGet("folder/{folderId:int}", (int folderId, int? page, int? pageSize, HttpContext context, Store store) =>
        {
            int p = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 20, 1, 100);
            var me = context.Me();
            lock (store.Sync)
            {
                if (FolderEndpoints.Visible(store, me, folderId) == null) return Api.NotFound("Folder");
                var found = store.Documents
                    .Where(d => d.FolderId == folderId && Access.CanSeeDocument(store, me, d))
                    .OrderBy(d => d.Name).ToList();
                return Api.Ok(new PagedResult<DocumentDto>
                {
                    Items = found.Skip((p - 1) * size).Take(size).Select(d => ToDto(store, d)).ToList(),
                    TotalCount = found.Count,
                    Page = p,
                    PageSize = size
                });
            }
        });

        documents.MapGet("{id:int}", (int id, HttpContext context, Store store) =>
        {
            lock (store.Sync)
            {
                if (Visible(store, context.Me(), id) is not { } document) return Api.NotFound("Document");
                Log(store, document, "Viewed", context.Me(), document.CurrentVersion);
                return Api.Ok(ToDto(store, document));
            }
        });

        documents.MapGet("my-documents", (HttpContext context, Store store) =>
        {
            var me = context.Me();
            lock (store.Sync)
                return Api.Ok(store.Documents.Where(d => d.CreatedById == me.Id)
                    .OrderBy(d => d.Name).Select(d => ToDto(store, d)).ToList());
        });

        documents.MapPost("upload", async (IFormFile? file, [FromForm] int folderId, [FromForm] string? description,
            HttpContext context, Store store) =>
        {
            if (file == null) return Api.Fail(400, "Choose a file to upload.");
            var content = await ReadAsync(file);
            var me = context.Me();
            lock (store.Sync)
            {
                if (FolderEndpoints.Visible(store, me, folderId) is not { } folder) return Api.NotFound("Folder");
                if (!Access.HasPermission(store, me, folder, PermissionFlags.Edit)) return Api.Forbidden();
                var document = new Document
                {
                    Id = store.NextId(),
                    Name = file.FileName,
                    Description = description,
                    FolderId = folder.Id,
                    CreatedById = me.Id
                };
                store.Documents.Add(document);
                AddVersion(store, document, content, file.FileName, null, me, "Uploaded");
                return Api.Ok(ToDto(store, document), "Document uploaded.");
            }
        }).DisableAntiforgery();

        documents.MapPost("{id:int}/versions", async (int id, IFormFile? file, [FromForm] string? changeNote,
            HttpContext context, Store store) =>
        {
            if (file == null) return Api.Fail(400, "Choose a file to upload.");
            var content = await ReadAsync(file);
            var me = context.Me();
            lock (store.Sync)
            {
                if (Visible(store, me, id) is not { } document) return Api.NotFound("Document");
                if (!Access.HasPermission(store, me, document, PermissionFlags.Edit)) return Api.Forbidden();
                AddVersion(store, document, content, file.FileName, changeNote, me, "NewVersion");
                return Api.Ok(ToDto(store, document), "New version uploaded.");
            }
        }).DisableAntiforgery();

        documents.MapGet("{id:int}/versions", (int id, HttpContext context, Store store) =>
        {
            lock (store.Sync)
            {
                if (Visible(store, context.Me(), id) is not { } document) return Api.NotFound("Document");
                return Api.Ok(new VersionHistoryDto
                {
                    TotalVersions = document.Versions.Count,
                    Versions = document.Versions.OrderByDescending(v => v.Number).Select(v => new DocumentVersionDto
                    {
                        VersionNumber = v.Number,
                        IsCurrentVersion = v.Number == document.CurrentVersion,
                        FileSize = v.Content.Length,
                        UploadedByName = store.UserName(v.UploadedById),
                        UploadedAt = v.UploadedAt,
                        ChangeNote = v.ChangeNote
                    }).ToList()
                });
            }
        });

        // The chosen version's file becomes a new current version.
        documents.MapPost("{id:int}/versions/{number:int}/restore", (int id, int number, RestoreBody? body,
            HttpContext context, Store store) =>
        {
            var me = context.Me();
            lock (store.Sync)
            {
                if (Visible(store, me, id) is not { } document) return Api.NotFound("Document");
                if (!me.IsAdmin) return Api.Forbidden();
                if (document.Versions.FirstOrDefault(v => v.Number == number) is not { } old) return Api.NotFound("Version");
                AddVersion(store, document, old.Content, old.FileName, body?.ChangeNote ?? $"Restored from v{number}", me, "NewVersion");
                return Api.Ok(ToDto(store, document), $"Version {number} restored.");
            }
        });

        documents.MapDelete("{id:int}", (int id, HttpContext context, Store store) =>
        {
            var me = context.Me();
            lock (store.Sync)
            {
                if (Visible(store, me, id) is not { } document) return Api.NotFound("Document");
                if (!Access.HasPermission(store, me, document, PermissionFlags.Delete)) return Api.Forbidden();
                store.Documents.Remove(document);
                Log(store, document, "Deleted", me, document.CurrentVersion);
                return Api.Ok(true, "Document deleted.");
            }
        });

        documents.MapPost("{id:int}/move", (int id, MoveBody body, HttpContext context, Store store) =>
        {
            var me = context.Me();
            lock (store.Sync)
            {
                if (Visible(store, me, id) is not { } document) return Api.NotFound("Document");
                if (FolderEndpoints.Visible(store, me, body.TargetFolderId) is not { } target) return Api.NotFound("Folder");
                if (!Access.HasPermission(store, me, document, PermissionFlags.Edit) ||
                    !Access.HasPermission(store, me, target, PermissionFlags.Edit))
                    return Api.Forbidden();
                document.FolderId = target.Id;
                return Api.Ok(true, "Document moved.");
            }
        });

        // The browser follows a plain link here, so the token comes as ?access_token=.
        documents.MapGet("{id:int}/download", (int id, int? version, HttpContext context, Store store) =>
        {
            var me = context.Me();
            lock (store.Sync)
            {
                if (Visible(store, me, id) is not { } document) return Api.NotFound("Document");
                if (!Access.HasPermission(store, me, document, PermissionFlags.Download)) return Api.Forbidden();
                var number = version ?? document.CurrentVersion;
                if (document.Versions.FirstOrDefault(v => v.Number == number) is not { } file) return Api.NotFound("Version");
                Log(store, document, "Downloaded", me, number);
                var disposition = new ContentDispositionHeaderValue("inline");
                disposition.SetHttpFileName(file.FileName);
                context.Response.Headers.ContentDisposition = disposition.ToString();
                return Results.File(file.Content,
                    ContentTypes.TryGetContentType(file.FileName, out var type) ? type : "application/octet-stream");
            }
        });

        documents.MapGet("{id:int}/audit", (int id, HttpContext context, Store store) =>
        {
            lock (store.Sync)
            {
                if (Visible(store, context.Me(), id) is not { } document) return Api.NotFound("Document");
                // Entries are appended in time order, so reversed they are newest first.
                return Api.Ok(store.Audit.Where(a => a.DocumentId == document.Id).Reverse()
                    .Select(a => new AuditLogDto
                    {
                        Action = a.Action,
                        UserName = store.UserName(a.UserId),
                        VersionNumber = a.VersionNumber,
                        Timestamp = a.Timestamp
                    }).ToList());
            }
        });

        FolderEndpoints.MapPermissionEndpoints(documents, "document", "Document",
            (store, user, id) => store.Documents.FirstOrDefault(d => d.Id == id) is { } d ? Access.Rights(store, user, d) : null);
    }

    public static Document? Visible(Store store, User user, int id) =>
        store.Documents.FirstOrDefault(d => d.Id == id) is { } document && Access.CanSeeDocument(store, user, document)
            ? document : null;

    public static void Log(Store store, Document document, string action, User user, int? version) =>
        store.Audit.Add(new AuditEntry { DocumentId = document.Id, Action = action, UserId = user.Id, VersionNumber = version });

    public static DocumentDto ToDto(Store store, Document document)
    {
        var folder = FolderEndpoints.Find(store, document.FolderId)!;
        return new DocumentDto
        {
            Id = document.Id,
            Name = document.Name,
            Description = document.Description,
            Extension = document.Extension,
            FileSize = document.Current.Content.Length,
            CurrentVersion = document.CurrentVersion,
            StatusName = document.Status,
            FolderId = folder.Id,
            FolderName = folder.Name,
            FolderPath = FolderEndpoints.PathOf(store, folder),
            CreatedByName = store.UserName(document.CreatedById),
            CreatedAt = document.CreatedAt
        };
    }

    private static void AddVersion(Store store, Document document, byte[] content, string fileName, string? note,
        User user, string action)
    {
        var number = document.Versions.Count + 1;
        document.Versions.Add(new DocumentVersion
        {
            Number = number,
            Content = content,
            FileName = fileName,
            ChangeNote = note,
            UploadedById = user.Id
        });
        document.CurrentVersion = number;
        Log(store, document, action, user, number);
    }

    private static async Task<byte[]> ReadAsync(IFormFile file)
    {
        using var stream = new MemoryStream();
        await file.CopyToAsync(stream);
        return stream.ToArray();
    }
}
