/*
 * Declares string encryption and decryption over an array of keys, plus random entropy generation.
 */
namespace Broker.Application.Common.Interfaces
{
    public interface IEncryptionService
    {
        string Encrypt(string plainText, string[] encryptionKeys, string predictableIvString = "");
        string Decrypt(string cipherText, string[] encryptionKeys);
        string GenerateEncodedRandomEntropy();
    }
}
