/*
 * Static helpers that each build a fresh RijndaelEnhanced from fixed passphrase and salt strings
 * and delegate to it: one encrypts a string, the other draws a random number.
 */
using System;

public class EncryptValue
{

	public EncryptValue()
	{		
	}


    /// <summary>
    /// Returns a random number between given values.
    /// </summary>
    /// <param name="minValue">the minimum bound on the generated number</param>
    /// <param name="maxValue">the maximum bound on the generated number</param>
    public static Int32 GenerateRandomNumber(int minValue, int maxValue)
    {
        string pKey = "PLACEHOLDER_PASSPHRASE";
        string salty = "PLACEHOLDER_IV16";

        RijndaelEnhanced r = new RijndaelEnhanced(pKey, salty, 4, 8);

        return r.GenerateRandomNumber(minValue, maxValue);
    }

    public static string encryptNewValue(string inputValue)
    {
        string inputAsPlainText = inputValue;
        string returnCipher = "";
        string pKey = "PLACEHOLDER_PASSPHRASE";
        string salt = "PLACEHOLDER_IV16";

        // These arguments, including 0, 0, mirror decryptExistingValue; keep the two in step when
        // changing either.
        RijndaelEnhanced encryptionRij = new RijndaelEnhanced(pKey, salt, 0, 0);

        returnCipher = encryptionRij.Encrypt(inputAsPlainText);

        return returnCipher;

    }

}
