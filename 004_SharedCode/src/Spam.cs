/*
 * Maps a row keyed by email address onto the MySqlObject base, recording a DateSent and any Error
 * text for that address. It adds typed wrappers over the base class's generic find methods.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

public class Spam : renneTo.MySqlObject
{
    public Spam() : base()
    {
        // Email is registered as the key through RegisterPKProperty, so rows are identified by
        // address rather than by a number.
        this.RegisterPKProperty("Email");
    }

    public string Email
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


    public DateTime DateSent
    {
        get
        {
            return (DateTime)this.GetProperty(DateTime.MinValue);
        }
        set
        {
            this.SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }

    public string Error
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

    public Spam DBFind(int ID)
    {
        return base.DBFind<Spam>(ID);
    }
    /// <summary>
    /// Both finders forward the caller's WHERE and ORDER BY fragments and parameters unchanged to
    /// the base class; the array and List forms differ only in return type.
    /// </summary>
    public Spam[] DBFind(
        string whereClause,
        string orderByClause,
        params MySqlParameter[] sqlParams
        )
    {
        return base.DBFind<Spam>(whereClause,orderByClause,sqlParams);
    }

    public List<Spam> DBFindList(
        string whereClause,
        string orderByClause,
        params MySqlParameter[] sqlParams
        )
    {
        return base.DBFindList<Spam>(whereClause,orderByClause,sqlParams);
    }
}
