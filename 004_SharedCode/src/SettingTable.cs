/*
 * Maps the settings table onto MySqlObject with three integer columns, read through GetProperty
 * with a default of 0. Unlike the other mapped classes, it registers no ID property, and Setting
 * keeps it to one row by deleting before each write.
 */
using System.Reflection;
using MySql.Data.MySqlClient;

using renneTo;

public class SettingTable : MySqlObject
{
	public SettingTable() {
	}

	#region Properties

	public int UploadReviewID {
		get { return (int) GetProperty(0); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public int UploadReviewImageSize {
		get { return (int)GetProperty(0); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public int UploadReviewPageSize {
		get { return (int)GetProperty(0); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	#endregion
}
