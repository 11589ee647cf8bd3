/// <summary>
/// Reverses EncryptValue.encryptNewValue: a static method builds a RijndaelEnhanced with the same
/// fixed passphrase, salt and numeric arguments and returns its Decrypt result.
/// </summary>
public class DecryptValue
{
	public DecryptValue()
	{
		
	}

    public static string decryptExistingValue(string inputValue)
    {
        string returnCipher = "";
        string inputCipher = inputValue;
        string pKey = "PLACEHOLDER_PASSPHRASE";
        string salt = "PLACEHOLDER_IV16";

        RijndaelEnhanced decryptRij = new RijndaelEnhanced(pKey, salt, 0, 0);

        returnCipher = decryptRij.Decrypt(inputCipher);

        return returnCipher;

    }


}
