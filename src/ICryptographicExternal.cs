/*
 * Supplies hashes and HMACs as byte arrays; HMAC_MD5 takes no key, and HMAC_SHA1 takes its key as
 * a SecureString.
 */
using System.IO;
using System.Security;

namespace CloudStorageService
{
    public interface ICryptographicExternal
    {
        byte[] MD5(byte[] contentByte);

        byte[] HMAC_MD5(byte[] contentByte);

        byte[] HMAC_SHA1(string sign, SecureString secretKey);

        byte[] SHA1(byte[] contentByte);

        byte[] SHA256(Stream fileStream);

        byte[] SHA256(byte[] contentByte);

        byte[] HMAC_SHA256(byte[] key, byte[] data);
    }
}
