/*
 * Document calls: listing by folder or owner, upload, new versions, delete, move, version history
 * and restore, audit log, and per-user permissions. Most methods build a route and delegate to the
 * ApiService helpers, so failures come back as ApiResponse with Success false. Uploads wrap a
 * browser file in a multipart form and send it through PostFormAsync. GetDownloadUrl sends no
 * request. It builds a link that carries the token in its query string, since a browser following
 * a plain link sends no Authorization header.
 */
using DocuVault.Blazor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace DocuVault.Blazor.Services;

public class DocumentApiService : ApiService
{
    public DocumentApiService(HttpClient http, AppAuthStateProvider auth, NavigationManager nav)
        : base(http, auth, nav) { }

    /// <summary>
    /// Paging values go straight into the query string, e.g. folder 7, page 2 gives
    /// api/documents/folder/7?page=2&amp;pageSize=20.
    /// </summary>
    public async Task<ApiResponse<PagedResult<DocumentDto>>> GetDocumentsAsync(
        int folderId, int page = 1, int pageSize = 20)
        => await GetAsync<PagedResult<DocumentDto>>(
            $"api/documents/folder/{folderId}?page={page}&pageSize={pageSize}");

    public async Task<ApiResponse<DocumentDto>> GetDocumentAsync(int documentId)
        => await GetAsync<DocumentDto>($"api/documents/{documentId}");

    public async Task<ApiResponse<List<DocumentDto>>> GetMyDocumentsAsync()
        => await GetAsync<List<DocumentDto>>("api/documents/my-documents");

    public async Task<ApiResponse<DocumentDto>> UploadDocumentAsync(
        IBrowserFile file, int folderId, string? description)
    {
        SetAuthHeader();
        using var form = new MultipartFormDataContent();
        // The limit is 100 * 1024 * 1024 = 104,857,600 bytes; larger files are refused by the
        // browser file stream.
        var stream = file.OpenReadStream(100 * 1024 * 1024);
        // The part names "file", "folderId" and "description" are the form field names the upload
        // endpoint receives.
        form.Add(new StreamContent(stream), "file", file.Name);
        form.Add(new StringContent(folderId.ToString()), "folderId");
        // A null or empty description is left out of the form entirely rather than sent as an
        // empty field.
        if (!string.IsNullOrEmpty(description))
            form.Add(new StringContent(description), "description");

        return await PostFormAsync<DocumentDto>("api/documents/upload", form);
    }

    public async Task<ApiResponse<DocumentDto>> UploadNewVersionAsync(
        int documentId, IBrowserFile file, string? changeNote)
    {
        SetAuthHeader();
        using var form = new MultipartFormDataContent();
        var stream = file.OpenReadStream(100 * 1024 * 1024);
        form.Add(new StreamContent(stream), "file", file.Name);
        // Same rule as the upload description: an empty change note is omitted.
        if (!string.IsNullOrEmpty(changeNote))
            form.Add(new StringContent(changeNote), "changeNote");

        return await PostFormAsync<DocumentDto>(
            $"api/documents/{documentId}/versions", form);
    }

    public async Task<ApiResponse<bool>> DeleteDocumentAsync(int documentId)
        => await DeleteAsync($"api/documents/{documentId}");

    public async Task<ApiResponse<bool>> MoveDocumentAsync(int documentId, int targetFolderId)
        => await PostAsync<bool>($"api/documents/{documentId}/move",
            new { TargetFolderId = targetFolderId });

    public string GetDownloadUrl(int documentId, int? version = null)
    {
        var query = new List<string>();
        if (version.HasValue)
            query.Add($"version={version.Value}");

        // Escaped so characters such as +, / or = reach the server unchanged inside the query
        // string.
        if (!string.IsNullOrWhiteSpace(_auth.Token))
            query.Add($"access_token={Uri.EscapeDataString(_auth.Token)}");

        var relative = $"api/documents/{documentId}/download";
        if (query.Any())
            relative = $"{relative}?{string.Join("&", query)}";

        // new Uri(base, relative) keeps the base address's path only when it ends with a slash.
        // Without a BaseAddress the relative path is returned as is.
        if (_http.BaseAddress != null)
            return new Uri(_http.BaseAddress, relative).ToString();

        return relative;
    }

    public async Task<ApiResponse<VersionHistoryDto>> GetVersionHistoryAsync(int documentId)
        => await GetAsync<VersionHistoryDto>($"api/documents/{documentId}/versions");

    /// <summary>
    /// The version number is sent both in the route and in the JSON body.
    /// </summary>
    public async Task<ApiResponse<DocumentDto>> RestoreVersionAsync(
        int documentId, int versionNumber, string? note)
        => await PostAsync<DocumentDto>(
            $"api/documents/{documentId}/versions/{versionNumber}/restore",
            new { VersionNumber = versionNumber, ChangeNote = note });

    public async Task<ApiResponse<List<AuditLogDto>>> GetAuditLogAsync(int documentId)
        => await GetAsync<List<AuditLogDto>>($"api/documents/{documentId}/audit");

    /// <summary>
    /// The permission level is sent as a plain int. A null expiresAt is serialized as a JSON null.
    /// </summary>
    public async Task<ApiResponse<bool>> GrantPermissionAsync(
        int documentId, string userId, int permission, DateTime? expiresAt = null)
        => await PostAsync<bool>($"api/documents/{documentId}/permissions",
            new { UserId = userId, Permission = permission, ExpiresAt = expiresAt });

    public async Task<ApiResponse<bool>> RevokePermissionAsync(int documentId, string userId)
        => await DeleteAsync($"api/documents/{documentId}/permissions/{userId}");

    public async Task<ApiResponse<List<UserPermissionDto>>> GetPermissionsAsync(int documentId)
        => await GetAsync<List<UserPermissionDto>>($"api/documents/{documentId}/permissions");
}
