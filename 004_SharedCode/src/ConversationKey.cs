/*
 * Holds string name/value pairs in a Hashtable and converts them to and from one encrypted string.
 * Reading EncryptedKey joins the pairs as key=value with commas and encrypts the result. Assigning
 * it decrypts, splits and refills Values.
 */
using System;
using System.Collections;

public class ConversationKey
{
    public Hashtable Values;

    private string encryptedKey;

    public ConversationKey()
    {
        Values = new Hashtable();

    }

    public ConversationKey(string encryptedKey)
    {
        Values = new Hashtable();
        EncryptedKey = encryptedKey;
    }

    public string EncryptedKey
    {
        get
        {
            string retVal = String.Empty;
            // Hashtable order is not fixed, so the same pairs may be joined in a different order;
            // a key or value containing ',' or '=' will not split back correctly.
            foreach (Object val in Values.Keys)
            {
                string key = (string)val;
                string value = (string)Values[val];
                if (retVal != String.Empty)
                    retVal += ",";
                retVal += key;
                retVal += "=";
                retVal += value;
            }
            return EncryptValue.encryptNewValue(retVal);
        }
        set
        {
            Values.Clear();
            string[] linkValues = DecryptValue.decryptExistingValue(value).Split(",".ToCharArray());
            foreach (string lv in linkValues)
            {
                string[] pair = lv.Split("=".ToCharArray());
                // A piece without exactly one '=' empties Values and stops, so one bad pair
                // discards all of them; empty decrypted text splits into a single empty piece and
                // ends here too.
                if (pair.Length != 2)
                {
                    Values.Clear(); // error
                    return;
                }
                Values[pair[0]] = pair[1];
            }
        }
    }

}
