using DocuVault.Blazor.Models;

namespace DocuVault.Api;

public static class UserEndpoints
{
    public const string PasswordRule =
        "Password must be at least 8 characters with an upper-case letter, a lower-case letter, a number and a symbol.";

    public record AssignRoleBody(string UserId, string Role);

    public static bool IsStrongPassword(string? password) =>
        password is { Length: >= 8 } &&
        password.Any(char.IsUpper) && password.Any(char.IsLower) &&
        password.Any(char.IsDigit) && password.Any(c => !char.IsLetterOrDigit(c));

    public static void MapUserEndpoints(this WebApplication app)
    {
        var users = app.MapGroup("api/users");

        users.MapGet("", (int? page, int? pageSize, string? search, string? role, Store store) =>
        {
            int p = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 20, 1, 100);
            lock (store.Sync)
            {
                var found = store.Users
                    .Where(u => string.IsNullOrWhiteSpace(search) ||
                                u.FullName.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                u.Email.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))
                    .Where(u => string.IsNullOrEmpty(role) || u.Role == role)
                    .OrderBy(u => u.FirstName).ThenBy(u => u.LastName)
                    .ToList();
                return Api.Ok(new PagedResult<UserDto>
                {
                    Items = found.Skip((p - 1) * size).Take(size).Select(store.ToDto).ToList(),
                    TotalCount = found.Count,
                    Page = p,
                    PageSize = size
                });
            }
        });

        users.MapGet("{id}", (string id, Store store) =>
        {
            lock (store.Sync)
                return store.FindUser(id) is { } user ? Api.Ok(store.ToDto(user)) : Api.NotFound("User");
        });

        users.MapPost("", (CreateUserRequest body, HttpContext context, Store store, Mailer mailer, IConfiguration config) =>
        {
            if (!context.Me().IsAdmin) return Api.Forbidden();
            if (string.IsNullOrWhiteSpace(body.FirstName) || string.IsNullOrWhiteSpace(body.Email) || !body.Email.Contains('@'))
                return Api.Fail(400, "A first name and a valid email are required.");
            if (!Store.Roles.Contains(body.Role)) return Api.Fail(400, $"Unknown role '{body.Role}'.");
            if (body.UserType == 1 && !IsStrongPassword(body.Password)) return Api.Fail(400, PasswordRule);
            lock (store.Sync)
            {
                var email = body.Email.Trim();
                if (store.Users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)))
                    return Api.Fail(400, "A user with this email already exists.");

                var user = new User
                {
                    Email = email,
                    FirstName = body.FirstName.Trim(),
                    LastName = body.LastName.Trim(),
                    Organization = body.Organization,
                    JobTitle = body.JobTitle,
                    UserType = body.UserType,
                    Role = body.Role
                };
                if (body.UserType == 1) user.PasswordHash = store.Hasher.HashPassword(user, body.Password!);
                store.Users.Add(user);
                if (body.UserType == 2 && body.SendInviteEmail) SendInvite(user, mailer, config);
                return Api.Ok(store.ToDto(user), "User created.");
            }
        });

        users.MapPut("{id}", (string id, UpdateUserRequest body, HttpContext context, Store store) =>
        {
            if (!context.Me().IsAdmin) return Api.Forbidden();
            lock (store.Sync)
            {
                if (store.FindUser(id) is not { } user) return Api.NotFound("User");
                user.FirstName = body.FirstName.Trim();
                user.LastName = body.LastName.Trim();
                user.PhoneNumber = body.PhoneNumber;
                user.Organization = body.Organization;
                user.JobTitle = body.JobTitle;
                user.IsActive = body.IsActive;
                return Api.Ok(store.ToDto(user), "User updated.");
            }
        });

        users.MapPost("{id}/deactivate", (string id, HttpContext context, Store store) =>
        {
            if (context.Me().Role != "SuperAdmin") return Api.Forbidden();
            lock (store.Sync)
            {
                if (store.FindUser(id) is not { } user) return Api.NotFound("User");
                user.IsActive = false;
                return Api.Ok(true, "User deactivated.");
            }
        });

        users.MapPost("assign-role", (AssignRoleBody body, HttpContext context, Store store) =>
        {
            if (!context.Me().IsAdmin) return Api.Forbidden();
            if (!Store.Roles.Contains(body.Role)) return Api.Fail(400, $"Unknown role '{body.Role}'.");
            lock (store.Sync)
            {
                if (store.FindUser(body.UserId) is not { } user) return Api.NotFound("User");
                user.Role = body.Role;
                return Api.Ok(true, "Role assigned.");
            }
        });

        users.MapPost("{id}/resend-invite", (string id, HttpContext context, Store store, Mailer mailer, IConfiguration config) =>
        {
            if (!context.Me().IsAdmin) return Api.Forbidden();
            lock (store.Sync)
            {
                if (store.FindUser(id) is not { } user) return Api.NotFound("User");
                SendInvite(user, mailer, config);
                return Api.Ok(true, "Invite sent.");
            }
        });
    }

    private static void SendInvite(User user, Mailer mailer, IConfiguration config) =>
        mailer.Send(user.Email, "You are invited to DocuVault", $"{config["AppBaseUrl"]}/login");
}
