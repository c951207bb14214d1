using DocuVault.Blazor.Models;

namespace DocuVault.Api;

/// <summary>The ApiResponse envelope every answer is wrapped in, and the signed-in caller.</summary>
public static class Api
{
    public const string UserKey = "User";

    public static IResult Ok<T>(T data, string message = "") =>
        Results.Json(new ApiResponse<T> { Success = true, Message = message, Data = data });

    public static IResult Fail(int status, string message) =>
        Results.Json(new { Success = false, Message = message }, statusCode: status);

    public static IResult NotFound(string what) => Fail(404, $"{what} not found.");

    public static IResult Forbidden() => Fail(403, "You do not have permission to do this.");

    public static User Me(this HttpContext context) => (User)context.Items[UserKey]!;
}

/// <summary>Stands in for a mail server: each message is written to the console.</summary>
public class Mailer
{
    public void Send(string to, string subject, string link) =>
        Console.WriteLine($"[mail] To: {to} | Subject: {subject} | Link: {link}");
}
