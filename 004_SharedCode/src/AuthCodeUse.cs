/*
 * Maps one row linking a user to an auth code onto the MySqlObject base, with ID, UserID and
 * AuthCodeID columns. It adds typed wrappers over the base class's generic find methods, so
 * callers get AuthCodeUse results without passing a type argument.
 */
using System.Collections.Generic;
using MySql.Data.MySqlClient;

public class AuthCodeUse : renneTo.MySqlObject
{
    public AuthCodeUse()
        : base()
    {
        // ID is registered with the base class before the three fields are given 0, so a new
        // object starts with every integer at 0.
        RegisterIDProperty("ID");
        ID = 0;
        UserID = 0;
        AuthCodeID = 0;
    }
    public int ID
    {
        get
        {
            return (int)this.GetProperty(0);
        }
        set
        {
            // GetCurrentMethod here yields the set_ID accessor itself, which is what the base
            // class receives to tell which property is being written; each setter below follows
            // the same pattern.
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


    public int AuthCodeID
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




    public AuthCodeUse DBFind(int ID)
    {
        return base.DBFind<AuthCodeUse>(ID);
    }
    public AuthCodeUse[] DBFind(
        string whereClause,
        string orderByClause,
        params MySqlParameter[] sqlParams
        )
    {
        return base.DBFind<AuthCodeUse>(whereClause, orderByClause, sqlParams);
    }

    public List<AuthCodeUse> DBFindList(
        string whereClause,
        string orderByClause,
        params MySqlParameter[] sqlParams
        )
    {
        return base.DBFindList<AuthCodeUse>(whereClause, orderByClause, sqlParams);
    }

}
