/*
 * Declares an encryption contract: keys given as raw bytes or base64, encryption with or without
 * an out iv, several decryption overloads, salted or unsalted checksum hashes, and a nullable hash
 * comparison.
 */
namespace TalraLin
{
	public interface IEncryptionProvider
	{
		void SetKey(byte[] key);
		void SetKey(string base64key);
		string Encrypt(string data, out byte[] iv);
		byte[] EncryptBytes(string data, out byte[] iv);
		byte[] EncryptBytes(string data);
		string Decrypt(string data, byte[] iv);
		string Decrypt(byte[] data, byte[] iv);
		string Decrypt(byte[] data);
		string Decrypt(string data);
		byte[] GetChecksumHash(string data);
		byte[] GetChecksumHash(string data, string salt);
		bool? HashCompare(byte[] hash1, byte[] hash2);
	}
}
