namespace DocuVault.Api;

public static class SignatureEndpoints
{
    public static void MapSignatureEndpoints(this WebApplication app)
    {
    }
}
