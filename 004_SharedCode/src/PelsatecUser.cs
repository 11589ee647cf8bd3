/*
 * Maps a row of the User table onto typed properties that are read and written through the
 * MySqlObject base. On top of that it holds the account logic: lookups by email, ID, reset code,
 * inviter and referral code, cascading deletion, and creating accounts. Every registration or
 * invitation path first calls CreateUserNewAccount, which saves the row, wires default
 * subscriptions and returns the user. It then calls SendAccountCreationEmail, which mails an
 * activation link carrying the reset code and records a Message row. Some property reads, such as
 * Roles and GetsReferralDiscount, run their own queries, so reading them touches the database each
 * time.
 */
using System;
using System.Collections.Generic;
using renneTo;
using MySql.Data.MySqlClient;
using System.Web;


public class PelsatecUser : MySqlObject
{

  /// <summary>
  /// Placeholder stored in Password until the user chooses one; GetDeletionDate and
  /// AccountVerifiedByEmail both test for this exact text, so changing it strands existing rows.
  /// </summary>
  public const string NEW_USER_PASSWORD = "INVALID PASSWORD - must be set by user";
  /// <summary>
  /// Password given to accounts created by email, and to new accounts once verified by email;
  /// because it differs from NEW_USER_PASSWORD, such accounts are never scheduled for deletion.
  /// </summary>
  public const string EMAIL_USER_PASSWORD = "No password required for email users";

  /// <summary>
  /// Added to today in CreateUserNewAccount to set ResetPasswordExpires, so a new activation link
  /// runs for a week.
  /// </summary>
  public const int DAYS_TO_RESET_PASSWORD = 7;

  /// <summary>
  /// Backing field for Selected, which lives only in memory and is never read from or written to
  /// the table.
  /// </summary>
  private bool selected = new bool();


  public PelsatecUser()
  {
    Init();
  }

  public PelsatecUser(string connStr)
  {
    this.Init();
    this.ConnectionString = connStr;
  }

  /// <summary>
  /// Runs from both constructors. Properties registered as non-DB are skipped when the object is
  /// persisted. The NullValue entries give the reset code and its expiry the values -1 and
  /// DateTime.MinValue when they are null. Free and CreationDate are set through SetProperty, so a
  /// fresh object starts as not free, created today.
  /// </summary>
  private void Init() {
    RegisterIDProperty("UserID");
    RegisterNonDbProperty("PublicName");
    RegisterNonDbProperty("Selected");
    RegisterNonDbProperty("Roles");
    RegisterNonDbProperty("GetsReferralDiscount");
    NullValue["ResetPasswordCode"] = -1;
    NullValue["ResetPasswordExpires"] = DateTime.MinValue;

    this.TableName = "User";
    
    this.Free = false;
    this.CreationDate = DateTime.Today;
  }

  /// <summary>
  /// Stored as an int in UserType; several queries hard-code the Collection value 1 in SQL, so
  /// renumbering breaks them.
  /// </summary>
  public enum UserTypes
  {
    User = 0,
    Collection = 1,
    Advertiser = 2
  }

	
	#region Declaration

  // table fields
  public int UserID
  {
    get { return (int)GetProperty(0); }
    set { SetProperty(value); }
  }

  public string EmailAddress
  {
    get { return (string)GetProperty(""); }
    set { SetProperty(value); }
  }

  public bool EmailFailed
  {
      get { return (bool)GetProperty(false); }
      set { SetProperty(value); }
  }

  public bool DailyEmail
  {
    get { return (bool)GetProperty(true); }
    set { SetProperty(value); }
  }

  public int DaysBetweenDailyEmail
  {
    get { return (int)GetProperty(0); }
    set { SetProperty(value); }
  }

  public int MaxDailyEmailPhotos
  {
    get { return (int)GetProperty(0); }
    set { SetProperty(value); }
  }

  public int MaxDailyEmailPhotoKB
  {
      get { return (int)GetProperty(0); }
      set { SetProperty(value); }
  }

