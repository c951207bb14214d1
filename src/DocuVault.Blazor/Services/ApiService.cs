/*
 * Base client for a JSON API whose replies are wrapped in ApiResponse<T>. Every helper first
 * copies the bearer token from AppAuthStateProvider onto the shared HttpClient, then sends the
 * request. Any thrown exception becomes a failed ApiResponse, so callers only check Success and
 * Message. GET reads the body through GetFromJsonAsync, while POST, PUT, DELETE and multipart POST
 * read it through ParseResponse, which also reads error bodies. A 401 on GET clears the stored
 * user and sends the browser to the login page.
 */
using DocuVault.Blazor.Models;
using Microsoft.AspNetCore.Components;
using System.Net.Http.Json;
using System.Text.Json;

namespace DocuVault.Blazor.Services;

public class ApiService
{
    protected readonly HttpClient _http;
    protected readonly AppAuthStateProvider _auth;
    protected readonly NavigationManager _nav;

    public ApiService(HttpClient http, AppAuthStateProvider auth, NavigationManager nav)
    { _http = http; _auth = auth; _nav = nav; }

    /// <summary>
    /// Writes to DefaultRequestHeaders, so the header applies to every later request on this
    /// HttpClient instance. Does nothing when no token is stored.
    /// </summary>
    protected void SetAuthHeader()
    {
        if (!string.IsNullOrEmpty(_auth.Token))
            _http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _auth.Token);
    }

    protected async Task<ApiResponse<T>> GetAsync<T>(string url)
    {
        SetAuthHeader();
        try
        {
            // GetFromJsonAsync throws HttpRequestException on any non-success status, so error
            // bodies are never parsed here; they end up in the catch blocks below.
            var response = await _http.GetFromJsonAsync<ApiResponse<T>>(url, _jsonOptions);
            return response ?? new ApiResponse<T> { Success = false, Message = "Empty response" };
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // The user is cleared before navigating, so subscribers to the auth state see the
            // anonymous principal when the login page renders.
            _auth.ClearUser(); _nav.NavigateTo("/login", false, false);
            return new ApiResponse<T> { Success = false, Message = "Session expired." };
        }
        catch (Exception ex) { return new ApiResponse<T> { Success = false, Message = ex.Message }; }
    }

    protected async Task<ApiResponse<T>> PostAsync<T>(string url, object body)
    {
        SetAuthHeader();
        try
        {
            var response = await _http.PostAsJsonAsync(url, body);
            // PostAsJsonAsync does not throw on error statuses, so a 400 body shaped like
            // ApiResponse still reaches the caller with the server's Message.
            return await ParseResponse<T>(response);
        }
        catch (Exception ex) { return new ApiResponse<T> { Success = false, Message = ex.Message }; }
    }

    protected async Task<ApiResponse<T>> PutAsync<T>(string url, object body)
    {
        SetAuthHeader();
        try
        {
            var response = await _http.PutAsJsonAsync(url, body);
            return await ParseResponse<T>(response);
        }
        catch (Exception ex) { return new ApiResponse<T> { Success = false, Message = ex.Message }; }
    }

    protected async Task<ApiResponse<bool>> DeleteAsync(string url)
    {
        SetAuthHeader();
        try
        {
            var response = await _http.DeleteAsync(url);
            return await ParseResponse<bool>(response);
        }
        catch (Exception ex) { return new ApiResponse<bool> { Success = false, Message = ex.Message }; }
    }

    protected async Task<ApiResponse<T>> PostFormAsync<T>(string url, MultipartFormDataContent form)
    {
        SetAuthHeader();
        try
        {
            var response = await _http.PostAsync(url, form);
            return await ParseResponse<T>(response);
        }
        catch (Exception ex) { return new ApiResponse<T> { Success = false, Message = ex.Message }; }
    }

    /// <summary>
    /// Deserializes the body whatever the status code. If the body is not JSON, for example an HTML
    /// error page from a 500, the catch builds "Error 500: Internal Server Error" from the status
    /// line instead.
    /// </summary>
    private static async Task<ApiResponse<T>> ParseResponse<T>(HttpResponseMessage response)
    {
        var content = await response.Content.ReadAsStringAsync();
        try
        {
            return JsonSerializer.Deserialize<ApiResponse<T>>(content, _jsonOptions)
                   ?? new ApiResponse<T> { Success = false, Message = "Empty response" };
        }
        catch
        {
            return new ApiResponse<T>
            {
                Success = false,
                Message = $"Error {(int)response.StatusCode}: {response.ReasonPhrase}"
            };
        }
    }

    public async Task<ApiResponse<List<SignatureRequestDto>>> GetMyRequestsAsync()
        => await GetAsync<List<SignatureRequestDto>>("api/signaturerequests/my-requests");

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON bind to the PascalCase properties. One static
    /// instance is shared by all services.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
