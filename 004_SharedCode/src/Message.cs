/*
 * Maps a message record onto MySqlObject. Each getter passes a typed default (0, an empty string
 * or DateTime.MinValue) to GetProperty and casts the result. Each setter passes the value and the
 * method object of the running set accessor to SetProperty. The find methods and the static grid
 * helpers only forward to the base class, with Message as the type argument.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MySql.Data.MySqlClient;

using renneTo;

public class Message : MySqlObject
{
	public Message() {
		// Registers MessageID as the identity property. Subscription and SubscriptionTag do the
		// same with their own ID names, while SettingTable registers none.
		RegisterIDProperty("MessageID");
	}

	#region Properties

	public int MessageID {
		get { return (int) GetProperty(0); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public int ToUserID {
		get { return (int) GetProperty(0); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public DateTime SentOnDate {
		get { return (DateTime) GetProperty(DateTime.MinValue); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public string MessageType {
		get { return (string) GetProperty(string.Empty); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public string ToAddress {
		get { return (string) GetProperty(string.Empty); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public string Subject {
		get { return (string) GetProperty(string.Empty); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public string CustomContent {
		get { return (string) GetProperty(string.Empty); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public string CustomBody {
		get { return (string) GetProperty(string.Empty); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	#endregion

	#region DB Methods
	public Message DBFind(int ID) {
		return DBFind<Message>(ID);
	}

	public Message[] DBFind(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) {
		return DBFind<Message>(whereClause, orderByClause, sqlParams);
	}

	public List<Message> DBFindList(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) {
		return DBFindList<Message>(whereClause, orderByClause, sqlParams);
	}
	#endregion

	#region Static Methods
	/// <summary>
	/// Static forms of DBSave and DBDelete that take the instance as a parameter instead of being
	/// called on it.
	/// </summary>
	public static void GridSave(Message obj) {
		obj.DBSave();
	}

	public static void GridDelete(Message obj) {
		obj.DBDelete();
	}
	#endregion
}