  public bool LinkAttachments
  {
      get { return (bool)GetProperty(false); }
      set { SetProperty(value); }
  }

  public string Password
  {
    get { return (string)GetProperty(""); }
    set { SetProperty(value); }
  }

  public string FirstName
  {
    get { return (string)GetProperty(""); }
    set { SetProperty(value); }
  }

  public string LastName
  {
    get { return (string)GetProperty(""); }
    set { SetProperty(value); }
  }

  public bool DefaultAcceptSubscriptions
  {
    get { return (bool)GetProperty(true); }
    set { SetProperty(value); }
  }

  public int UserType
  {
    get { return (int)GetProperty(0); }
    set { SetProperty(value); }
  }

  public string ThemeDescription
  {
    get { return (string)GetProperty(""); }
    set { SetProperty(value); }
  }

  public bool Free
  {
    get { return (bool)GetProperty(false); }
    set { SetProperty(value); }
  }

  public bool Wide
  {
    get { return (bool)GetProperty(false); }
    set { SetProperty(value); }
  }

  public bool Reseller
  {
    get { return (bool)GetProperty(false); }
    set { SetProperty(value); }
  }

  public string Status
  {
    get { return (string)GetProperty(""); }
    set { SetProperty(value); }
  }

  public double SSVersion
  {
    get { return (double)GetProperty(0.0); }
    set { SetProperty(value); }
  }

  public DateTime NormalCycleDate
  {
    get { return (DateTime)GetProperty(DateTime.MinValue); }
    set { SetProperty(value); }
  }

  public DateTime PriorityCycleDate
  {
    get { return (DateTime)GetProperty(DateTime.MinValue); }
    set { SetProperty(value); }
  }

  public DateTime ThemeCycleDate
  {
    get { return (DateTime)GetProperty(DateTime.MinValue); }
    set { SetProperty(value); }
  }

  public int ReferrerID
  {
    get { return (int)GetProperty(0); }
    set { SetProperty(value); }
  }

  public int InvitedByID
  {
    get { return (int)GetProperty(0); }
    set { SetProperty(value); }
  }

  public string ReferralCode
  {
    get { return (string)GetProperty(""); }
    set { SetProperty(value); }
  }

  /// <summary>
  /// Set by GetFullListOfThemesWithMineSelected to mark the collections the current user subscribes
  /// to.
  /// </summary>
  public bool Selected
  {
    get { return selected; }
    set { selected = value; }
  }

  /// <summary>
  /// Defaults to -1 when unset, matching the NullValue registered in Init, so an account with no
  /// pending reset never matches a six-digit code.
  /// </summary>
  public int ResetPasswordCode
  {
    get { return (int)GetProperty(-1); }
    set { SetProperty(value); }
  }

  public DateTime ResetPasswordExpires
  {
    get { return (DateTime)GetProperty(DateTime.MinValue); }
    set { SetProperty(value); }
  }

  public DateTime ExpirationDate
  {
    get { return (DateTime)GetProperty(DateTime.MinValue); }
    set { SetProperty(value); }
  }


  public string MachineID
  {
    get { return (string)GetProperty(""); }
    set { SetProperty(value); }
  }

  public DateTime MachineInstallDate
  {
    get { return (DateTime)GetProperty(DateTime.MinValue); }
    set { SetProperty(value); }
  }

  /// <summary>
  /// Builds a fresh roles lookup and queries on every read, so cache the list if it is used in a
  /// loop.
  /// </summary>
  public List<String> Roles
  {
    get
    {
      PelsatecUser_Roles userRoles = new PelsatecUser_Roles();
      return userRoles.FindUserRoles(UserID);
    }
  }


