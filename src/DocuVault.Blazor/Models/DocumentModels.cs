/*
 * Holds the folder, document, version and audit records the client reads from the API, plus the
 * request to create a folder. Documents and versions both use FileSizeFormat to turn a byte count
 * into display text, and a document picks its icon from its extension.
 */
namespace DocuVault.Blazor.Models;

public class FolderDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public int DocumentCount { get; set; }
    public int SubFolderCount { get; set; }
    public List<FolderDto> SubFolders { get; set; } = new();
}

public class CreateFolderRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? ParentFolderId { get; set; }
}

public class DocumentDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Extension { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public int CurrentVersion { get; set; }
    public string StatusName { get; set; } = string.Empty;
    public int FolderId { get; set; }
    public string FolderName { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public string CreatedByName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// The extension is lowercased first, so ".PDF" matches too; any other extension, an empty one
    /// included, gets the plain page icon.
    /// </summary>
    public string FileIcon => Extension.ToLowerInvariant() switch
    {
        ".pdf" => "📕",
        ".doc" or ".docx" => "📘",
        ".xls" or ".xlsx" or ".csv" => "📗",
        ".png" or ".jpg" or ".jpeg" or ".gif" => "🖼️",
        _ => "📄"
    };
    public string FileSizeFormatted => FileSizeFormat.Format(FileSize);
}

public class VersionHistoryDto
{
    public int TotalVersions { get; set; }
    public List<DocumentVersionDto> Versions { get; set; } = new();
}

public class DocumentVersionDto
{
    public int VersionNumber { get; set; }
    public bool IsCurrentVersion { get; set; }
    public long FileSize { get; set; }
    public string UploadedByName { get; set; } = string.Empty;
    public DateTime UploadedAt { get; set; }
    public string? ChangeNote { get; set; }

    public string FileSizeFormatted => FileSizeFormat.Format(FileSize);
}

public class AuditLogDto
{
    public string Action { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public int? VersionNumber { get; set; }
    public DateTime Timestamp { get; set; }
}

public static class FileSizeFormat
{
    /// <summary>
    /// Units step by 1024 with at most one decimal: 500 gives "500 B", 1536 gives "1.5 KB" and
    /// 1048576 gives "1 MB". Nothing goes above MB, so 5 GB shows as "5120 MB".
    /// </summary>
    public static string Format(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes / (1024.0 * 1024):0.#} MB"
    };
}
