/*
 * Carries the login exchange, the user record with its role list, and the requests to create or
 * update a user. The display name and the admin checks are derived from the record.
 */
namespace DocuVault.Blazor.Models;

public class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class LoginResponse
{
    public string Token { get; set; } = string.Empty;
    public UserDto User { get; set; } = new();
}

public class UserDto
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Organization { get; set; }
    public string? JobTitle { get; set; }
    /// <summary>1 internal, 2 external.</summary>
    public int UserType { get; set; }
    public bool IsActive { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public List<string> Roles { get; set; } = new();

    /// <summary>
    /// Trim drops the stray space when one part is empty, so FirstName "Ann" with an empty LastName
    /// gives "Ann".
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
    public bool IsSuperAdmin => Roles.Contains("SuperAdmin");
    /// <summary>
    /// A SuperAdmin counts as an admin even without the Admin role. Role names are matched exactly,
    /// case included.
    /// </summary>
    public bool IsAdmin => IsSuperAdmin || Roles.Contains("Admin");
}

public class CreateUserRequest
{
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? Organization { get; set; }
    public string? JobTitle { get; set; }
    /// <summary>
    /// Defaults to 1, an internal user, by the codes listed on UserDto.UserType.
    /// </summary>
    public int UserType { get; set; } = 1;
    public string Role { get; set; } = string.Empty;
    public string? Password { get; set; }
    public bool SendInviteEmail { get; set; }
}

public class UpdateUserRequest
{
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Organization { get; set; }
    public string? JobTitle { get; set; }
    /// <summary>
    /// Defaults to true, so a request built without setting it sends an active user.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
