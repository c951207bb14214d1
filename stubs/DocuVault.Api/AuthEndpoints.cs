using System.Security.Cryptography;
using DocuVault.Blazor.Models;
using Microsoft.AspNetCore.Identity;

namespace DocuVault.Api;

public static class AuthEndpoints
{
    public record ChangePasswordBody(string CurrentPassword, string NewPassword, string ConfirmNewPassword);

    public static void MapAuthEndpoints(this WebApplication app)
    {
        var auth = app.MapGroup("api/auth");

        auth.MapPost("login", (LoginRequest body, Store store) =>
        {
            lock (store.Sync)
            {
                var user = store.Users.FirstOrDefault(u =>
                    string.Equals(u.Email, body.Email.Trim(), StringComparison.OrdinalIgnoreCase));
                if (user?.PasswordHash == null ||
                    store.Hasher.VerifyHashedPassword(user, user.PasswordHash, body.Password) == PasswordVerificationResult.Failed)
                    return Api.Fail(401, "Invalid email or password.");
                if (!user.IsActive)
                    return Api.Fail(403, "This account has been deactivated.");

                var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                    .Replace('+', '-').Replace('/', '_').TrimEnd('=');
                store.Sessions[token] = user.Id;
                user.LastLoginAt = DateTime.UtcNow;
                return Api.Ok(new LoginResponse { Token = token, User = store.ToDto(user) });
            }
        }).AllowAnonymous();

        auth.MapPost("logout", (HttpContext context, Store store) =>
        {
            lock (store.Sync)
                store.Sessions.Remove(context.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
            return Api.Ok(true);
        });

        auth.MapGet("me", (HttpContext context, Store store) =>
        {
            lock (store.Sync) return Api.Ok(store.ToDto(context.Me()));
        });

        auth.MapPost("change-password", (ChangePasswordBody body, HttpContext context, Store store) =>
        {
            var user = context.Me();
            lock (store.Sync)
            {
                if (user.PasswordHash == null ||
                    store.Hasher.VerifyHashedPassword(user, user.PasswordHash, body.CurrentPassword) == PasswordVerificationResult.Failed)
                    return Api.Fail(400, "The current password is wrong.");
                if (body.NewPassword != body.ConfirmNewPassword)
                    return Api.Fail(400, "The new passwords do not match.");
                if (!UserEndpoints.IsStrongPassword(body.NewPassword))
                    return Api.Fail(400, UserEndpoints.PasswordRule);
                user.PasswordHash = store.Hasher.HashPassword(user, body.NewPassword);
                return Api.Ok(true, "Password changed.");
            }
        });
    }
}
