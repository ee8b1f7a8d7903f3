using System.Text;
using Shared.Cryptography;

namespace Shared.Client.Tokens;

/// <summary>
/// Username and password of a credentials identity provider. The password is held as UTF-8 <see cref="SecureBytes"/>.
/// </summary>
public class Credentials
{
    public Credentials(string username, SecureBytes password)
    {
        Username = username;
        SecurePassword = password ?? new SecureBytes();
    }

    public Credentials(string username, string password)
        : this(username, new SecureBytes(Encoding.UTF8.GetBytes(password ?? string.Empty)))
    {
    }

    public string Username { get; }

    public SecureBytes SecurePassword { get; }

    public string Password => Encoding.UTF8.GetString(SecurePassword.ToArray());

    public bool IsNullOrEmpty()
    {
        return string.IsNullOrEmpty(Username) || SecurePassword.Length == 0;
    }
}
