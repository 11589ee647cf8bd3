using System;
using System.Reflection;
using renneTo;

/// <summary>
/// Row object for one line of the server's log: its text and the time it was made.
/// </summary>
public class LogEntry : MySqlObject
{
	public LogEntry() {
		RegisterIDProperty("LogEntryID");
	}

	public LogEntry(string text) : this() {
		Text = text;
		EntryDate = DateTime.Now;
	}

	#region Properties

	public int LogEntryID {
		get { return (int) GetProperty(0); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public string Text {
		get { return (string) GetProperty(string.Empty); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public DateTime EntryDate {
		get { return (DateTime) GetProperty(DateTime.MinValue); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	#endregion
}
