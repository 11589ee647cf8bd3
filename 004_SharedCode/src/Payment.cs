/*
 * Records time that a user has paid for or been granted, as MySqlObject rows whose PaysThrough
 * date ends the coverage. Static and instance factories build unsaved Payment objects for account
 * creation, email verification, auth-code redemption and a placeholder. Coverage is counted in
 * days from today or from the latest existing coverage. LastPayment picks the row with the
 * furthest PaysThrough, and PaidUp decides access either from user flags or from any row that
 * still covers today.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using renneTo;
using MySql.Data.MySqlClient;
using System.ComponentModel;
using System.Security.Cryptography;

public class Payment : MySqlObject
{
    /// <summary>
    /// Day counts added to a start date to give PaysThrough: REGISTRATION_DAYS for new accounts and
    /// as the auth-code floor, EMAIL_VERIFICATION_DAYS after email verification.
    /// </summary>
    public const int REGISTRATION_DAYS = 7;
    public const int EMAIL_VERIFICATION_DAYS = 30;
    public const int INITIAL_SUBSCRIPTION_FREE_DAYS = 30;

    public Payment() : base()
    {
        Init();
    }

    /// <summary>
    /// Init runs first, so the ID property is registered the same way in both constructors; only
    /// this overload points the object at a given connection string.
    /// </summary>
    public Payment(string connStr)
        : base()
    {
        Init();
        ConnectionString = connStr;
    }

    private void Init()
    {
        RegisterIDProperty("PaymentID");
    }

    public int PaymentID
    {
        get
        {
            return (int)GetProperty(0);
        }
        set
        {
            SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }

    public DateTime PaymentDate
    {
        get
        {
            return (DateTime)GetProperty(DateTime.MinValue);
        }
        set
        {
            SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }
    public string ItemName
    {
        get
        {
            return (string)GetProperty(string.Empty);
        }
        set
        {
            SetProperty(value,System.Reflection.MethodBase.GetCurrentMethod());
        }
    }
    public string ItemNumber
    {
        get
        {
            return (string)GetProperty(string.Empty);
        }
        set
        {
            SetProperty(value,System.Reflection.MethodBase.GetCurrentMethod());
        }
    }
    public decimal Amount
    {
        get
        {
            // 0.1 is the fallback handed to GetProperty, the same amount that each factory below
            // assigns.
            return (decimal)GetProperty(.1m);
        }
        set
        {
            SetProperty(value,System.Reflection.MethodBase.GetCurrentMethod());
        }
    }
    public string PayerEmail
    {
        get
        {
            return (string)GetProperty(string.Empty);
        }
        set
        {
            SetProperty(value,System.Reflection.MethodBase.GetCurrentMethod());
        }
    }
    public string TransID
    {
        get
        {
            return (string)GetProperty(string.Empty);
        }
        set
        {
            SetProperty(value,System.Reflection.MethodBase.GetCurrentMethod());
        }
    }
    public int ForUserID
    {
        get
        {
            return (int)GetProperty(0);
        }
        set
        {
            SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }
    public string EmailAddressAtTheTime
    {
        get
        {
            return (string)GetProperty(string.Empty);
        }
        set
        {
            SetProperty(value,System.Reflection.MethodBase.GetCurrentMethod());
        }
    }
    public string Description
    {
        get
        {
            return (string)GetProperty(string.Empty);
        }
        set
        {
            SetProperty(value,System.Reflection.MethodBase.GetCurrentMethod());
        }
    }
    public DateTime PaysThrough
    {
        get
        {
            return (DateTime)GetProperty(DateTime.MinValue);
        }
        set
        {
            SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }

    public Payment DBFind(int ID)
    {
        return DBFind<Payment>(ID);
    }
    public Payment[] DBFind(
        string whereClause,
        string orderByClause,
        params MySqlParameter[] sqlParams
        )
    {
        return base.DBFind<Payment>(whereClause,orderByClause,sqlParams);
    }

    public List<Payment> DBFindList(
        string whereClause,
        string orderByClause,
        params MySqlParameter[] sqlParams
        )
    {
        return base.DBFindList<Payment>(whereClause,orderByClause,sqlParams);
    }


    public static void GridSave(Payment obj)
    {
        obj.DBSave();
    }
    public static void GridDelete(Payment obj)
    {
        obj.DBDelete();
    }


    /// <summary>
    /// Returns one user's rows whose PaymentDate is strictly after the given date, newest first; a
    /// payment dated exactly at after is left out.
    /// </summary>
    public Payment[] Find(int userID,DateTime after)
    {
        return this.DBFind(
            "WHERE ForUserID = ?userID and PaymentDate > ?after",
            "ORDER BY PaymentDate DESC",
            new MySqlParameter("?userID",userID),
            new MySqlParameter("?after",after)
            );
    }

    /// <summary>
    /// Returns an unsaved complimentary payment covering today through today plus
    /// REGISTRATION_DAYS; the caller must call DBSave to store it.
    /// </summary>
    public static Payment GetAccountCreationPayment(PelsatecUser user)
    {
        Payment p = new Payment();
        p.Amount = .1m;
        p.Description = "Account Creation";
        p.PaymentDate = DateTime.Today;
        p.TransID = "Comp";
        p.ForUserID = user.UserID;
        p.EmailAddressAtTheTime = user.EmailAddress;
        p.PaysThrough = DateTime.Today.AddDays(REGISTRATION_DAYS);
        return p;
    }

    /// <summary>
    /// Same fields and coverage as GetAccountCreationPayment; only Description differs.
    /// </summary>
    public static Payment GetScreenSaverAccountCreationPayment(PelsatecUser user)
    {
        Payment p = new Payment();
        p.Amount = .1m;
        p.Description = "Screen Saver Account Creation";
        p.PaymentDate = DateTime.Today;
        p.TransID = "Comp";
        p.ForUserID = user.UserID;
        p.EmailAddressAtTheTime = user.EmailAddress;
        p.PaysThrough = DateTime.Today.AddDays(REGISTRATION_DAYS);
        return p;
    }

    /// <summary>
    /// Coverage starts at the later of today and the user's furthest PaysThrough, so verification
    /// time is appended rather than overlapping. For example, with coverage ending 10 days from
    /// today, PaymentDate becomes that day and PaysThrough lands 40 days from today.
    /// </summary>
    public Payment GetEmailVerificationPayment(PelsatecUser user)
    {
        Payment p = new Payment();
        p.Amount = .1m;
        p.Description = "Email Verification";
        p.PaymentDate = DateTime.Today;
        // When the user has no rows, LastPayment returns the dummy whose PaysThrough is yesterday,
        // so the start stays at today.
        DateTime lastPayment = this.LastPayment(user).PaysThrough;
        if (lastPayment > p.PaymentDate)
            p.PaymentDate = lastPayment;
        p.TransID = "Comp";
        p.ForUserID = user.UserID;
        p.EmailAddressAtTheTime = user.EmailAddress;
        p.PaysThrough = p.PaymentDate.AddDays(EMAIL_VERIFICATION_DAYS);
        return p;
    }

    /// <summary>
    /// Placeholder whose PaysThrough is yesterday, so it never counts as covering today.
    /// PaymentDate is left unset, and it is the only factory that copies this instance's
    /// ConnectionString.
    /// </summary>
    public Payment GetDummyPayment(PelsatecUser user)
    {
        Payment p = new Payment();
        p.PaysThrough = DateTime.Today.AddDays(-1);
        p.Amount = .1m;
        p.ConnectionString = ConnectionString;
        p.Description = "Dummy payment";
        p.EmailAddressAtTheTime = user.EmailAddress;
        p.ForUserID = user.UserID;
        p.TransID = "NONE";
        return p;
    }

    /// <summary>
    /// Builds an unsaved payment for redeeming an auth code, whose PaysThrough is never earlier
    /// than an account-creation payment made today would give.
    /// </summary>
    public static Payment GetPurchasedTimePayment(PelsatecUser user,string authCodeStr)
    {
        // Used only for its PaysThrough, today plus REGISTRATION_DAYS, as the lowest allowed
        // coverage; this object is never saved.
        Payment created = GetAccountCreationPayment(user);
        Payment purchasedTime = new Payment();
        purchasedTime.Amount = .1m;
        purchasedTime.Description = "Using Auth Code";
        purchasedTime.PaymentDate = DateTime.Today;
        purchasedTime.TransID = authCodeStr;
        purchasedTime.ForUserID = user.UserID;
        purchasedTime.EmailAddressAtTheTime = user.EmailAddress;
        purchasedTime.PayerEmail = user.EmailAddress;
        AuthCode authCode = AuthCode.GetAuthCode(authCodeStr);
        // An empty Code is treated as an unusable code: no claim is made and coverage is just the
        // registration floor.
        if (authCode.Code == string.Empty)
        {
            purchasedTime.PaysThrough = created.PaysThrough;
        }
        else
        {
            // The code is claimed for the user before its expiration is read. A code expiring 3
            // days from today is raised to today plus 7, while one expiring in 60 days is kept.
            authCode.ClaimedBy(user);
            purchasedTime.PaysThrough = authCode.GetExpiration();
            if (purchasedTime.PaysThrough < created.PaysThrough)
            {
                purchasedTime.PaysThrough = created.PaysThrough; // can't use an older code to subtract time from a new account
            }
        }

        return purchasedTime;
    }

    public Payment LastPayment(PelsatecUser forUser)
    {
        // Sorting by PaysThrough descending makes the first row the one whose coverage ends last,
        // whatever its PaymentDate.
        Payment[] payments = this.DBFind(
            "WHERE ForUserID = ?forUserID",
            "ORDER BY PaysThrough DESC",
            new MySqlParameter("?forUserID", forUser.UserID)
            );
        // With no rows, an unsaved dummy is returned instead of null, so callers can read
        // PaysThrough without a null check.
        if (payments.Length < 1)
            return GetDummyPayment(forUser);
        return payments[0];
    }


    public bool PaidUp(PelsatecUser user)
    {
        // Free users and users of UserType 1 or 2 count as paid without a database query; anyone
        // else needs at least one row whose PaysThrough is today or later.
        if (user.Free)
            return true;
        if (user.UserType == 1)
            return true;
        if (user.UserType == 2)
            return true;
        return this.DBCount(
            "WHERE ForUserID = ?userID AND PaysThrough >= ?theDate",
            new MySqlParameter("?userID", user.UserID),
            new MySqlParameter("?theDate", DateTime.Today)
            ) > 0;

    }

}
