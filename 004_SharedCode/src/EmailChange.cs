/*
 * Maps a pending change of a user's email address onto the MySqlObject base, with ID, UserID,
 * NewEmail and an Expires date. It exposes typed find helpers, plus static save and delete
 * wrappers that take the object as an argument and call its own DBSave or DBDelete.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

public class EmailChange : renneTo.MySqlObject
{
    public EmailChange() : base()
    {
        // ID is registered as the key column through RegisterPKProperty; no field is assigned
        // here, so each getter relies on the fallback it passes to GetProperty.
        this.RegisterPKProperty("ID");
    }

    public int ID
    {
        get
        {
            return (int)this.GetProperty(0);
        }
        set
        {
            this.SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }

    public int UserID
    {
        get
        {
            return (int)this.GetProperty(0);
        }
        set
        {
            this.SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }

    public string NewEmail
    {
        get
        {
            return (string)this.GetProperty(String.Empty);
        }
        set
        {
            this.SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }


    public DateTime Expires
    {
        get
        {
            // DateTime.MinValue is the fallback handed to GetProperty, and it compares earlier
            // than any real expiry date.
            return (DateTime)this.GetProperty(DateTime.MinValue);
        }
        set
        {
            this.SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }

    public EmailChange[] DBFind(
        string whereClause,
        string orderByClause,
        params MySqlParameter[] sqlParams
        )
    {
        return base.DBFind<EmailChange>(whereClause,orderByClause,sqlParams);
    }

    public List<EmailChange> DBFindList(
        string whereClause,
        string orderByClause,
        params MySqlParameter[] sqlParams
        )
    {
        return base.DBFindList<EmailChange>(whereClause,orderByClause,sqlParams);
    }


    /// <summary>
    /// Static wrappers let a caller that holds only the object save or delete it; neither adds any
    /// logic beyond the instance call.
    /// </summary>
    public static void GridSave(EmailChange obj)
    {
        obj.DBSave();
    }
    public static void GridDelete(EmailChange obj)
    {
        obj.DBDelete();
    }
}
