// STAND-IN: a small working replacement for the RijndaelEnhanced encryption helper that
// EncryptValue and DecryptValue call (outside code that no package registry serves), written from
// those callers. Rijndael (AES, CBC) keyed from the pass phrase (PBKDF2 over the init vector); when
// a salt is asked for, a random salt of minSaltLen..maxSaltLen bytes goes in front of the text,
// behind one byte that holds its length; the cipher text is base-64.
using System;
using System.Security.Cryptography;
using System.Text;

public class RijndaelEnhanced
{
    private readonly byte[] key;
    private readonly byte[] initVector;
    private readonly int minSaltLen;
    private readonly int maxSaltLen;

    public RijndaelEnhanced(string passPhrase, string initVector, int minSaltLen, int maxSaltLen)
    {
        this.initVector = Encoding.ASCII.GetBytes(initVector);
        using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(passPhrase, this.initVector, 1000))
            key = derived.GetBytes(32);
        this.minSaltLen = minSaltLen;
        this.maxSaltLen = maxSaltLen;
    }

    public string Encrypt(string plainText)
    {
        byte[] text = Encoding.UTF8.GetBytes(plainText);
        byte[] salt = new byte[maxSaltLen > 0 ? GenerateRandomNumber(minSaltLen, maxSaltLen) : 0];
        RandomBytes(salt);
        byte[] data = new byte[(maxSaltLen > 0 ? 1 + salt.Length : 0) + text.Length];
        if (maxSaltLen > 0)
        {
            data[0] = (byte)salt.Length;
            Buffer.BlockCopy(salt, 0, data, 1, salt.Length);
        }
        Buffer.BlockCopy(text, 0, data, data.Length - text.Length, text.Length);
        using (Rijndael rijndael = Rijndael.Create())
        using (ICryptoTransform encryptor = rijndael.CreateEncryptor(key, initVector))
            return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
    }

    public string Decrypt(string cipherText)
    {
        byte[] cipher = Convert.FromBase64String(cipherText);
        byte[] data;
        using (Rijndael rijndael = Rijndael.Create())
        using (ICryptoTransform decryptor = rijndael.CreateDecryptor(key, initVector))
            data = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
        int start = maxSaltLen > 0 ? 1 + data[0] : 0;
        return Encoding.UTF8.GetString(data, start, data.Length - start);
    }

    /// <summary>
    /// A number from minValue to maxValue, both included, from a cryptographic random source.
    /// </summary>
    public int GenerateRandomNumber(int minValue, int maxValue)
    {
        byte[] four = new byte[4];
        RandomBytes(four);
        return minValue + (int)(BitConverter.ToUInt32(four, 0) % (uint)(maxValue - minValue + 1));
    }

    private static void RandomBytes(byte[] bytes)
    {
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            random.GetBytes(bytes);
    }
}
