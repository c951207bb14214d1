/*
 * Login, logout, current-user and password-change calls. A successful login stores the returned
 * user and token in AppAuthStateProvider, which every later request reads for its bearer header.
 */
using DocuVault.Blazor.Models;
using Microsoft.AspNetCore.Components;

namespace DocuVault.Blazor.Services;

public class AuthApiService : ApiService
{
    public AuthApiService(HttpClient http, AppAuthStateProvider auth, NavigationManager nav)
        : base(http, auth, nav) { }

    public async Task<ApiResponse<LoginResponse>> LoginAsync(LoginRequest request)
    {
        var result = await PostAsync<LoginResponse>("api/auth/login", request);
        // A success flag with null Data leaves the stored user unchanged.
        if (result.Success && result.Data != null)
        {
            _auth.SetUser(result.Data.User, result.Data.Token);
        }
        return result;
    }

    public async Task LogoutAsync()
    {
        // The server's result is ignored: local state is cleared and the login page shown even if
        // this call fails.
        await PostAsync<bool>("api/auth/logout", new { });
        _auth.ClearUser();
        _nav.NavigateTo("/login");
    }

    public async Task<ApiResponse<UserDto>> GetMeAsync()
        => await GetAsync<UserDto>("api/auth/me");

    public async Task<ApiResponse<bool>> ChangePasswordAsync(
        string current, string newPass, string confirm)
        => await PostAsync<bool>("api/auth/change-password",
            new { CurrentPassword = current, NewPassword = newPass, ConfirmNewPassword = confirm });
}
