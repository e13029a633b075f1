/*
 * Produces a self-describing hash string. A fresh 16-byte salt and 100,000 PBKDF2-SHA256
 * iterations give a 32-byte key, and the result joins scheme, iterations, salt and key with '$'.
 */
using System.Security.Cryptography;

namespace RetailERP.Infrastructure.Security;

/// <summary>
/// Creates PBKDF2-SHA256 password hashes for <c>dbo.AppUsers</c>.
/// </summary>
public static class PasswordHasher
{
    /// <summary>
    /// Hashes a plaintext password. Format: <c>PBKDF2$100000$saltBase64$hashBase64</c>.
    /// </summary>
    public static string HashPassword(string password)
    {
        // Whitespace-only passwords are rejected, as well as null or empty ones.
        if (string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("Password is required.");
        }

        var salt = RandomNumberGenerator.GetBytes(16);
        using var pbkdf2 = new Rfc2898DeriveBytes(
            password,
            salt,
            100_000,
            HashAlgorithmName.SHA256);
        var key = pbkdf2.GetBytes(32);

        // The iteration count is written here as literal text and must stay equal to the 100_000
        // passed above.
        return $"PBKDF2$100000${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }
}
