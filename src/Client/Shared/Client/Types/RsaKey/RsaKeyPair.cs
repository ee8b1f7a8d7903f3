namespace Shared.Client.Types.RsaKey
{
    /// <summary>
    ///     RSA key pair in PEM format; the public key is sent to the controller to be signed, the private key stays local.
    /// </summary>
    public class RsaKeyPair
    {
        public RsaKeyPair(string publicKey, string privateKey)
        {
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }

        public string PublicKey { get; }
        public string PrivateKey { get; }
    }
}
