/*
 * Folder calls: listing root folders, one folder or the user's own folders, creating, updating and
 * deleting folders, and granting, revoking and listing per-user permissions. Each method builds a
 * route and delegates to the ApiService helpers. Those attach the bearer token and turn every
 * failure into an ApiResponse with Success false instead of an exception.
 */
using DocuVault.Blazor.Models;
using Microsoft.AspNetCore.Components;

namespace DocuVault.Blazor.Services;

public class FolderApiService : ApiService
{
    public FolderApiService(HttpClient http, AppAuthStateProvider auth, NavigationManager nav)
        : base(http, auth, nav) { }

    public async Task<ApiResponse<List<FolderDto>>> GetRootFoldersAsync()
        => await GetAsync<List<FolderDto>>("api/folders");

    public async Task<ApiResponse<FolderDto>> GetFolderAsync(int folderId)
        => await GetAsync<FolderDto>($"api/folders/{folderId}");

    public async Task<ApiResponse<List<FolderDto>>> GetMyFoldersAsync()
        => await GetAsync<List<FolderDto>>("api/folders/my-folders");

    public async Task<ApiResponse<FolderDto>> CreateFolderAsync(CreateFolderRequest request)
        => await PostAsync<FolderDto>("api/folders", request);

    /// <summary>
    /// Uses PUT and always sends both fields, so a null description goes out as a JSON null rather
    /// than being left out.
    /// </summary>
    public async Task<ApiResponse<FolderDto>> UpdateFolderAsync(int folderId, string name, string? description)
        => await PutAsync<FolderDto>($"api/folders/{folderId}",
            new { Name = name, Description = description });

    public async Task<ApiResponse<bool>> DeleteFolderAsync(int folderId)
        => await DeleteAsync($"api/folders/{folderId}");

    /// <summary>
    /// Same body shape as the document grant, posted to the folder route.
    /// </summary>
    public async Task<ApiResponse<bool>> GrantPermissionAsync(
        int folderId, string userId, int permission, DateTime? expiresAt = null)
        => await PostAsync<bool>($"api/folders/{folderId}/permissions",
            new { UserId = userId, Permission = permission, ExpiresAt = expiresAt });

    /// <summary>
    /// Revocation is a DELETE addressed by folder id and user id in the path, with no body.
    /// </summary>
    public async Task<ApiResponse<bool>> RevokePermissionAsync(int folderId, string userId)
        => await DeleteAsync($"api/folders/{folderId}/permissions/{userId}");

    public async Task<ApiResponse<List<UserPermissionDto>>> GetPermissionsAsync(int folderId)
        => await GetAsync<List<UserPermissionDto>>($"api/folders/{folderId}/permissions");
}
