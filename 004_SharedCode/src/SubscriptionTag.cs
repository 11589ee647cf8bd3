/*
 * Maps a row linking a subscription to a tag onto MySqlObject, with SubscriptionTagID registered
 * as the identity property. IsWanted is a flag whose getter passes false as its default, like the
 * other boolean columns in these classes.
 */
using System.Reflection;
using renneTo;

public class SubscriptionTag : MySqlObject
{
	public SubscriptionTag() {
		RegisterIDProperty("SubscriptionTagID");
	}

	#region Properties

	public int SubscriptionTagID {
		get { return (int)GetProperty(0); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public int SubscriptionID {
		get { return (int) GetProperty(0); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public int TagID {
		get { return (int) GetProperty(0); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public bool IsWanted {
		get { return (bool) GetProperty(false); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	#endregion
}
