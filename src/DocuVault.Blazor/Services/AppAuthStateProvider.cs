/*
 * Holds the signed-in user and bearer token in memory and exposes them to Blazor's authorization
 * system. GetAuthenticationStateAsync builds a ClaimsPrincipal from the stored UserDto each time
 * it is called. It returns an anonymous principal unless both the user and the token are present.
 * SetUser and ClearUser replace that state and notify subscribers so authorized views re-render,
 * and the API services read Token here on every request.
 */
using DocuVault.Blazor.Models;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace DocuVault.Blazor.Services;

public class AppAuthStateProvider : AuthenticationStateProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private UserDto? _currentUser;
    private string? _token;

    public AppAuthStateProvider(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public string? Token => _token;

    public UserDto? CurrentUser => _currentUser;
    public bool IsLoggedIn => _currentUser != null && !string.IsNullOrEmpty(_token);

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        if (_currentUser == null || string.IsNullOrEmpty(_token))
            return Task.FromResult(new AuthenticationState(
                new ClaimsPrincipal(new ClaimsIdentity())));

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, _currentUser.Id),
            new(ClaimTypes.Email, _currentUser.Email),
            new(ClaimTypes.Name,  _currentUser.FullName),
        };
        foreach (var role in _currentUser.Roles)
            claims.Add(new Claim(ClaimTypes.Role, role));

        // Giving an authentication type makes IsAuthenticated true; the anonymous identity above
        // has none and reports false.
        var identity  = new ClaimsIdentity(claims, "DocuVault");
        var principal = new ClaimsPrincipal(identity);
        return Task.FromResult(new AuthenticationState(principal));
    }

    // Called after login API call
    public void SetUser(UserDto user, string token)
    {
        _currentUser = user;
        _token       = token;
        // Passes a fresh state built from the values just assigned, so these assignments must come
        // first.
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    // Called on logout
    public void ClearUser()
    {
        _currentUser = null;
        _token       = null;
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }
}
