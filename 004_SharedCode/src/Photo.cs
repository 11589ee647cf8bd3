/*
 * Holds a serializable photo description whose Filename has the form userID\name. ToUpload turns
 * it into an Upload, either by a database lookup or by building one from the photo's own caption
 * and byline. GetImageButton delegates to that Upload and gives null when ToUpload does.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI;

[Serializable]
public class Photo
{
	string filename;
	string from;
	string by;
	string caption;

	public Photo()
	{
	}

	public string ClientPath { get; set; }

	public string Filename
	{
		get { return filename; }
		set { filename = value; }
	}

	public string From
	{
		get { return from; }
		set { from = value; }
	}

	public string By
	{
		get { return by; }
		set { by = value; }
	}

	public string ImageHash { get; set; }

	public string Caption
	{
		get { return caption; }
		set { caption = value; }
	}

	public System.Web.UI.Control GetImageButton(string Url, string toolTipPrefix)
	{
		return this.ToUpload(true)?.GetImageButton(Url, toolTipPrefix);
	}

	public Upload ToUpload(bool DbVerify)
	{
		Upload result = new Upload();
		// For "12\pic.jpg" the parts are "12" and "pic.jpg". A name with no backslash yields one
		// part and a null result. A non-numeric first part leaves userID at 0.
		string[] nameParts = Filename.Split("\\".ToCharArray());

		if (nameParts.Length < 2)
		{
			return null;
		}

		int userID;
		int.TryParse(nameParts[0], out userID);

		Upload dbPhoto;
		// With verification and a nonzero user, the result is whatever Find returns. Otherwise the
		// Upload is built in memory and never saved.
		if (DbVerify && userID != 0)
		{
			dbPhoto = result.Find(userID, nameParts[1]);
		}
		else
		{
			dbPhoto = new Upload();
			dbPhoto.Description = this.Caption;
			dbPhoto.ByLine = this.By;
			dbPhoto.Filename = nameParts[1];
			dbPhoto.UserID = userID;
		}
		return dbPhoto;
	}

}
