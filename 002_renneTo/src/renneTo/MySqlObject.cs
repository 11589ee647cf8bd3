using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using MySql.Data.MySqlClient;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace renneTo
{
    /// <summary>
    /// Base for records kept in a MySQL table. A subclass's own public properties are its columns,
    /// and their values live in a hashtable keyed by property name. Properties are read and written
    /// through the stack-walking GetProperty and SetProperty helpers.
    /// </summary>
    public class MySqlObject
    {
        // left and right quotes to use when rendering column names
        // normally the quotes are "`", but can be changed to square brackets "[" "]" if required
        private const string PLACEHOLDER = "?";
        private const string LEFT = "`";
        private const string RIGHT = "`";

        private static bool hideExceptions = false;
        private static string fallBackConnStr = string.Empty;

        // a hashtable to hold all of the values of the database record represented by this object
        private Hashtable setValues;
        private List<string> nonDbProperties;
        private string idColumn;
        private List<string> pkColumns;

        // object holders
        private MySqlConnection con;
        private MySqlCommand cmd;
        private MySqlDataAdapter dataAdapter;
        private MySqlDataReader reader;
        private DataSet dataSet;

        private Hashtable nullValue;
        // A place to store the connection string locally.
        private string connectionString = string.Empty;
        // the name of the table; by default the name of the class is used
        private string tableName = string.Empty;

        protected enum ColumnSet
        {
            All = 0,
            PrimaryKey,
            SpecifiedDependent,
            Dependent,
            AllSpecified
        }

        public MySqlObject()
        {
            this.nonDbProperties = new List<string>();

            setValues = new Hashtable();

            idColumn = string.Empty;
            pkColumns = new List<string>();

            nullValue = new Hashtable();
        }

        #region public properties

        /// <summary>
        /// Sets the connection string used to perform database operations.
        /// If not set, will attempt to use the connection strings defined in
        /// the host application
        /// </summary>
        public string ConnectionString
        {
            get { return connectionString; }
            // Setting the string on any instance also sets the static fallback that is shared by
            // all instances.
            set { connectionString = value; MySqlObject.fallBackConnStr = value; }
        }

        /// <summary>
        /// A hashtable containing the value to be replaced with NULL when
        /// saving this object. Use SetProperty(), not the set_PropertyName methods
        /// Example: riskObj.SetProperty(value, riskObj.NullValue);
        /// </summary>
        public Hashtable NullValue
        {
            get { return nullValue; }
        }

        public string TableName
        {
            get { return tableName == string.Empty ? this.GetType().Name : tableName; }
            set { tableName = value; }

        }

        private bool usesID
        {
            get { return (idColumn != null && idColumn != string.Empty); }
        }

        /// <summary>
        /// Timeout in seconds for total command execution.
        /// </summary>
        public int? Timeout { get; set; }

        #endregion

        #region get/set methods

        /// <summary>
        /// Specifies the name of the method that defines the ID property. This is a
        /// required step for objects that implement just an ID key, or which use an
        /// auto-incrementing field for the primary key.
        /// </summary>
        /// <param name="propertyName">name of the property</param>
        protected void RegisterIDProperty(string propertyName)
        {
            // A null idColumn means PK properties were already registered, and a null pkColumns
            // means an ID was registered. The two modes exclude each other.
            if (idColumn == null)
                throw new ApplicationException("Class cannot specify PK properties and ID property");

            this.idColumn = propertyName;
            this.pkColumns = null;
        }

        /// <summary>
        /// Specifies that this class has a Primary Key, and the getter/setter are
        /// labeled with propertyName. If the primary key has multiple columns, specify
        /// each one with a separate call to RegisterPKProperty. Best practices suggest
        /// that when describing multiple primary key fields, use the database field name
        /// or a combined name. Example:
        /// protected string RegisterPKProperty("ID");
        /// or
        /// protected string RegisterPKProperty("Zipcode");
        /// protected string RegisterPKProperty("StreetNumber");
        /// </summary>
        /// <param name="propertyName">The name of the property, for mapping on get_ set_ methods</param>
        protected void RegisterPKProperty(string propertyName)
        {
            if (pkColumns == null)
                throw new ApplicationException("Class cannot specify PK properties and ID property");

            // An empty idColumn alone would already turn off usesID. Null marks that PK mode was
            // chosen, which RegisterIDProperty checks.
            this.idColumn = null;
            this.pkColumns.Add(propertyName);
        }

        /// <summary>
        /// Properties registered here are left out of SQL. RepairTable drops their columns if they
        /// exist.
        /// </summary>
        protected void RegisterNonDbProperty(string propertyName)
        {
            if (nonDbProperties.Contains(propertyName))
                return;
            nonDbProperties.Add(propertyName);
        }

        /// <summary>
        /// Gets the MySqlConnection
        /// </summary>
        public MySqlConnection GetConnection()
        {
            // if no connection string has been specified, try to retrieve one from the host application
            if (connectionString != null && connectionString != string.Empty)
                return new MySqlConnection(connectionString);
            // look up MySqlObject conn string
            try
            {
                // If the "MySqlObject" entry is missing, the indexer returns null and the property
                // access throws. That exception is swallowed and the next source is tried.
                connectionString = System.Web.Configuration.WebConfigurationManager.ConnectionStrings["MySqlObject"].ConnectionString;

                string hideEx = System.Web.Configuration.WebConfigurationManager.AppSettings["HideExceptions"];
                // If the setting is missing, Boolean.Parse(null) throws and the catch sets
                // hideExceptions to true. The outcome is the same as the assignment above.
                if (hideEx == null)
                    hideExceptions = true;
                try
                {
                    hideExceptions = Boolean.Parse(hideEx);
                }
                catch (Exception baE)
                {
                    string swallow = baE.Message;
                    hideExceptions = true;
                }
                return new MySqlConnection(connectionString);
            }
            catch (Exception e)
            {
                string swallowIt = e.Message;
            }
            try
            {
                //If project is an appication, the connection string is called using System.Configuration
                connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["MySqlObject"].ConnectionString;
                return new MySqlConnection(connectionString);
            }
            catch (Exception e)
            {
                string swallowIt = e.Message;
            }
            if (MySqlObject.fallBackConnStr != null && MySqlObject.fallBackConnStr != string.Empty)
            {
                connectionString = MySqlObject.fallBackConnStr;
                return new MySqlConnection(MySqlObject.fallBackConnStr);
            }

            return null;
        }

        public Hashtable GetHashtable()
        {
            return setValues;
        }


        #endregion


        #region generic property getter/setter

        /// <summary>
        /// Gets and sets the properties of the object. This method is preferred
        /// over the explicitly defined get_PropertyName and set_PropertyName 
        /// methods.
        /// </summary>
        /// <param name="v">The value to be stored</param>
        /// <param name="methods">Optional list of methods</param>
        protected void SetProperty(Object v, params MethodBase[] methods)
        {
            MethodBase mi;

            // identify the method that called SetProperty or GetProperty
            if (methods != null && methods.Length > 0)
            {
                mi = methods[0];
            }
            else
            {
                StackTrace st = new StackTrace();
                StackFrame sf = st.GetFrame(1);
                mi = sf.GetMethod();
            }

            if (!mi.IsSpecialName)
                return;

            if (!mi.Name.StartsWith("set_"))
                return;

            string propertyName = mi.Name.Substring("set_".Length);

            PropertyInfo pi = this.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);

            if (pi == null)
                return;

            // Enums are stored as their int value, because RepairTable maps enum properties to int
            // columns. The cast throws for an enum whose underlying type is not int.
            if (pi.PropertyType.IsEnum)
                setValues[propertyName] = ((int)v);
            else
                setValues[propertyName] = v;
        }
        /// <summary>
        /// Gets and sets the properties of the object. This method is preferred
        /// over the explicitly defined get_PropertyName and set_PropertyName 
        /// methods.
        /// </summary>
        /// <param name="nullValue">The value to be stored as NULL</param>
        /// <param name="v">The value to be stored</param>
        /// <param name="methods">Optional list of methods</param>
        protected void SetProperty(object nullValue, Object v, params MethodBase[] methods)
        {
            MethodBase mi = null;

            // identify the method that called SetProperty or GetProperty
            if (methods != null && methods.Length > 0)
            {
                mi = methods[0];
            }
            else
            {
                StackTrace st = new StackTrace();
                StackFrame sf = st.GetFrame(1);
                mi = sf.GetMethod();
            }

            if (mi == null)
                return;

            if (!mi.IsSpecialName)
                return;

            if (!mi.Name.StartsWith("set_"))
                return;

            string propertyName = mi.Name.Substring("set_".Length);

            PropertyInfo pi = this.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);

            if (pi == null)
                return;

            // v.Equals throws when v is null. A value equal to nullValue is stored as DBNull, so
            // it is written as NULL.
            if (v.Equals(nullValue))
                setValues[propertyName] = DBNull.Value;
            else if (pi.PropertyType.IsEnum)
                setValues[propertyName] = ((int)v);
            else
                setValues[propertyName] = v;
        }

        public object PropertyValue(string propertyName)
        {
            // Only public get_ methods are found, so both DB columns and other public properties
            // can be read by name.
            MethodInfo mi = this.GetType().GetMethod("get_" + propertyName);

            if (mi == null)
                return null;

            return mi.Invoke(this, null);
        }

        /// <summary>
        /// As GetProperty(nullValue), with the default of the getter's return type for missing
        /// values: 0 for int, DateTime.MinValue for DateTime, null for string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected object GetProperty()
        {
            Type type = ((MethodInfo)new StackFrame(1).GetMethod()).ReturnType;
            return GetProperty(type.IsValueType ? Activator.CreateInstance(type) : null, 2);
        }

        /// <summary>
        /// This must be called directly from a get_ accessor. Missing, DBNull and unknown values
        /// all return the caller's nullValue.
        /// </summary>
        protected object GetProperty(Object nullValue, int callerFrame = 1)
        {
            // replaces a huge number of get_ methods
            StackTrace st = new StackTrace();
            StackFrame sf = st.GetFrame(callerFrame);
            MethodBase mi = sf.GetMethod();
            if (!mi.IsSpecialName)
                return nullValue;
            if (!mi.Name.StartsWith("get_"))
                return nullValue;

            // get_SomeProperty
            string propertyName = mi.Name.Substring("get_".Length);

            if (setValues[propertyName] == null)
                return nullValue;
            if (setValues[propertyName] is DBNull)
                return nullValue;


            PropertyInfo pi = GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (pi == null)
                return nullValue;

            //if the property type is boolean we need to make sure it gets cast properly
            if (pi.PropertyType.Name == "bool" || pi.PropertyType.Name == "Boolean")
            {
                // MySQL bit columns come back as ulong. Any non-zero value reads as true. Any
                // other stored type makes the unboxing cast throw.
                if (setValues[propertyName] is Boolean)
                    return setValues[propertyName];
                else
                    return ((ulong)setValues[propertyName] == ((ulong)0) ? false : true);
            }
            else if (pi.PropertyType.IsEnum)
            {
                // Stored enum values are ints, and Enum.ToObject turns them back into the
                // property's enum type.
                object retVal = Enum.ToObject(pi.PropertyType, setValues[propertyName]);
                return retVal;
            }
            else
                return setValues[propertyName];
        }

        protected void ClearProperty(string propertyName)
        {
            if (setValues.ContainsKey(propertyName))
                setValues.Remove(propertyName);
        }

        public void Clear()
        {
            // This replaces the table rather than emptying it, so a hashtable passed to Build is
            // left unchanged.
            setValues = new Hashtable();
        }
        #endregion


        #region get_arbitrary properties

        /// <summary>
        /// Methods which don't binding to a property (through the generic get/set properties) will return nullValue if the element doesn't exist.
        /// If a method throws an error because it's not able to cast, nullValue is of a type that will cause it to fail
        /// </summary>
        public object GetAdditionalColumn(string columnName, object nullValue)
        {
            if (!setValues.ContainsKey(columnName))
                return nullValue;

            if (setValues[columnName] is DBNull)
                return nullValue;

            return setValues[columnName];
        }
        #endregion


        #region SQL Build Utilities
        /// <summary>
        /// Returns the column names currently in this object
        /// </summary>
        private List<String> FindColumnNames()
        {
            // returns the list of columns that have to be used.

            // SQL statements build off the sorted order, so things "just work" -- please don't remove the sort
            // insert, replace commands get their question mark parameters built based on the columns here
            // select statements get aliases wrapped properly, etc.
            List<string> columnNames = new List<string>();

            // iterate through all public properties
            foreach (PropertyInfo pi in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // only properties declared on the class itself are used; inherited members
                // of MySqlObject (such as NullValue) are skipped
                if (pi.DeclaringType == pi.ReflectedType)
                    if (!nonDbProperties.Contains(pi.Name))
                        columnNames.Add(pi.Name);
            }
            // The order is alphabetical by property name. Every clause and parameter list is built
            // from this same order, so they stay aligned.
            columnNames.Sort();
            return columnNames;
        }
        private List<string> PrimaryKeyColumnNames
        {
            get
            {
                if (usesID)
                {
                    List<string> pkcolumns = new List<string>();
                    pkcolumns.Add(idColumn);
                    return pkcolumns;
                }
                else if (pkColumns != null)
                {
                    // This returns the live list, not a copy.
                    return pkColumns;
                }
                else
                {
                    return new List<string>(); // no cols
                }
            }
        }

        public List<string> GetColumnNames()
        {
            return GetColumnNames(ColumnSet.All);
        }

        /// <summary>
        /// SpecifiedDependent is the non-key columns with a value. Dependent is all non-key
        /// columns. AllSpecified is every column that has a value, keys included.
        /// </summary>
        private List<string> GetColumnNames(ColumnSet columnSet)
        {
            List<string> outList = new List<string>();
            switch (columnSet)
            {
                case ColumnSet.All:
                    outList.AddRange(this.FindColumnNames());
                    break;
                case ColumnSet.PrimaryKey:
                    outList.AddRange(this.PrimaryKeyColumnNames);
                    break;
                case ColumnSet.SpecifiedDependent:
                    foreach (string column in FindColumnNames())
                    {
                        if (!this.PrimaryKeyColumnNames.Contains(column) && setValues.ContainsKey(column))
                            outList.Add(column);
                    }
                    break;
                case ColumnSet.Dependent:
                    foreach (string column in FindColumnNames())
                        if (!this.PrimaryKeyColumnNames.Contains(column))
                            outList.Add(column);
                    break;
                case ColumnSet.AllSpecified:
                    foreach (string column in FindColumnNames())
                        if (setValues.ContainsKey(column))
                            outList.Add(column);
                    break;
            }

            return outList;
        }

        /// <summary>
        /// Method returns the SQL syntax for use in INSERT INTO and SELECT statements
        /// </summary>
        protected string GetColumnsClause(ColumnSet columnSet)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string c in GetColumnNames(columnSet))
            {
                if (sb.Length > 0)
                    sb.Append(",");

                sb.Append(LEFT);
                sb.Append(this.TableName);
                sb.Append(RIGHT);
                sb.Append(".");
                sb.Append(LEFT);
                sb.Append(c);
                sb.Append(RIGHT);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Method returns the SQL syntax for use in INSERT INTO statements
        /// (Replacement for ? array in old interface)
        /// </summary>
        protected string GetParametersClause(ColumnSet columnSet)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string s in GetColumnNames(columnSet))
            {
                if (sb.Length > 0)
                    sb.Append(",");
                sb.Append(PLACEHOLDER);
                sb.Append(s);
            }
            sb.Append(") ");
            sb.Insert(0, " (");
            return sb.ToString();
        }

        /// <summary>
        /// Example for keys Zip and No: `T`.`No`=?No AND `T`.`Zip`=?Zip. The key values must be
        /// set, because Parameters(PrimaryKey) binds them.
        /// </summary>
        protected string GetPKWhereCondition()
        {
            StringBuilder sb = new StringBuilder();

            foreach (string c in GetColumnNames(ColumnSet.PrimaryKey))
            {
                if (sb.Length > 0)
                    sb.Append(" AND ");
                sb.Append(LEFT);
                sb.Append(this.TableName);
                sb.Append(RIGHT);
                sb.Append(".");
                sb.Append(LEFT);
                sb.Append(c);
                sb.Append(RIGHT);
                sb.Append("=");
                sb.Append(PLACEHOLDER);
                sb.Append(c);
            }

            return sb.ToString();
        }


        /// <summary>
        /// Returns a set clause for intelligent updates
        /// </summary>
        protected string GetSetClause(ColumnSet columnSet)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string column in GetColumnNames(columnSet))
            {
                if (sb.Length > 0)
                    sb.Append(",");
                sb.Append(LEFT);
                sb.Append(this.TableName);
                sb.Append(RIGHT);
                sb.Append(".");
                sb.Append(LEFT);
                sb.Append(column);
                sb.Append(RIGHT);
                sb.Append("=");
                sb.Append(PLACEHOLDER);
                sb.Append(column);
            }
            sb.Insert(0, " SET ");
            return sb.ToString();
        }

        /// <summary>
        /// Creates a list of MySqlParameters where getValues > null
        /// </summary>
        protected List<MySqlParameter> Parameters(ColumnSet columnSet)
        {
            List<MySqlParameter> mysqlparams = new List<MySqlParameter>();
            List<string> columns = GetColumnNames(columnSet);
            foreach (string key in columns)
            {
                // Exclude On full update if a column isn't used
                if (setValues[key] != null || columnSet == ColumnSet.All || columnSet == ColumnSet.PrimaryKey || columnSet == ColumnSet.Dependent)
                {
                    // A value equal to its registered NullValue entry is written as NULL. A key
                    // with no entry compares against null and does not match.
                    if (setValues[key] != null && setValues[key].Equals(this.nullValue[key]))
                        mysqlparams.Add(new MySqlParameter(PLACEHOLDER + key, DBNull.Value));
                    else
                        mysqlparams.Add(new MySqlParameter(PLACEHOLDER + key, this.setValues[key]));
                }
            }
            return mysqlparams;
        }

        #endregion


        #region high-level database methods

        /// <summary>
        /// Inserts this record into the table specified by elements
        /// in the hashtable, which map to column names in the table, and the
        /// respective values of each.
        /// </summary>
        /// <param name="fromHashTable">A hashtable: key is column name, value is value mapped to column</param>
        public void DBInsert(Hashtable fromHashTable)
        {
            Build(fromHashTable);
            DBInsert();
        }

        public virtual void DBInsert()
        {
            // dependent seems like it would be faster, but in the case where there is no ID column it couldn't figure out what to update
            // it's only slighty slower to remove the dependent if we can spot that there isn't an ID column
            ColumnSet cs;
            // When an ID column is used, the ID is left out so the database can assign it. If no
            // other column has a value, every non-key column is listed, as NULL, so the INSERT
            // still has columns.
            if (usesID)
            {
                cs = ColumnSet.SpecifiedDependent;
                if (GetColumnsClause(cs) == String.Empty)
                    cs = ColumnSet.Dependent;
            }
            else
            {
                // Without an ID, only columns that have a value are inserted, and this includes
                // the primary-key columns.
                cs = ColumnSet.AllSpecified;
            }

            StringBuilder insertStatement = new StringBuilder();
            insertStatement.Append("INSERT INTO ");
            insertStatement.Append(this.TableName);

            insertStatement.Append(" (");
            insertStatement.Append(GetColumnsClause(cs));
            insertStatement.Append(") VALUES ");
            insertStatement.Append(GetParametersClause(cs));

            // create the objects we will be using
            using (DisposableStack stack = new DisposableStack())
            {
                stack.Push(con = GetConnection());
                stack.Push(cmd = new MySqlCommand(insertStatement.ToString(), con));
                // add all the parameters
                foreach (MySqlParameter p in Parameters(cs))
                    cmd.Parameters.Add(p);

                try
                {
                    // open the connection here
                    con.Open();

                    // insert the record
                    cmd.ExecuteNonQuery();

                    // if this object uses an ID column
                    if (usesID)
                    {
                        // select the identity
                        MySqlCommand idCmd = new MySqlCommand("SELECT LAST_INSERT_ID()", con);

                        // These parameters are not referenced by the SELECT. The new ID is read
                        // from the result row instead.
                        idCmd.Parameters.AddWithValue(PLACEHOLDER + GetColumnNames(ColumnSet.PrimaryKey)[0], System.Data.SqlDbType.Int);
                        idCmd.Parameters[PLACEHOLDER + GetColumnNames(ColumnSet.PrimaryKey)[0]].Direction = ParameterDirection.Output;

                        // create a data reader
                        stack.Push(reader = idCmd.ExecuteReader());
                        // read the identity
                        if (reader.Read())
                            setValues[idColumn] = Convert.ToInt32(reader[0]);
                    }
                }
                catch (MySqlException mse)
                {
                    // repair only if the exception is not a duplicate key exception
                    // if repaired, try inserting again
                    if (mse.Number != 1062 && RepairTable())
                    {
                        try
                        {
                            // The retry runs a second, nested insert with its own connection, and
                            // it runs while this method's outer using block is still open.
                            DBInsert();
                        }
                        catch
                        {
                            if (hideExceptions)
                                throw new ApplicationException("Data error.");

                            // If the retry fails, the first exception is rethrown and the retry's
                            // own error is lost. With hideExceptions set, a generic error is
                            // thrown instead.
                            throw mse;
                        }
                    }
                    else
                    {
                        if (hideExceptions)
                            throw new ApplicationException("Data error.", mse);

                        throw mse;
                    }
                }
                finally
                {
                    if (con != null)
                        con.Close();
                }
            }
        }

        /// <summary>
        /// Updates the current object, based on the elements of the getter/setter properties
        /// </summary>
        public virtual void DBUpdate()
        {           
            StringBuilder updateInsert = new StringBuilder();
            updateInsert.Append("UPDATE ");
            updateInsert.Append(this.TableName);

            // Only non-key columns that have a value are updated. If there are none, no statement
            // is sent.
            string setClause = GetSetClause(ColumnSet.SpecifiedDependent);
            if (setClause.Trim() == "SET")
                return; // nothing to do -- no fields set...

            updateInsert.Append(setClause);

            updateInsert.Append(" WHERE ");
            updateInsert.Append(this.GetPKWhereCondition());

            // create objects
            using (DisposableStack stack = new DisposableStack())
            {
                stack.Push(con = GetConnection());
                stack.Push(cmd = new MySqlCommand(updateInsert.ToString(), con));
                // AllSpecified also carries the key values that the WHERE clause needs, so the key
                // must already be set or the WHERE parameters will be missing.
                foreach (MySqlParameter p in Parameters(ColumnSet.AllSpecified))
                    cmd.Parameters.Add(p);
                
                try
                {
                    // these need to be in the try checking for database repair
                    con.Open();
                    // execute it
                    cmd.ExecuteNonQuery();
                }
                catch (MySqlException mse)
                {
                    if (RepairTable())
                    {
                        try
                        {
                            DBUpdate();
                        }
                        catch
                        {
                            if (hideExceptions)
                                throw new ApplicationException("Data error.");

                            throw mse;
                        }
                    }
                    else
                    {
                        if (hideExceptions)
                            throw new ApplicationException("Data error.");

                        throw mse;
                    }
                }
                finally
                {
                    if (con != null)
                        con.Close();
                }
            }
        }

        /// <summary>
        /// Updates in the DB if there is an ID, and returns void. If there is no ID, checks the PK and if
        /// there are matches, updates; if not, inserts.
        /// Note: if there is no ID, it is up to the caller to ensure that the PK has the right values.
        /// </summary>
        public virtual void DBSave()
        {
            // if an ID column is in use, there will be an ID property...
            if (usesID)
            {
                // if the ID field is null or 0, we're inserting
                if (setValues[idColumn] == null || setValues[idColumn].Equals(0))
                    DBInsert();
                else
                    DBUpdate();
            }
            else
            {
                // no ID, no way to know if it already exists -- try to insert, if it fails: try to update.
                // may throw an exception anyway (if it didn't exist and they had PKs set weirdly) -- but
                // we'll either insert or update, or it will be an error.
                try
                {
                    // Only a duplicate key (the row already exists) leads to an update; any other
                    // failure of the insert reaches the caller.
                    DBInsert();
                }
                catch (Exception e) when ((e as MySqlException ?? e.InnerException as MySqlException)?.Number == 1062)
                {
                    DBUpdate();
                }
            }
        }

        /// <summary>
        /// Delete self from the database
        /// </summary>
        public virtual void DBDelete()
        {
            // With an ID column and no ID set, the record has nothing to match, so delete does
            // nothing. For primary-key tables with unset keys, a delete is still sent.
            if (usesID && setValues[idColumn] == null)
                return;

            StringBuilder deleteStatement = new StringBuilder();
            deleteStatement.Append("DELETE FROM ");
            deleteStatement.Append(this.TableName);
            deleteStatement.Append(" WHERE ");
            deleteStatement.Append(GetPKWhereCondition());

            // create the objects we'll be working with
            using (DisposableStack stack = new DisposableStack())
            {
                stack.Push(con = GetConnection());
                stack.Push(cmd = new MySqlCommand(deleteStatement.ToString(), con));

                // add all the parameters
                foreach (MySqlParameter p in Parameters(ColumnSet.PrimaryKey))
                    cmd.Parameters.Add(p);

                try
                {
                    // open the connection
                    con.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (MySqlException mse)
                {
                    if (RepairTable())
                    {
                        try
                        {
                            DBDelete();
                        }
                        catch
                        {
                            if (hideExceptions)
                                throw new ApplicationException("Data error.");

                            throw mse;
                        }
                    }
                    else
                    {
                        if (hideExceptions)
                            throw new ApplicationException("Data error.");

                        throw mse;
                    }
                }
                finally
                {
                    if (con != null)
                        con.Close();
                }
            }
        }

        /// <summary>
        /// Delete from the database with an arbitrary where clause, const MySqlParameters
        /// </summary>
        public virtual void DBDelete(string whereClause, params MySqlParameter[] sqlParams)
        {
            StringBuilder deleteStatement = new StringBuilder();
            deleteStatement.Append("DELETE FROM ");
            deleteStatement.Append(this.TableName);

            // whereClause must include its own WHERE keyword. If it is empty, every row in the
            // table is deleted.
            if (whereClause != null && whereClause != string.Empty)
            {
                deleteStatement.Append(" ");
                deleteStatement.Append(whereClause);
            }

            // create the objects we'll be working with
            using (DisposableStack stack = new DisposableStack())
            {
                stack.Push(con = GetConnection());
                stack.Push(cmd = new MySqlCommand(deleteStatement.ToString(), con));

                // add all the parameters
                foreach (MySqlParameter p in sqlParams)
                    cmd.Parameters.Add(p);

                try
                {
                    // open it
                    con.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (MySqlException mse)
                {
                    if (RepairTable())
                    {
                        try
                        {
                            DBDelete(whereClause, sqlParams);
                        }
                        catch
                        {
                            if (hideExceptions)
                                throw new ApplicationException("Data error.");

                            throw mse;
                        }
                    }
                    else
                    {
                        if (hideExceptions)
                            throw new ApplicationException("Data error.");

                        throw mse;
                    }
                }
                finally
                {
                    if (con != null)
                        con.Close();
                }
            }
        }

        #endregion


        #region build

        /// <summary>
        /// Creates an object's properties, without using reflection from the specified hash table
        /// </summary>
        public void Build(Hashtable fromHashTable)
        {
            // the hash table could have been gotten from a template
            // the keys map to .NET properties that may not exist
            this.setValues = fromHashTable;
        }

        public MySqlObject Build(DataRow row)
        {
            // Needs a public parameterless constructor on the subclass, or GetConstructor returns
            // null and Invoke throws.
            MySqlObject obj = (MySqlObject)this.GetType().GetConstructor(System.Type.EmptyTypes).Invoke(null);
            Hashtable newht = new Hashtable();
            for (int i = 0; i < row.ItemArray.Length; i++)
            {
                string key = row.Table.Columns[i].ColumnName;
                // DBNull columns, and values equal to their NullValue entry, are left out, so they
                // read back as the getter's default.
                if (row[key] != DBNull.Value)
                    if (nullValue[key] == null || !row[key].Equals(nullValue[key]))
                        newht[key] = row[key];
            }
            obj.Build(newht);
            // The new object's own NullValue table is empty, unlike this one's.
            obj.connectionString = this.ConnectionString;
            return obj;
        }

        public MySqlObject Build(MySqlDataReader reader)
        {
            MySqlObject obj = (MySqlObject)this.GetType().GetConstructor(System.Type.EmptyTypes).Invoke(null);
            Hashtable newht = new Hashtable();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string key = reader.GetName(i);

                // NULL is replaced by the registered null value when one exists. Otherwise DBNull
                // is stored, which GetProperty treats as unset.
                if (reader[key] == DBNull.Value && nullValue[key] != null)
                {
                    newht[key] = nullValue[key];
                    continue;
                }
                    
                newht[key] = reader[key];
            }
            obj.Build(newht);
            obj.connectionString = this.ConnectionString;
            return obj;
        }

        /// <summary>
        /// Generic method to build an object
        /// </summary>
        /// <typeparam name="T">The object to create</typeparam>
        /// <param name="row">The row that provides values</param>
        /// <returns>always returns a T</returns>
        protected virtual T Build<T>(DataRow row) where T : MySqlObject, new()
        {
            T ob = new T();
            Hashtable newht = new Hashtable();
            for (int i = 0; i < row.ItemArray.Length; i++)
            {
                string colname = row.Table.Columns[i].ColumnName;
                if (row[colname] != DBNull.Value)
                    if (nullValue[colname] == null || !row[colname].Equals(nullValue[colname]))
                        newht[colname] = row[colname];
            }
            ob.Build(newht);
            return ob;
        }
        protected virtual T Build<T>(MySqlDataReader reader) where T : MySqlObject, new()
        {
            T ob = new T();
            Hashtable newht = new Hashtable();
            // Only mapped columns are read. A mapped column missing from the reader makes the
            // indexer throw.
            foreach (string name in GetColumnNames(ColumnSet.All))
            {
                if (reader[name] == DBNull.Value && nullValue[name] != null)
                {
                    newht[name] = nullValue[name];
                    continue;
                }

                newht[name] = reader[name];
            }
            ob.Build(newht);
            return ob;
        }
        #endregion

        #region casting can be used later for more stuff
        /// <summary>
        /// Each element must already be a T, or the cast throws.
        /// </summary>
        protected virtual T[] Cast<T>(MySqlObject[] array) where T : MySqlObject, new()
        {
            List<T> arr = new List<T>();
            foreach (MySqlObject obj in array)
                arr.Add((T)obj);
            return arr.ToArray();
        }
        protected virtual List<T> Cast<T>(List<MySqlObject> list) where T : MySqlObject, new()
        {
            List<T> arr = new List<T>();
            foreach (MySqlObject obj in list)
                arr.Add((T)obj);
            return arr;
        }
        #endregion

        #region find
        /// <summary>
        /// Finds the object in the database and builds self to match it
        /// </summary>
        public MySqlObject DBFind(int ID)
        {
            if (!usesID)
                throw new Exception("DBFind(ID) is not valid unless the object defines an ID column");

            string additionalColumns = string.Empty;
            string joinClause = string.Empty;
            string whereClause = "WHERE " + GetPKWhereCondition();
            string orderBy = string.Empty;
            // Only the first row is built. The key is unique for an ID table, so at most one row
            // is expected.
            foreach (DataRow row in DBFindTable(additionalColumns, joinClause, whereClause, orderBy, new MySqlParameter(PLACEHOLDER + idColumn, ID)).Rows)
                return Build(row);
            return null;
        }

        /// <summary>
        /// execute a query, probably "SELECT * from table where foo" on the database returning a list of this type of object built from query results
        /// </summary>
        public MySqlObject[] DBFind(string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
        {
            return DBFindList(whereClause, orderByClause, sqlParams).ToArray();
        }
        /// <summary>
        /// execute a query, probably "SELECT * from table where foo limit x" on the database returning a list of this type of object built from query results
        /// </summary>
        public MySqlObject[] DBFind(string whereClause, string orderByClause, int? limit, params MySqlParameter[] sqlParams)
        {
            return DBFindList(whereClause, orderByClause, limit, sqlParams).ToArray();
        }
        /// <summary>
        /// execute a query, probably "SELECT * from table a join tableb on x where y" on the database returning a list of this type of object built from query results
        /// </summary>
        public MySqlObject[] DBFind(string additionalColumns, string joinClause, string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
        {
            return DBFindList(additionalColumns, joinClause, whereClause, orderByClause, sqlParams).ToArray();
        }
        public List<MySqlObject> DBFindList(string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
        {
            return DBFindList(string.Empty, string.Empty, whereClause, orderByClause, sqlParams);
        }
        public List<MySqlObject> DBFindList(string whereClause, string orderByClause, int? limit, params MySqlParameter[] sqlParams)
        {
            return DBFindList(string.Empty, string.Empty, whereClause, orderByClause, limit, sqlParams);
        }
        /// <summary>
        /// allows subclasses to add a * columns to the request specific to that subclass of MySqlObject.
        /// Results of all columns (including the * columns) are passed to the object as the table built.
        /// </summary>
        public List<MySqlObject> DBFindList(string additionalColumns, string joinClause, string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
        {
            return DBFindList(additionalColumns, joinClause, whereClause, orderByClause, null, sqlParams);
        }
        public List<MySqlObject> DBFindList(string additionalColumns, string joinClause, string whereClause, string orderByClause, int? limit, params MySqlParameter[] sqlParams)
        {
            List<MySqlObject> outList = new List<MySqlObject>();
            foreach (DataRow row in DBFindTable(additionalColumns, joinClause, whereClause, orderByClause, limit, sqlParams).Rows)
                outList.Add(Build(row));
            return outList;
        }
        /// <summary>
        /// execute a query, probably "SELECT * from table where foo" on the database
        /// </summary>
        public DataTable DBFindTable(string whereClause, string orderByClause)
        {
            return DBFindTable(string.Empty, string.Empty, whereClause, orderByClause);
        }
        /// <summary>
        /// execute a query, probably "SELECT * from table where foo" on the database
        /// </summary>
        public DataTable DBFindTable(string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
        {
            return DBFindTable(string.Empty, string.Empty, whereClause, orderByClause, sqlParams);
        }
        /// <summary>
        /// execute a query, probably "SELECT * from table where foo limit x" on the database
        /// </summary>
        public DataTable DBFindTable(string whereClause, string orderByClause, int? limit, params MySqlParameter[] sqlParams)
        {
            return DBFindTable(string.Empty, string.Empty, whereClause, orderByClause, limit, sqlParams);
        }
        /// <summary>
        /// the additionalColumns param, if not null or empty string, preceed with a comma
        /// </summary>
        public DataTable DBFindTable(string additionalColumns, string joinClause, string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
        {
            return DBFindTable(additionalColumns, joinClause, whereClause, orderByClause, null, sqlParams);
        }
        /// <summary>
        /// the additionalColumns param, if not null or empty string, preceed with a comma
        /// </summary>
        public DataTable DBFindTable(string additionalColumns, string joinClause, string whereClause, string orderByClause, int? limit, params MySqlParameter[] sqlParams)
        {
            StringBuilder selectStatement = new StringBuilder();
            selectStatement.Append("SELECT ");
            selectStatement.Append(GetColumnsClause(ColumnSet.All));
            if (additionalColumns != null && additionalColumns != string.Empty)
            {
                selectStatement.Append(",");
                selectStatement.Append(additionalColumns);
            }
            selectStatement.Append(" FROM ");
            selectStatement.Append(this.TableName);
            if (joinClause != null && joinClause != string.Empty)
            {
                selectStatement.Append(" ");
                selectStatement.Append(joinClause);
            }
            if (whereClause != null && whereClause != string.Empty)
            {
                selectStatement.Append(" ");
                selectStatement.Append(whereClause);
            }
            if (orderByClause != null && orderByClause != String.Empty)
            {
                selectStatement.Append(" ");
                selectStatement.Append(orderByClause);
            }
            if (limit != null)
            {
                selectStatement.Append(" LIMIT ");
                selectStatement.Append(limit);
            }

            // The inner overload sets the con field. This finally closes that same connection
            // again, which happens after its own close.
            try
            {
                // open connection; return result
                return DBFindTable(selectStatement.ToString(), sqlParams);
            }
            catch (Exception mse) when (mse is MySqlException || mse.InnerException is MySqlException)
            {
                // repair table
                if (RepairTable())
                {
                    // attempt re-connection
                    try
                    {
                        return DBFindTable(additionalColumns, joinClause, whereClause, orderByClause, limit, sqlParams);
                    }
                    catch
                    {
                        if (hideExceptions)
                            throw new ApplicationException("Data error.");

                        throw mse;
                    }
                }
                else
                {
                    if (hideExceptions)
                        throw new ApplicationException("Data error.");

                    throw mse;
                }
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Best suggestoin
        /// </summary>
        public DataTable DBFindTable(string arbitrarySqlString, params MySqlParameter[] sqlParams)
        {
            using (DisposableStack stack = new DisposableStack())
            {
                stack.Push(con = GetConnection());
                stack.Push(cmd = new MySqlCommand(arbitrarySqlString, con));
                if (sqlParams != null)
                    foreach (MySqlParameter p in sqlParams)
                        cmd.Parameters.Add(p);

                if (Timeout.HasValue)  cmd.CommandTimeout = Timeout.Value;

                try
                {
                    con.Open();
                    // The adapter and DataSet are pushed on the stack, so they are disposed when
                    // this method returns. The table returned belongs to that disposed DataSet.
                    stack.Push(dataAdapter = new MySqlDataAdapter(cmd));
                    stack.Push(dataSet = new DataSet());
                    dataAdapter.Fill(dataSet, TableName);


                    // If a key column is missing from the result, or rows repeat a key value,
                    // setting PrimaryKey throws. The table is then returned with no key.
                    List<DataColumn> pks = new List<DataColumn>();
                    foreach (string s in GetColumnNames(ColumnSet.PrimaryKey))
                        pks.Add(this.dataSet.Tables[TableName].Columns[s]);

                    try
                    {
                        this.dataSet.Tables[TableName].PrimaryKey = pks.ToArray();
                        return this.dataSet.Tables[TableName];
                    }
                    catch (Exception)
                    {
                        this.dataSet.Tables[TableName].PrimaryKey = new DataColumn[0];

                        return this.dataSet.Tables[TableName];
                    }
                }
                catch (MySqlException mse)
                {
                    // Only MySqlException is mapped, and kept as the inner exception so that the
                    // callers above still repair the table. Other errors propagate unchanged.
                    if (hideExceptions)
                        throw new ApplicationException("Data error.", mse);

                    throw mse;
                }
                finally
                {
                    if (con != null)
                        con.Close();
                }
            }
        }

        #region match
        /// <summary>
        /// Number of objects that match
        /// </summary>
        public int DBMatchCount()
        {
            // COUNT(*) comes back from MySQL as a 64-bit value, so it is unboxed as long before
            // being narrowed to int.
            return (int)(long)DBSelectScalar("COUNT(*)", this.GetMatchingWhereClause(), GetMatchingParams());
        }
        public MySqlObject DBFirstMatch()
        {
            foreach (DataRow row in DBMatchTable(string.Empty, string.Empty, string.Empty).Rows)
                return Build(row);
            return null;
        }
        public MySqlObject DBFirstMatch(string orderByClause)
        {
            foreach (DataRow row in DBMatchTable(string.Empty, string.Empty, orderByClause).Rows)
                return Build(row);
            return null;
        }
        public MySqlObject DBFirstMatch(string additionalColumns, string joinClause, string orderByClause)
        {
            foreach (DataRow row in DBMatchTable(additionalColumns, joinClause, orderByClause).Rows)
                return Build(row);
            return null;
        }
        public MySqlObject[] DBMatch()
        {
            return DBMatchList(string.Empty, string.Empty, string.Empty).ToArray();
        }
        public MySqlObject[] DBMatch(string orderByClause)
        {
            return DBMatchList(string.Empty, string.Empty, orderByClause).ToArray();
        }
        public MySqlObject[] DBMatch(string additionalColumns, string joinClause, string orderByClause)
        {
            return DBMatchList(additionalColumns, joinClause, orderByClause).ToArray();
        }
        public List<MySqlObject> DBMatchList()
        {
            return DBMatchList(string.Empty, string.Empty, string.Empty);
        }
        public List<MySqlObject> DBMatchList(string orderByClause)
        {
            return DBMatchList(string.Empty, string.Empty, orderByClause);
        }
        public List<MySqlObject> DBMatchList(string additionalColumns, string joinClause, string orderByClause)
        {
            List<MySqlObject> outList = new List<MySqlObject>();
            foreach (DataRow row in DBMatchTable(additionalColumns, joinClause, orderByClause).Rows)
                outList.Add(Build(row));
            return outList;
        }
        public DataTable DBMatchTable()
        {
            return DBMatchTable(string.Empty, string.Empty, string.Empty);
        }
        public DataTable DBMatchTable(string orderByClause)
        {
            return DBMatchTable(string.Empty, string.Empty, orderByClause);
        }

        public DataTable DBMatchTable(string additionalColumns, string joinClause, string orderByClause)
        {
            return DBFindTable(additionalColumns, joinClause, GetMatchingWhereClause(), orderByClause, GetMatchingParams());
        }

        private MySqlParameter[] GetMatchingParams()
        {
            List<MySqlParameter> paramList = new List<MySqlParameter>();
            // Matching uses every key in setValues, which can include keys that are not columns
            // after Build(Hashtable). Null and DBNull values become "= ?x", which matches no rows
            // in SQL.
            foreach (object key in setValues.Keys)
            {
                string sKey = (string)key;
                paramList.Add(new MySqlParameter(PLACEHOLDER + sKey, setValues[sKey]));
            }
            return paramList.ToArray();
        }

        /// <summary>
        /// When nothing is set, this returns an empty string, so the match covers the whole table.
        /// </summary>
        private string GetMatchingWhereClause()
        {
            StringBuilder sb = new StringBuilder();
            foreach (object key in setValues.Keys)
            {
                string sKey = (string)key;
                if (sb.Length > 0)
                    sb.Append(" AND ");
                // Column names here are not quoted, unlike the other clause builders.
                sb.Append(sKey + "=" + PLACEHOLDER + sKey);
            }
            if (sb.Length > 0)
                sb.Insert(0, "WHERE ");
            return sb.ToString();
        }
        #endregion


        // generic methods
        protected T DBFind<T>(int ID) where T : MySqlObject, new()
        {
            if (!usesID)
                throw new Exception("DBFind(ID) is not valid unless the object defines an ID column");

            string additionalColumns = string.Empty;
            string joinClause = string.Empty;
            string whereClause = "WHERE " + GetPKWhereCondition();
            string orderBy = string.Empty;
            foreach (DataRow row in DBFindTable(additionalColumns, joinClause, whereClause, orderBy, new MySqlParameter(PLACEHOLDER + idColumn, ID)).Rows)
                return Build<T>(row);
            return null;
        }
        protected T[] DBFind<T>(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) where T : MySqlObject, new()
        {
            return DBFindList<T>(whereClause, orderByClause, sqlParams).ToArray();
        }
        protected T[] DBFind<T>(string whereClause, string orderByClause, int? limit, params MySqlParameter[] sqlParams) where T : MySqlObject, new()
        {
            return DBFindList<T>(whereClause, orderByClause, limit, sqlParams).ToArray();
        }
        protected T[] DBFind<T>(string additionalColumns, string joinClause, string whereClause, string orderByClause, params MySqlParameter[] sqlParams) where T : MySqlObject, new()
        {
            return DBFindList<T>(additionalColumns, joinClause, whereClause, orderByClause, sqlParams).ToArray();
        }
        protected T[] DBFind<T>(string additionalColumns, string joinClause, string whereClause, string orderByClause, int? limit, params MySqlParameter[] sqlParams) where T : MySqlObject, new()
        {
            return DBFindList<T>(additionalColumns, joinClause, whereClause, orderByClause, limit, sqlParams).ToArray();
        }
        protected T[] DBFind<T>(string arbitrarySqlString, params MySqlParameter[] sqlParams) where T : MySqlObject, new()
        {
            return DBFindList<T>(arbitrarySqlString, sqlParams).ToArray();
        }

        protected List<T> DBFindList<T>(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) where T : MySqlObject, new()
        {
            return DBFindList<T>(string.Empty, string.Empty, whereClause, orderByClause, sqlParams);
        }
        protected List<T> DBFindList<T>(string whereClause, string orderByClause, int? limit, params MySqlParameter[] sqlParams) where T : MySqlObject, new()
        {
            return DBFindList<T>(string.Empty, string.Empty, whereClause, orderByClause, limit, sqlParams);
        }
        protected List<T> DBFindList<T>(string additionalColumns, string joinClause, string whereClause, string orderByClause, params MySqlParameter[] sqlParams) where T : MySqlObject, new()
        {
            return DBFindList<T>(additionalColumns, joinClause, whereClause, orderByClause, null, sqlParams);
        }
        protected List<T> DBFindList<T>(string additionalColumns, string joinClause, string whereClause, string orderByClause, int? limit, params MySqlParameter[] sqlParams) where T : MySqlObject, new()
        {
            List<T> outList = new List<T>();
            foreach (DataRow row in DBFindTable(additionalColumns, joinClause, whereClause, orderByClause, limit, sqlParams).Rows)
                outList.Add(Build<T>(row));
            return outList;
        }

        protected List<T> DBFindList<T>(string arbitrarySqlString, params MySqlParameter[] sqlParams) where T : MySqlObject, new()
        {
            List<T> outList = new List<T>();
            foreach (DataRow row in DBFindTable(arbitrarySqlString, sqlParams).Rows)
                outList.Add(Build<T>(row));
            return outList;
        }
        #endregion

        /// <summary>
        /// Get back the count of a table matching the specified where clause.
        /// </summary>
        public long DBCount(string whereClause, params MySqlParameter[] sqlParams)
        {
            return (long)DBSelectScalar("COUNT(*)", whereClause, sqlParams);
        }

        public object DBSelectScalar(string selectClause, string whereClause, params MySqlParameter[] sqlParams)
        {
            StringBuilder selectStatement = new StringBuilder();
            selectStatement.Append("SELECT ");
            selectStatement.Append(selectClause);
            selectStatement.Append(" FROM ");
            selectStatement.Append(this.TableName);
            if (whereClause != null && whereClause != string.Empty)
            {
                selectStatement.Append(" ");
                selectStatement.Append(whereClause);
            }

            string stmt = selectStatement.ToString();

            try
            {
                return DBSelectScalar(stmt, sqlParams);
            }
            catch (Exception mse) when (mse is MySqlException || mse.InnerException is MySqlException)
            {
                if (RepairTable())
                {
                    try
                    {
                        return DBSelectScalar(selectClause, whereClause, sqlParams);
                    }
                    catch
                    {
                        // Unlike the other methods, hideExceptions is not applied to the retry
                        // path here.
                        throw mse;
                    }
                }
                else
                {
                    throw mse;
                }
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }
        public object DBSelectScalar(string selectStatement, params MySqlParameter[] sqlParams)
        {
            // none of this needs to be in a try block ; finally block will be fired regardless of whether or not there
            // is an exception. same deal for the other methods in this object
            using (DisposableStack stack = new DisposableStack())
            {
                stack.Push(con = GetConnection());
                stack.Push(cmd = new MySqlCommand(selectStatement, con));
                foreach (MySqlParameter p in sqlParams)
                    cmd.Parameters.Add(p);

                try
                {
                    con.Open();
                    object outObj = cmd.ExecuteScalar();
                    return outObj;
                }
                catch (MySqlException mse)
                {
                    if (hideExceptions)
                        throw new ApplicationException("Data error.", mse);

                    throw mse;
                }
                finally
                {
                    if (con != null)
                        con.Close();
                }
            }
        }

        /// <summary>
        /// Attempt to execute a sql statement without throwing an exception
        /// Should only be used in very limited circumstances
        /// </summary>
        /// <param name="sqlStatement">The statement to be executed</param>
        /// <param name="sqlParams">A list of MySqlParameters</param>
        public void Execute(string sqlStatement, params MySqlParameter[] sqlParams)
        {
            using (DisposableStack stack = new DisposableStack())
            {
                stack.Push(con = GetConnection());
                stack.Push(cmd = new MySqlCommand(sqlStatement, con));
                if (sqlParams != null)
                    foreach (MySqlParameter p in sqlParams)
                        cmd.Parameters.Add(p);

                try
                {
                    con.Open();
                    // Every exception is swallowed, including a null connection from
                    // GetConnection. The finally block would then throw on con.Close.
                    cmd.ExecuteNonQuery(); }
                catch
                {
                    // swallow exception; preserve some database access 
                    // this method is used in circumstances where 
                    // preservation of the application, versus preservation
                    // of some data, or subordinate logic
                }
                finally
                {
                    con.Close();
                }
            }
        }

        public object[] MySQLObjectArray
        {
            get
            {
                List<object> outList = new List<object>();

                List<string> keys = GetColumnNames(ColumnSet.All);
                keys.Sort();
                foreach (string key in keys)
                    outList.Add(setValues[key]);
                return outList.ToArray();
            }
        }

        protected string MaxLenString(string str, int maxLen)
        {
            if (str == null) return string.Empty;            
            if (str.Trim().Length > maxLen)
                return str.Trim().Substring(0, maxLen);
            else
                return str.Trim();
        }

        protected virtual void BeforeTableRepair()
        { 
        }
        protected virtual void AfterTableRepair()
        {        }


        /// <summary>
        /// Create, bring up to date the table for this object
        /// </summary>
        public bool RepairTable()
        {
            // The hooks run even when repair fails, because exceptions inside the block are
            // caught.
            BeforeTableRepair();

            // create support objects
            bool changed = false;
            using (DisposableStack stack = new DisposableStack())
            {
                stack.Push(con = GetConnection());
                stack.Push(cmd = new MySqlCommand());

                cmd.Connection = con;

                try
                {
                    string thisDatabase;
                    string colType;
                    string currentType;
                    string saveCommand;
                    List<string> removeColumns;

                    con.Open();

                    // get database name
                    cmd.CommandText = "SELECT Database()";
                    thisDatabase = (string)cmd.ExecuteScalar();

                    cmd.Parameters.AddWithValue(PLACEHOLDER + "schemaName", thisDatabase);
                    cmd.Parameters.AddWithValue(PLACEHOLDER + "tableName", this.TableName);
                    // All three parameters are added once and reused by every metadata query
                    // below. Only the value of columnName changes for each property.
                    cmd.Parameters.AddWithValue(PLACEHOLDER + "columnName", string.Empty);

                    // check if the table exists and create if not
                    cmd.CommandText = "SELECT Count(*) from information_schema.tables where table_schema=?schemaName and table_name=?tableName";
                    if ((long)cmd.ExecuteScalar() == 0L)
                    {
                        // The table is created with a single placeholder column, because MySQL
                        // will not create a table with no columns. The placeholder is dropped
                        // later with the other unmapped columns.
                        cmd.CommandText = "CREATE TABLE " + this.TableName + " (MySqlObject int)";
                        cmd.ExecuteNonQuery();
                        changed = true;
                    }

                    // build list of column names in database model
                    List<string> columnNames = new List<string>();
                    // This repeats the column selection in FindColumnNames, so both must keep the
                    // same rule: only properties declared on the subclass itself, minus the non-DB
                    // ones.
                    foreach (PropertyInfo pi in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                    {
                        // only properties declared on the class itself are used; inherited members
                        // of MySqlObject (such as NullValue) are skipped
                        if (!nonDbProperties.Contains(pi.Name) && (pi.DeclaringType == pi.ReflectedType))
                        {
                            columnNames.Add(pi.Name);

                            // map column type to object property type
                            colType = String.Empty;
                            if (pi.PropertyType.IsEnum)
                                colType = "int";
                            else
                                switch (pi.PropertyType.Name)
                                {
                                    // Unmapped types such as Guid or byte[] fall back to
                                    // varchar(255), and so do nullable types, because their type
                                    // name is "Nullable`1".
                                    case "String":
                                        colType = "varchar(255)";
                                        break;
                                    case "Int32":
                                        colType = "int";
                                        break;
                                    case "Int64":
                                        colType = "bigint";
                                        break;
                                    case "Single":
                                        colType = "float";
                                        break;
                                    case "Double":
                                        colType = "double";
                                        break;
                                    case "Decimal":
                                        // decimal(10,2) keeps two fractional digits. For example,
                                        // 12.345 is stored as 12.35.
                                        colType = "decimal(10,2)";
                                        break;
                                    case "Boolean":
                                        // A bit column comes back as ulong, which GetProperty
                                        // converts back to bool.
                                        colType = "bit";
                                        break;
                                    case "DateTime":
                                        colType = "datetime";
                                        break;
                                    default: // can't find the type, so just use a large string
                                        colType = "varchar(255)";
                                        break;
                                }

                            cmd.Parameters[PLACEHOLDER + "columnName"].Value = pi.Name;

                            // if this column is missing, add it
                            cmd.CommandText = "SELECT Count(*) FROM information_schema.columns WHERE table_schema=?schemaName and table_name=?tableName and column_name=?columnName";
                            if ((long)cmd.ExecuteScalar() == 0L)
                            {
                                cmd.CommandText = "ALTER TABLE " + this.TableName + " ADD COLUMN " + pi.Name + " " + colType;

                                // the ID column is the auto-incrementing primary key
                                if (usesID && idColumn == pi.Name)
                                    cmd.CommandText += " NOT NULL PRIMARY KEY auto_increment";

                                cmd.ExecuteNonQuery();
                                changed = true;
                            }

                            // otherwise check type
                            else
                            {
                                cmd.CommandText = "SELECT column_type FROM information_schema.columns WHERE table_schema=?schemaName and table_name=?tableName and column_name=?columnName";
                                currentType = (string)cmd.ExecuteScalar();

                                // check if type matches -- if they do, no operations required;
                                // if they don't match, change the column to the mapped type
                                if (!currentType.StartsWith(colType.Split("(".ToCharArray())[0]))
                                {
                                    // CHANGE COLUMN repeats the column name because MySQL needs
                                    // both the old and the new name, even when only the type
                                    // changes.
                                    cmd.CommandText = "ALTER TABLE " + this.TableName + " CHANGE COLUMN " + pi.Name + " " + pi.Name + " " + colType;
                                    try
                                    {
                                        cmd.ExecuteNonQuery();
                                    }
                                    catch
                                    {
                                        // If the conversion fails on existing data, every value in
                                        // that column is set to NULL and the ALTER is run again.
                                        // Existing values in the column are lost.
                                        saveCommand = cmd.CommandText;
                                        // this updates all of the rows to empty, so the conversion
                                        // can succeed
                                        cmd.CommandText = "UPDATE " + TableName + " SET " + pi.Name + "=NULL";
                                        cmd.ExecuteNonQuery();
                                        cmd.CommandText = saveCommand;
                                        cmd.ExecuteNonQuery();
                                    }
                                    changed = true;
                                }
                            }
                        }
                    }

                    // find columns to remove
                    removeColumns = new List<string>();
                    // Any column in the table that is not a mapped property is dropped below. This
                    // includes the placeholder column "MySqlObject" from CREATE TABLE, and also
                    // any column a subclass marked with RegisterNonDbProperty.
                    cmd.CommandText = "SELECT column_name FROM information_schema.columns WHERE table_schema=?schemaName and table_name=?tableName";
                    stack.Push(reader = cmd.ExecuteReader());
                    while (reader.Read())
                        if (!columnNames.Contains(reader.GetString(0)))
                            removeColumns.Add(reader.GetString(0));
                    // The reader must be closed before the DROP COLUMN commands run on the same
                    // connection, because a connection allows only one open reader.
                    reader.Close();

                    foreach (string column in removeColumns)
                    {
                        cmd.CommandText = "ALTER TABLE " + this.TableName + " DROP COLUMN " + column;
                        cmd.ExecuteNonQuery();
                        changed = true;
                    }

                    // set PK
                    if (!usesID)
                    {
                        // drop existing primary key
                        cmd.CommandText = "SELECT Count(*) FROM information_schema.columns WHERE table_schema=?schemaName and table_name=?tableName and column_key='PRI'";
                        if ((long)cmd.ExecuteScalar() > 0L)
                        {
                            cmd.CommandText = "ALTER TABLE " + TableName + " DROP PRIMARY KEY";
                            cmd.ExecuteNonQuery();
                        }

                        // build PK column list
                        cmd.CommandText = string.Empty;
                        // pkColumns is not null here, because usesID is false. It may still be
                        // empty, and then no key is added.
                        foreach (string s in this.pkColumns)
                        {
                            if (cmd.CommandText != string.Empty)
                                cmd.CommandText += ",";
                            cmd.CommandText += s;
                        }

                        // apply new PK
                        if (cmd.CommandText != string.Empty)
                        {
                            cmd.CommandText = "ALTER TABLE " + TableName + " ADD PRIMARY KEY (" + cmd.CommandText + ")";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception e)
                {
                    string swallowed = e.Message;
                }
                finally
                {
                    con.Close();
                }
            }

            AfterTableRepair();

            return changed;
        }

        public static void GridSave(MySqlObject obj)
        {
            obj.DBSave();
        }
        public static void GridDelete(MySqlObject obj)
        {
            obj.DBDelete();
        }
    }
}
