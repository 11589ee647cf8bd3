/*
 * Wraps one per-user registry key, opened or created once in the constructor and held open, and
 * reads, writes and deletes string values in it. If that key could not be opened, reads return
 * empty and deletes do nothing.
 */
using System;

public class Registry
{
    private const string COMPANY = "Contoso Ltd";
    private const string APPLICATION = "Pelsatec";

    public Registry()
    {
        myApplicationKey = GetKey(COMPANY, APPLICATION);
    }

    public void DeleteKey(string keyName)
    {
        if (myApplicationKey == null)
        {
            return;
        }

        myApplicationKey.DeleteValue(keyName);
    }

    public string GetKey(string keyName)
    {
        if (myApplicationKey == null)
        {
            return string.Empty;
        }

        // A missing value yields the supplied default, so callers see empty both for an absent key
        // and for an absent value.
        return (string)myApplicationKey.GetValue(keyName, string.Empty);
    }

    public void SetKey(string keyName, string value)
    {
        // Errors, including those from a null key, are caught here and the value is simply not
        // written.
        try
        {
            myApplicationKey.SetValue(keyName, value);
        }
        catch (Exception error)
        {
            var errorMessage = error.Message;
        }
    }

    public void SetKey(string keyName, int value)
    {
        SetKey(keyName, value.ToString());
    }

    public void SetKey(string keyName, bool value)
    {
        // Written as the text "True" or "False", which GetKey can read back as a string.
        SetKey(keyName, value.ToString());
    }

    /// <summary>
    /// Walks SOFTWARE, then the company key, then the application key, creating each missing level.
    /// Intermediate keys are closed, the leaf is returned open, and any failure returns null.
    /// </summary>
    private Microsoft.Win32.RegistryKey GetKey(string companyName, string applicationName)
    {
        try
        {
            var softwareKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
            if (softwareKey == null)
            {
                softwareKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE");
            }

            var companyKey = softwareKey.OpenSubKey(companyName, true);
            if (companyKey == null)
            {
                companyKey = softwareKey.CreateSubKey(companyName);
            }

            var applicationKey = companyKey.OpenSubKey(applicationName, true);
            if (applicationKey == null)
            {
                applicationKey = companyKey.CreateSubKey(applicationName);
            }

            companyKey.Close();
            softwareKey.Close();
            return applicationKey;
        }
        catch (Exception error)
        {
            var errorMessage = error.Message;
            return null;
        }
    }

    private Microsoft.Win32.RegistryKey myApplicationKey;
}
