/*
 * User-administration calls: a paged and filtered user list, single lookup, create, update,
 * deactivate, role assignment and invite resend. All of them go through the ApiService helpers, so
 * the bearer token is attached and failures return as ApiResponse with Success false.
 */
using DocuVault.Blazor.Models;
using Microsoft.AspNetCore.Components;

namespace DocuVault.Blazor.Services;

public class UserApiService : ApiService
{
    public UserApiService(HttpClient http, AppAuthStateProvider auth, NavigationManager nav)
        : base(http, auth, nav) { }

    public async Task<ApiResponse<PagedResult<UserDto>>> GetUsersAsync(
        int page = 1, int pageSize = 20, string? search = null, string? role = null)
    {
        // Filters are appended only when non-empty. Example: page 2, search "ann lee", role Admin
        // gives api/users?page=2&pageSize=20&search=ann%20lee&role=Admin.
        var url = $"api/users?page={page}&pageSize={pageSize}";
        if (!string.IsNullOrEmpty(search)) url += $"&search={Uri.EscapeDataString(search)}";
        if (!string.IsNullOrEmpty(role))   url += $"&role={role}";
        return await GetAsync<PagedResult<UserDto>>(url);
    }

    public async Task<ApiResponse<UserDto>> GetUserAsync(string userId)
        => await GetAsync<UserDto>($"api/users/{userId}");

    public async Task<ApiResponse<UserDto>> CreateUserAsync(CreateUserRequest request)
        => await PostAsync<UserDto>("api/users", request);

    public async Task<ApiResponse<UserDto>> UpdateUserAsync(string userId, UpdateUserRequest request)
        => await PutAsync<UserDto>($"api/users/{userId}", request);

    public async Task<ApiResponse<bool>> DeactivateUserAsync(string userId)
        => await PostAsync<bool>($"api/users/{userId}/deactivate", new { });

    /// <summary>
    /// Unlike the other per-user calls, the user id goes in the body here and the route is fixed.
    /// </summary>
    public async Task<ApiResponse<bool>> AssignRoleAsync(string userId, string role)
        => await PostAsync<bool>("api/users/assign-role", new { UserId = userId, Role = role });

    public async Task<ApiResponse<bool>> ResendInviteAsync(string userId)
        => await PostAsync<bool>($"api/users/{userId}/resend-invite", new { });
}
