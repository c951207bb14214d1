// In-memory data of the API stand-in: everything lives while the process runs.
using DocuVault.Blazor.Models;
using Microsoft.AspNetCore.Identity;

namespace DocuVault.Api;

public class User
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Organization { get; set; }
    public string? JobTitle { get; set; }
    public int UserType { get; set; } = 1;
    public bool IsActive { get; set; } = true;
    public DateTime? LastLoginAt { get; set; }
    public string Role { get; set; } = "InternalUser";
    public string? PasswordHash { get; set; }

    public string FullName => $"{FirstName} {LastName}".Trim();
    public bool IsAdmin => Role is "Admin" or "SuperAdmin";
}

public class Folder
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? ParentFolderId { get; set; }
    public string CreatedById { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class DocumentVersion
{
    public int Number { get; set; }
    public byte[] Content { get; set; } = [];
    public string FileName { get; set; } = string.Empty;
    public string? ChangeNote { get; set; }
    public string UploadedById { get; set; } = string.Empty;
    public DateTime UploadedAt { get; set; } = DateTime.UtcNow;
}

public class Document
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int FolderId { get; set; }
    public string CreatedById { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>Active, PendingSignature or Signed.</summary>
    public string Status { get; set; } = "Active";
    public int CurrentVersion { get; set; }
    public List<DocumentVersion> Versions { get; set; } = new();

    public string Extension => Path.GetExtension(Name).ToLowerInvariant();
    public DocumentVersion Current => Versions.First(v => v.Number == CurrentVersion);
}

public class AuditEntry
{
    public int DocumentId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public int? VersionNumber { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>A user's permission mask on a folder or a document.</summary>
public class Grant
{
    public string ResourceType { get; set; } = "folder";
    public int ResourceId { get; set; }
    public string UserId { get; set; } = string.Empty;
    public int Permission { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string GrantedById { get; set; } = string.Empty;
}

public class Signer
{
    public string? UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public int SigningOrder { get; set; }
    public string Token { get; set; } = string.Empty;
    /// <summary>Pending, Signed or Declined.</summary>
    public string Status { get; set; } = "Pending";
    public DateTime? SignedAt { get; set; }
    public string? SignatureImage { get; set; }
    public string? DeclineReason { get; set; }
}

public class SignatureRequest
{
    public int Id { get; set; }
    public int DocumentId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Message { get; set; }
    /// <summary>1 parallel, 2 sequential.</summary>
    public int Workflow { get; set; } = 1;
    /// <summary>1 whole document, 2 selected pages.</summary>
    public int Scope { get; set; } = 1;
    public string? SelectedPages { get; set; }
    public DateTime? DueDate { get; set; }
    public string CreatedById { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>Pending, Completed, Declined or Cancelled.</summary>
    public string Status { get; set; } = "Pending";
    public List<Signer> Signers { get; set; } = new();
}

public class Annotation
{
    public int Id { get; set; }
    public int DocumentId { get; set; }
    public int? SignatureRequestId { get; set; }
    public string? AssignedToUserId { get; set; }
    public string? AssignedToName { get; set; }
    /// <summary>1 Signature, 2 Date, 3 Initials, 4 TextField.</summary>
    public int FieldType { get; set; }
    public int PageNumber { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string? Label { get; set; }
    public bool IsRequired { get; set; }
    public int Order { get; set; }
    public string? FilledValue { get; set; }
    public bool IsFilled { get; set; }
    public string? CreatedById { get; set; }
}

public class Store
{
    public static readonly string[] Roles = ["SuperAdmin", "Admin", "InternalUser", "ExternalUser", "Viewer"];

    /// <summary>Every endpoint takes this lock, so the lists are never read and written at once.</summary>
    public readonly object Sync = new();
    public readonly List<User> Users = new();
    public readonly Dictionary<string, string> Sessions = new();
    public readonly List<Folder> Folders = new();
    public readonly List<Document> Documents = new();
    public readonly List<AuditEntry> Audit = new();
    public readonly List<Grant> Grants = new();
    public readonly List<SignatureRequest> SignatureRequests = new();
    public readonly List<Annotation> Annotations = new();
    public readonly PasswordHasher<User> Hasher = new();
    private int _nextId;

    public Store(IConfiguration configuration)
    {
        var seed = configuration.GetSection("SeedAdmin");
        var admin = new User
        {
            Email = seed["Email"]!,
            FirstName = seed["FirstName"] ?? "Super",
            LastName = seed["LastName"] ?? "Admin",
            Role = "SuperAdmin"
        };
        admin.PasswordHash = Hasher.HashPassword(admin, seed["Password"]!);
        Users.Add(admin);
    }

    public int NextId() => Interlocked.Increment(ref _nextId);

    public User? FindUser(string? id) => Users.FirstOrDefault(u => u.Id == id);

    public string UserName(string? id) => FindUser(id)?.FullName ?? string.Empty;

    public UserDto ToDto(User u) => new()
    {
        Id = u.Id,
        Email = u.Email,
        FirstName = u.FirstName,
        LastName = u.LastName,
        PhoneNumber = u.PhoneNumber,
        Organization = u.Organization,
        JobTitle = u.JobTitle,
        UserType = u.UserType,
        IsActive = u.IsActive,
        LastLoginAt = u.LastLoginAt,
        Roles = [u.Role]
    };
}
