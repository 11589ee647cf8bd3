/*
 * Keeps string settings under a per-user registry key, SOFTWARE, then company, then application,
 * which the constructor opens or creates once and holds open. When that key could not be opened,
 * reads return an empty string and deletes do nothing. The int and bool SetKey overloads store
 * their ToString text through the string overload.
 */
using System;
using Microsoft.Win32;

namespace SharedCode
{
	public class Registry
	{
		private const string COMPANY = "Contoso Ltd";
		private const string APPLICATION = "Pelsatec";
		private RegistryKey myApplicationKey;

		public Registry()
		{
			myApplicationKey = this.GetKey(COMPANY, APPLICATION);
		}

		public void Delete(string keyName)
		{
			if (myApplicationKey == null) { return; }
			myApplicationKey.DeleteValue(keyName, false);
		}

		public string GetKey(string keyName)
		{
			if (myApplicationKey == null) { return string.Empty; }
			// A value that is not present comes back as the empty-string default.
			return (string)myApplicationKey.GetValue(keyName, string.Empty);
		}

		public void SetKey(string keyName, string value)
		{
			try
			{
				myApplicationKey.SetValue(keyName, value);
			}
			catch (Exception ex)
			{
				string unused = ex.Message;
			}
		}
		public void SetKey(string keyName, int value)
		{
			SetKey(keyName, value.ToString());
		}
		public void SetKey(string keyName, bool value)
		{
			SetKey(keyName, value.ToString());
		}

		/// <summary>
		/// Opens each level for writing and creates any level that is absent. The two parent keys
		/// are closed, the application key is returned still open, and any exception yields null.
		/// </summary>
		private RegistryKey GetKey(string companyName, string applicationName)
		{
			try
			{
				RegistryKey rkSoftware = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
				if (rkSoftware == null) { rkSoftware = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE"); }
				RegistryKey rkCompany = rkSoftware.OpenSubKey(companyName, true);
				if (rkCompany == null) { rkCompany = rkSoftware.CreateSubKey(companyName); }
				RegistryKey rkApp = rkCompany.OpenSubKey(applicationName, true);
				if (rkApp == null) { rkApp = rkCompany.CreateSubKey(applicationName); }
				rkCompany.Close();
				rkSoftware.Close();
				return rkApp;
			}
			catch (Exception ex)
			{
				string unused = ex.Message;
				return null;
			}
		}
	}
}
