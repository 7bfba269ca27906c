/*
 * Read-only view of an RSA decryption result: decrypted bytes and MAC tag.
 */
namespace Privevex.NLWSMAPI
{
    public interface INLWSMRSADataDecrypted
    {
        byte[] decryptedData { get; }
        byte[] macTag { get; }
    }
}