  // calculated fields
  public string PublicName
  {
    // Collections and advertisers prefer ThemeDescription, then the local part of an address with
    // the fixed domain suffix (underscores become spaces), then the name, then the email. Other
    // users go straight to name, then email. Example: FirstName "Ann" and LastName "" gives "Ann "
    // with a trailing space. CountActiveAccounts relies on the email fallback to spot unnamed
    // accounts.
    get
    {
      if (UserType == (int)UserTypes.Collection || UserType == (int)UserTypes.Advertiser)
      {
        if (ThemeDescription != String.Empty)
        {
          return ThemeDescription;

        }
        else if (EmailAddress.ToLower().EndsWith("@pelsatec.example"))
        {
          return EmailAddress.Substring(0, EmailAddress.Length - "@pelsatec.example".Length).Replace("_", " ");
        }
        else if ((FirstName + LastName) != string.Empty)
        {
          return FirstName + " " + LastName;
        } else
        {
          return EmailAddress;
        }
      }
      else
      {
        if ((FirstName + LastName) != string.Empty)
        {
          return FirstName + " " + LastName;
        }
        else
        {
          return EmailAddress;
        }
      }
    }
  }

  public bool GetsReferralDiscount
  {
    // True only when a referrer is recorded and the user has no payment with a positive amount; a
    // zero ReferrerID returns false without querying.
    get
    {
      if (ReferrerID == 0)
      {
        return false;
      }

      Payment payment = new Payment();
      payment.ConnectionString = this.ConnectionString;

      return (payment.DBCount("WHERE ForUserID=?userID AND Amount>0", new MySqlParameter("?userID", UserID)) == 0);
    }
  }

  public DateTime CreationDate
  {
    get { return (DateTime)GetProperty(DateTime.MinValue); }
    set { SetProperty(value); }
  }

  public string AltEmailAddr
  {
    get { return (string)GetProperty(""); }
    set { SetProperty(value); }
  }

	#endregion


	#region CRUD

  public PelsatecUser DBFind(int ID)
  {
    return base.DBFind<PelsatecUser>(ID);
  }

  public PelsatecUser[] DBFind(string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
  {
    return base.DBFind<PelsatecUser>(whereClause, orderByClause, sqlParams);
  }

  public List<PelsatecUser> DBFindList(string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
  {
    return base.DBFindList<PelsatecUser>(whereClause, orderByClause, sqlParams);
  }

  public static void GridSave(PelsatecUser obj)
  {
    obj.DBSave();
  }

  public static void GridDelete(PelsatecUser obj)
  {
    obj.DBDelete();
  }

  /// <summary>
  /// Deletes dependent rows before the user row: all subscriptions, then all uploads. Only the last
  /// payment is deleted, and only when its description equals that of the account-creation payment.
  /// Payments with any other description remain after the user is gone.
  /// </summary>
  public override void DBDelete()
  {
    // delete subscription
    foreach (Subscription s in new Subscription().FindAll(this.UserID))
    {
      s.DBDelete();
    }

    // delete uploads
    Upload u = new Upload();
    foreach (Upload uploadobj in u.DBFind("Where UserID=?userID", string.Empty, new MySqlParameter("?userID", this.UserID)))
    {
      uploadobj.DBDelete();
    }

    // delete payments
    Payment payment = new Payment().LastPayment(this);
    if (payment.Description == Payment.GetAccountCreationPayment(this).Description)
    {
      payment.DBDelete();
    }


    // delete user
    base.DBDelete();
  }


	#endregion

  public PelsatecUser[] FindAll()
  {
    return DBFind(string.Empty, "ORDER BY EmailAddress");
  }


  /// <summary>
  /// Matches case-insensitively against either the primary or the alternate address; if several
  /// rows match, the first one returned wins. Returns null when nothing matches.
  /// </summary>
  public PelsatecUser Find(string emailAddress)
  {
    PelsatecUser[] foundArr = DBFind("WHERE lower(EmailAddress) = lower(?FindEmail) OR  lower(altEmailAddr) = lower(?FindEmail)",
      string.Empty, new MySqlParameter("?FindEmail", emailAddress));

    if (foundArr.Length < 1)
    {
      return null;
    }

    return foundArr[0];
  }

  public PelsatecUser[] FindCollections()
  {
    return DBFind("WHERE UserType=1", "ORDER BY ThemeDescription");
  }

  /// <summary>
  /// Returns null unless exactly one row matches.
  /// </summary>
  public PelsatecUser FindByID(int UserID)
  {
    PelsatecUser[] foundArr = DBFind("WHERE UserID = ?UserID", string.Empty, new MySqlParameter("?UserID", UserID));

    if (foundArr.Length != 1)
      return null;

    return foundArr[0];
  }

  /// <summary>
  /// Compares both values in SQL and returns a user only on exactly one match; no match or several
  /// matches give null.
  /// </summary>
  public PelsatecUser Find(string emailAddress, string password)
  {
    PelsatecUser[] foundArr = DBFind("WHERE EmailAddress = ?FindEmail AND Password = ?FindPassword",
      string.Empty, new MySqlParameter("?FindEmail", emailAddress), new MySqlParameter("?FindPassword", password));

    if (foundArr.Length == 1)
      return foundArr[0];

    return null;
  }

  public bool IsPreFree()
  {
    PreFree preFree = new PreFree();

    PreFree[] theUsers = preFree.DBFind("WHERE email = ?FindEmail", string.Empty, new MySqlParameter("?FindEmail", this.EmailAddress));

    if (theUsers.Length != 1)
      return true;

    return false;

  }

  public bool PasswordMatches(string testPassword)
  {
    return (Password == testPassword);
  }

  /// <summary>
  /// Returns null for a null argument, for text that int.Parse rejects (the exception is caught),
  /// and unless exactly one account holds the code.
  /// </summary>
  public PelsatecUser FindByResetCode(string codeStr)
  {
    if (codeStr == null)
      return null;

    try
    {
      int code = int.Parse(codeStr);

      PelsatecUser[] foundArr = DBFind("WHERE ResetPasswordCode = ?code",
        "", new MySqlParameter("?code", code));

      if (foundArr.Length != 1)
        return null;

      return foundArr[0];
    }
    catch (Exception e)
    {
      string s = e.Message;

      return null;
    }
  }

  /// <summary>
  /// Account created with the name given and status "New"; the activation email carries the reset
  /// code in its link.
  /// </summary>
  static public PelsatecUser RegisterNewUserOnline(string _email, string _firstName, string _lastName)
  {
    PelsatecUser userObj = CreateUserNewAccount(_email, _firstName, _lastName, null, "New");

    SendAccountCreationEmail(userObj, @"Your new Pelsatec account",
      "Thank you for creating an account at Pelsatec.example.  \n\n" +
      "Please choose one of the following methods to activate your account:\n\n" +
      "1. Send any email from this account to 'MyAccount@Pelsatec.example'.\n\n" +
      "2. Go to: http://www.pelsatec.example/ResetPassword.aspx?Type=new&ID=" + userObj.ResetPasswordCode.ToString() +
      "\n\nand follow the instructions on that page to set your password.\n\n"
      );

    return userObj;
  }

  /// <summary>
  /// Account created with no name and status "SS User", which CreateUserNewAccount turns into a
  /// three-month expiration date.
  /// </summary>
  static public PelsatecUser RegisterNewServiceUser(string _email)
  {
    PelsatecUser userObj = CreateUserNewAccount(_email, string.Empty, string.Empty, null, "SS User");

    SendAccountCreationEmail(userObj, @"Your new Pelsatec account",
      "Thank you for installing the Pelsatec.example software on your computer.  When it ran, it created your account at Pelsatec.example.\n\n" +
      "Please choose one of the following methods to activate your account:\n\n" +
      "1. Send any email from this account to 'MyAccount@Pelsatec.example'.\n\n" +
      "2. Go to: http://www.pelsatec.example/ResetPassword.aspx?Type=new&ID=" + userObj.ResetPasswordCode.ToString() +
      "\n\nand follow the instructions on that page to set your password.");

    return userObj;
  }

  /// <summary>
  /// Status "Email" makes CreateUserNewAccount store EMAIL_USER_PASSWORD instead of the new-user
  /// placeholder, so the account counts as set up at once.
  /// </summary>
  static public PelsatecUser RegisterNewEmailUser(string _email)
  {
    PelsatecUser userObj = CreateUserNewAccount(_email, string.Empty, string.Empty, null, "Email");

    SendAccountCreationEmail(userObj, @"Your new Pelsatec account",
      "Thank you for sending an email to MyAccount@Pelsatec.example.  This has created a Pelsatec.example account for you.\n\n" +
      "If you would like to manage your account at www.pelsatec.example, please go to: http://www.pelsatec.example/ResetPassword.aspx?Type=new&ID=" + userObj.ResetPasswordCode.ToString() +
      "\n\nand follow the instructions on that page to set your password. You can do this any time by going to the site and indicating that you have forgotten your password.\n\n" +
      "You can do many things with your account at www.pelsatec.example, but you can also do many things through email!  For a list of currently supported email actions, send a message to MyAccount@Pelsatec.example with the subject 'Help'"
      );

    return userObj;
  }

  /// <summary>
  /// Connects the two users only when an inviter exists and connectUsers is true. The inviter's own
  /// subject and message replace the defaults when they are non-empty; the activation instructions
  /// are always appended. Example: no custom text, connectUsers false, inviter present gives the
  /// "enjoy" subject and the body line naming the inviter's PublicName. The email is sent from the
  /// inviter's address when there is an inviter.
  /// </summary>
  static public PelsatecUser InviteNewUser(string _email, PelsatecUser _invitedByUser,
    bool connectUsers, string inviterSubject, string inviterMessage)
  {
    PelsatecUser userObj = CreateUserNewAccount(_email, string.Empty, string.Empty, _invitedByUser, "New");


    if (_invitedByUser != null)
    {
      if (connectUsers)
      {
        Subscription.Connect(userObj, _invitedByUser);
      }
    }

    string subject;
    if (inviterSubject != null && inviterSubject != string.Empty)
    {
      subject = inviterSubject;
    }
    else
    {
      if (connectUsers)
      {
        subject = "Let's share photos through Pelsatec.example";
      }
      else
      {
        subject = "I thought you might enjoy Pelsatec.example";
      }
    }

    string body;
    if (inviterMessage != null && inviterMessage != string.Empty)
    {
      body = inviterMessage + "\n\n";
    }
    else
    {
      body = "This message is brought to you from Pelsatec.example.  \n\n";
      if (connectUsers && _invitedByUser != null)
      {
        body += _invitedByUser.PublicName + " has invited you to join Pelsatec.example so you can share photos with them and with other friends and family.  ";
      }
      else if (_invitedByUser != null)
      {
        body += _invitedByUser.PublicName + " has invited you to join Pelsatec.example so you can share photos with friends and family.  ";
      }

      body += "It's free!   ";
    }

    body = body +
      "Please choose one of the following methods to activate your account:\n\n" +
      "1. Send any email from this account to 'MyAccount@Pelsatec.example'.\n\n" +
      "2. Go to: http://www.pelsatec.example/ResetPassword.aspx?Type=new&ID=" + userObj.ResetPasswordCode.ToString() +
      "\n\nand follow the instructions on that page to set your password.";

    SendAccountCreationEmail(userObj, subject, body, _invitedByUser?.EmailAddress);

    return userObj;
  }

  /// <summary>
  /// The row must be saved before the subscription steps, because they need the UserID that the
  /// save assigns. Defaults: DailyEmail on, ExpirationDate today (three months ahead for "SS
  /// User"), the reset code drawn between 100000 and 999999, and an empty or null status stored as
  /// "New".
  /// </summary>
  static private PelsatecUser CreateUserNewAccount(string _email, string _firstName, string _lastName, PelsatecUser _invitedByUser, string _status)
  {
    PelsatecUser userObj = new PelsatecUser();
    userObj.UserType = (int)UserTypes.User;
    userObj.EmailAddress = _email;

    if (_firstName != null && _firstName != string.Empty)
    {
      userObj.FirstName = _firstName;
    }
    if (_lastName != null && _lastName != string.Empty)
    {
      userObj.LastName = _lastName;
    }

    userObj.Password = PelsatecUser.NEW_USER_PASSWORD;
    if (_status == "Email")
    {
      userObj.Password = PelsatecUser.EMAIL_USER_PASSWORD;
    }

    userObj.ResetPasswordCode = EncryptValue.GenerateRandomNumber(100000, 999999);
    userObj.ResetPasswordExpires = DateTime.Today.AddDays(PelsatecUser.DAYS_TO_RESET_PASSWORD);

    if (_invitedByUser != null)
    {
      userObj.InvitedByID = _invitedByUser.UserID;
    }

    if (_status != null && _status != string.Empty)
    {
      userObj.Status = _status;
    }
    else
    {
      userObj.Status = "New";
    }
    userObj.DailyEmail = true;

    userObj.ExpirationDate = DateTime.Today;
    if (userObj.Status == "SS User")
    {
      userObj.ExpirationDate = DateTime.Today.AddMonths(3);
    }

    userObj.DBSave();

    // The new user is made a subscriber of itself, then of the help account when that account
    // exists, then of the three collections from MostPopularCollections; Remove is called on each
    // pairing before it is saved.
    new Subscription().MakeUserSelfSubscriber(userObj.UserID, true);

    PelsatecUser helpUser = new PelsatecUser().Find("Help@Pelsatec.example");
    if (helpUser != null)
    {
      Subscription helpConn = new Subscription();
      helpConn.PublisherID = helpUser.UserID;
      helpConn.SubscriberID = userObj.UserID;
      helpConn.Remove();
      helpConn.DBSave();
    }

    List<PelsatecUser> popObj = userObj.MostPopularCollections();
    foreach (PelsatecUser p in popObj)
    {
      Subscription remObj = new Subscription();
      remObj.PublisherID = p.UserID;
      remObj.SubscriberID = userObj.UserID;
      remObj.Remove();
      remObj.DBSave();
    }

    return userObj;
  }


  static private void SendAccountCreationEmail(PelsatecUser user, string subject, string body)
  {
    SendAccountCreationEmail(user, subject, body, null);
  }

  /// <summary>
  /// A null or empty sender leaves the Email default in place. After sending, a Message row is
  /// saved with type "Account Creation" and the reset code as its custom content.
  /// </summary>
  static private void SendAccountCreationEmail(PelsatecUser user, string subject, string body, string from)
  {
    Email email = new Email();
    if (from != null && from != string.Empty)
    {
      email.From = from;
    }
    email.To = user.EmailAddress;

    email.Subject = subject;
    email.Body = body;
    email.IsBodyHtml = false;

    email.Send();

    Message message = new Message();
    message.ToAddress = user.EmailAddress;
    message.ToUserID = user.UserID;
    message.SentOnDate = DateTime.Now;
    message.Subject = email.Subject;
    message.MessageType = "Account Creation";
    message.CustomContent = user.ResetPasswordCode.ToString();
    message.DBSave();
  }

  /// <summary>
  /// Only moves an account off the new-user placeholder; a user-chosen password is left alone and
  /// nothing is saved or logged in that case.
  /// </summary>
  public void AccountVerifiedByEmail()
  {
    if (this.Password == NEW_USER_PASSWORD)
    {
      this.Password = EMAIL_USER_PASSWORD;
      this.DBSave();

      new LogEntry("User " + this.UserID.ToString() + ", " + this.EmailAddress + ", has been verified by email").DBSave();
    }
  }



  /// <summary>
  /// Returns 0 if opening the connection, the query or the cast to double throws, which includes a
  /// NULL result when the table is empty; the connection is closed in every case.
  /// </summary>
  public double GetMaxSSVersion()
  {
    MySqlConnection conn = GetConnection();

    MySqlCommand sqlCommand = new MySqlCommand("SELECT MAX(SSVersion) FROM User", conn);

    try
    {
      conn.Open();
      double maxVer = (double)(sqlCommand.ExecuteScalar());
      return maxVer;
    }
    catch (Exception e)
    {
      string s = e.Message;

      return 0;
    }
    finally
    {
      conn.Close();
    }
  }

  /// <summary>
  /// Collects the publisher IDs from the user's theme subscriptions, then loads every collection
  /// (UserType 1) and sets Selected on those whose ID is in that set.
  /// </summary>
  public PelsatecUser[] GetFullListOfThemesWithMineSelected(PelsatecUser _user)
  {
    List<int> myThemesIDs = new List<int>();

    Subscription conn = new Subscription();
    Conn[] subscribedToList = conn.FindThemes(_user.UserID);
    foreach (Conn connObj in subscribedToList)
    {
      myThemesIDs.Add(connObj.Receiving.PublisherID);
    }


    PelsatecUser[] themesList = DBFind("WHERE UserType=1", "ORDER BY ThemeDescription, EmailAddress");
    for (int themeInd = 0; themeInd < themesList.Length; themeInd++)
    {
      themesList[themeInd].Selected = (myThemesIDs.Contains(themesList[themeInd].UserID));
    }

    return themesList;
  }

  public PelsatecUser[] FindByInviter(int inviter)
  {
    PelsatecUser userObj = new PelsatecUser();

    return userObj.DBFind("WHERE InvitedByID = ?inviter", "ORDER BY Lastname, firstname, emailaddress",
      new MySqlParameter("?inviter", inviter));
  }

  /// <summary>
  /// Accepts a matching ID at once. A different ID takes over when none is stored or the stored
  /// install is more than a month old, and the new binding is saved. Example: installed two months
  /// ago, install date plus one month is still before today, so the new machine is accepted.
  /// </summary>
  public bool MachineOK(string testMachineID)
  {
    if (testMachineID == this.MachineID)
    { return true; }

    if (this.MachineID == string.Empty || this.MachineInstallDate.AddMonths(1) < DateTime.Today)
    {
      this.MachineID = testMachineID;
      this.MachineInstallDate = DateTime.Today;
      this.DBSave();
      return true;
      }

    return false;
  }

  public int MachineCount(string testMachineID)
  {
    // Counts accounts bound to the given machine ID.
    return (int)base.DBCount("WHERE MachineID = ?machineID", new MySqlParameter("?machineID", testMachineID));
  }

  /// <summary>
  /// Case-insensitive because both sides are uppercased; only reseller accounts match, and exactly
  /// one must. A null code throws at ToUpper before any query.
  /// </summary>
  public PelsatecUser FindByReferralCode(string referralCode)
  {
    referralCode = referralCode.ToUpper();

    PelsatecUser userObj = new PelsatecUser();
    PelsatecUser[] foundArr = userObj.DBFind("WHERE Reseller AND UPPER(ReferralCode)=?code",
      string.Empty, new MySqlParameter("?code", referralCode));

    if (foundArr.Length != 1)
      return null;

    return foundArr[0];
  }

  /// <summary>
  /// Counts, recursively, invitees whose PublicName differs from their email, meaning they have a
  /// name or theme set. Each counted invitee adds 1 plus its own count; an uncounted invitee's
  /// invitees are never visited. Example: A invited B (named), and B invited C (named), so the
  /// count for A is 2.
  /// </summary>
  public int CountActiveAccounts(int inviterID)
  {
    int usersFound = 0;
    foreach (PelsatecUser u in this.FindByInviter(inviterID))
    {
      if (u.PublicName != u.EmailAddress)
      {
        usersFound += this.CountActiveAccounts(u.UserID) + 1;
      }
    }
    return usersFound;
  }
  //********************************************************************
  //This is used to obtain all the accounts of a given type that contain uploads on a given day
  //*******************

  public List<PelsatecUser> WithUploads(DateTime onDate, int acctType)
  {
    List<PelsatecUser> returnList = new List<PelsatecUser>();

    // DISTINCT keeps one row per user however many uploads they made, and DATE() compares calendar
    // days only, ignoring the time of day.
    string selectStr = "SELECT DISTINCT user.* FROM user INNER JOIN upload ON user.UserID = upload.UserID " +
        "AND DATE(upload.UploadDate) = DATE(?onDate) WHERE user.UserType  = ?usrType " + "ORDER BY themedescription, lastname, firstname, emailAddress";

    MySqlConnection conn = GetConnection();

    MySqlCommand sqlCommand = new MySqlCommand(selectStr, conn);

    sqlCommand.Parameters.Add(new MySqlParameter("?onDate", onDate));
    sqlCommand.Parameters.Add(new MySqlParameter("?usrType", acctType));

    try
    {
      conn.Open();
      MySqlDataReader dReader = sqlCommand.ExecuteReader();

      while (dReader.Read())
      {
        returnList.Add(this.Build<PelsatecUser>(dReader));
      }

      return returnList;
    }
    catch (MySqlException e)
    {
      string s = e.Message;

      // Database errors are rethrown with a generic message; other exceptions pass through
      // unchanged.
      throw new ApplicationException("Data error.");
    }
    finally
    {
      conn.Close();
    }
  }
//// This is used to obtain the top three photo collections by number of subscribers.
///
  public List<PelsatecUser> MostPopularCollections()
  {
    List<PelsatecUser> returnList = new List<PelsatecUser>();

    // The left join lets a collection with no subscriptions still form a group, where count(*)
    // counts the unmatched row as 1. The help account is excluded, and the top three by count are
    // joined back to full user rows.
    string selectStr = @"select user.* 
                from user inner join
                (select userid from
                (select user.userid,count(*) as cnt
                from user left join subscription on subscription.publisherID = user.userid
                where user.usertype = 1 and emailAddress != 'Help@Pelsatec.example'
                group by userid) as coll_connections
                order by cnt desc
                LIMIT 3) as popular on popular.userid = user.userid";

    MySqlConnection conn = GetConnection();

    MySqlCommand sqlCommand = new MySqlCommand(selectStr, conn);

    try
    {
      conn.Open();
      MySqlDataReader dReader = sqlCommand.ExecuteReader();

      while (dReader.Read())
      {
        returnList.Add(this.Build<PelsatecUser>(dReader));
      }

      return returnList;
    }
    catch (MySqlException e)
    {
      string s = e.Message;

      // Database errors are rethrown with a generic message; other exceptions pass through
      // unchanged.
      throw new ApplicationException("Data error.");
    }
    finally
    {
      conn.Close();
    }
  }

  /// <summary>
  /// Returns the max(passwordresetexpires, subscriptionexpires);
  /// </summary>
  /// <returns>DateTime.MaxValue if the user is not to be deleted, otherwise date.</returns>
  public DateTime GetDeletionDate()
  {
    // advertisers and collections will not be deleted
    if (this.UserType == (int)PelsatecUser.UserTypes.Advertiser)
    {
      return DateTime.MaxValue;
    }

    if (this.UserType == (int)PelsatecUser.UserTypes.Collection)
    {
      return DateTime.MaxValue;
    }

    // if email is empty, no one will find out password to log in, can't delete these users
    if (this.EmailAddress == string.Empty)
    {
      return DateTime.MaxValue;
    }

    // if user has set a password, we assume they like us and don't delete
    if (this.Password != PelsatecUser.NEW_USER_PASSWORD)
    {
      return DateTime.MaxValue;
    }

    // otherwise, date that expires is one of these two dates
    DateTime deletionDate = this.ExpirationDate;

    // if this user has a longer password reset timer than the account length, use password timer
    if (this.ResetPasswordExpires > deletionDate)
    {
      deletionDate = this.ResetPasswordExpires;
    }

    // user might have payment date later than account expiration
    Payment lastPayment = new Payment(this.ConnectionString).LastPayment(this);
    if (lastPayment.Description != "Dummy payment" &&  lastPayment.PaysThrough > deletionDate)
    {
      deletionDate = lastPayment.PaysThrough;
    }

    return deletionDate;
  }

}
