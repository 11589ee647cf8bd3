/*
 * Maps the public properties declared on a subclass to the columns of a MySQL table, and runs
 * insert, update, save, delete, count and select statements for them. Subclass setters hand values
 * to SetColumnValue and getters read them back through GetColumnValue; both find the column from
 * the calling accessor's name and share one Hashtable of set values, which the clause builders and
 * Parameters turn into parameterized SQL. A key must be registered before saving or finding: one
 * auto-increment ID column through RegisterIDColumn, or one or more key columns through
 * RegisterPKColumn, and the two refuse to be mixed. Each database call gets a new connection from
 * GetConnection and closes it in a finally block. When a command raises a MySqlException, most
 * methods call RepairTable, which reshapes the table to match the properties, and run the command
 * again if anything changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Web.Configuration;

using MySql.Data.MySqlClient;

namespace renneTo
{
    /// <summary>
    /// C# .NET Wrapper for MySQL database table rows
    /// </summary>
    public class MySqlObject2
    {
        // Prefix for parameter names in SQL statements.
        private const string PLACEHOLDER = "?";

        // Keeps track of the values the table columns are set to.
        private Hashtable setValues;

        // The ID column to set after an insert.
        private string idColumn;

        /// <summary>
        /// Empty or null means GetConnection falls back to configuration; GetConnection then stores
        /// the string it found here, so configuration is read only until one lookup succeeds for
        /// this instance.
        /// </summary>
        protected string connectionString = string.Empty;

        private string tableName = string.Empty;
        /// <summary>
        /// Falls back to the runtime class name, so a subclass Customer with no explicit name maps
        /// to table Customer; setting it back to an empty string restores that fallback.
        /// </summary>
        public string TableName
        {
            get
            {
                if (tableName != string.Empty)
                    return tableName;

                return GetType().Name;
            }
            set
            {
                tableName = value;
            }
        }

        /// <summary>
        /// Key columns for composite-key mode, in registration order, which is also the order of
        /// the WHERE terms and of the PRIMARY KEY that RepairTable builds. Null marks ID mode, set
        /// by RegisterIDColumn.
        /// </summary>
        private List<string> pkColumns;

        // Per column, the value that stands for a database null.
        protected Hashtable nullValue;
        /// <summary>
        /// Returns the live table rather than a copy, so entries added through it are seen by
        /// Parameters, which sends matching values as DBNull, and by Build, which turns database
        /// nulls back into these values.
        /// </summary>
        public Hashtable NullValue
        {
            get { return nullValue; }
        }

        // Properties that are not table columns.
        protected List<string> nonDbProperties;

        // Whether or not to hide database exceptions.
        private static bool hideExceptions;

        /// <summary>
        /// Starts with no key registered: idColumn is empty, so usesID is false, and pkColumns is
        /// an empty list that RegisterPKColumn can still add to.
        /// </summary>
        public MySqlObject2()
        {
            nonDbProperties = new List<string>();
            setValues = new Hashtable();
            idColumn = string.Empty;
            pkColumns = new List<string>();
            nullValue = new Hashtable();
        }

        /// <summary>
        /// Same state as the parameterless constructor plus a connection string; passing null or an
        /// empty string leaves GetConnection to read configuration.
        /// </summary>
        public MySqlObject2(string connStr)
        {
            nonDbProperties = new List<string>();
            setValues = new Hashtable();
            idColumn = string.Empty;
            pkColumns = new List<string>();
            nullValue = new Hashtable();
            connectionString = connStr;
        }

        /// <summary>
        /// Column names come from reflection over the runtime type, not from the database.
        /// </summary>
        private List<string> FindColumnNames()
        {
            List<string> columns = new List<string>();
            foreach (PropertyInfo pi in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Requiring DeclaringType == ReflectedType keeps only properties declared on the
                // concrete class itself, so TableName, ConnectionString, NullValue and
                // MySQLObjectArray from this class, and any property of an intermediate base
                // class, never become columns; names listed in nonDbProperties are skipped too.
                if (pi.DeclaringType == pi.ReflectedType && !nonDbProperties.Contains(pi.Name))
                {
                    columns.Add(pi.Name);
                }
            }
            // Sorting with the default string comparer gives a fixed column order regardless of
            // the order reflection returns properties in.
            columns.Sort();
            return columns;
        }

        public string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value; }
        }

        /// <summary>
        /// Returns a new, unopened connection on each call; the caller opens and closes it. Sources
        /// are tried in turn: the instance string, the web configuration entry "MySqlObject", then
        /// the configuration entry "DBObject"; null comes back when none yields a string.
        /// </summary>
        public MySqlConnection GetConnection()
        {
            // Once any source has succeeded, the cached string short-circuits here, so the
            // HideExceptions setting below is not read again by this instance.
            if (connectionString != null && connectionString != string.Empty)
                return new MySqlConnection(connectionString);

            try
            {
                // The connection-strings indexer returns null for an unknown name, so reading
                // ConnectionString from it throws, and the outer catch moves on to the "DBObject"
                // lookup.
                connectionString = WebConfigurationManager.ConnectionStrings["MySqlObject"].ConnectionString;

                string hideExcepstr = WebConfigurationManager.AppSettings["HideExceptions"];
                // A missing setting first sets true here; Boolean.Parse(null) then throws and the
                // catch sets true again, so both a missing value and any text other than a
                // case-insensitive "true" or "false" end up hiding exceptions.
                if (hideExcepstr == null)
                {
                    hideExceptions = true;
                }
                try
                {
                    // hideExceptions is static, so the value parsed here applies to every instance
                    // in the process, including those whose connection string came from their
                    // constructor.
                    hideExceptions = Boolean.Parse(hideExcepstr);
                }
                catch (Exception ex)
                {
                    string m = ex.Message;
                    hideExceptions = true;
                }

                return new MySqlConnection(connectionString);
            }
            catch (Exception ex)
            {
                string m = ex.Message;
            }

            try
            {
                // Reached only when the web configuration lookup threw; this path leaves
                // hideExceptions as it was.
                connectionString = ConfigurationManager.ConnectionStrings["DBObject"].ConnectionString;
                return new MySqlConnection(connectionString);
            }
            catch (Exception ex)
            {
                string m = ex.Message;
            }

            // Callers receive null when neither configuration entry can be read.
            return null;
        }

        /// <summary>
        /// All is every mapped property; PrimaryKey is the ID column or the registered key columns;
        /// Dependent is every column with a set value except the key columns; AllSpecified is every
        /// column with a set value.
        /// </summary>
        protected enum ColumnSet { All, PrimaryKey, Dependent, AllSpecified };

        /// <summary>
        /// Meant to be called from a property setter: the column is the setter's property name.
        /// Passing the setter's MethodBase skips the stack walk; otherwise frame 1 of the current
        /// stack trace is taken as the caller.
        /// </summary>
        protected void SetColumnValue(object v, params MethodBase[] methods)
        {
            DebugLog.CreateEntry("--------------- Called SetColumnValue(object v)");
            MethodBase method;
            if (methods != null && methods.Length > 0)
            {
                method = methods[0];
            }
            else
            {
                StackTrace st = new StackTrace();
                // Frame 0 is SetColumnValue itself, so frame 1 is the method that called it.
                StackFrame sf = st.GetFrame(1);
                method = sf.GetMethod();
            }
            if (method.IsSpecialName) DebugLog.CreateEntry("method is special name");
            DebugLog.CreateEntry("method name: " + method.Name);

            // Only compiler-generated set_ accessors count; a call from an ordinary method, or for
            // a property name with no matching public instance property, stores nothing and
            // returns quietly.
            if (method.IsSpecialName && method.Name.StartsWith("set_"))
            {
                string columnName = method.Name.Substring("set_".Length);
                DebugLog.CreateEntry("Setting " + columnName + " to " + v);
                PropertyInfo property = GetType().GetProperty(columnName, BindingFlags.Instance | BindingFlags.Public);
                if (property != null)
                {
                    // A bool property may be handed a non-bool value, for example a number:
                    // anything whose text is not "0" becomes true, so 1 gives true and 0 gives
                    // false. v must not be null on this branch because ToString is called on it.
                    if (property.PropertyType.Name.ToLower().StartsWith("bool") && !(v is System.Boolean))
                    {
                        DebugLog.CreateEntry("Setting bool value");
                        setValues[columnName] = (v.ToString() != "0");
                    }
                    else if (property.PropertyType.IsEnum)
                    {
                        DebugLog.CreateEntry("Setting enum value");
                        // Unboxing to int works for a boxed int or an enum whose underlying type
                        // is int; an enum backed by another integral type throws
                        // InvalidCastException here.
                        setValues[columnName] = (int)v; // store enums as ints
                    }
                    else
                    {
                        DebugLog.CreateEntry("Setting value");
                        setValues[columnName] = v;
                    }

                    // This loop only writes a log entry and changes no state.
                    foreach (string cname in setValues.Keys)
                    {
                        if (cname == columnName)
                        {
                            DebugLog.CreateEntry("setValues has value for " + columnName);
                        }
                    }
                }
            }
            DebugLog.CreateEntry("----------------------- DONE");
        }

        /// <summary>
        /// As the other overload, but a value equal to nullValue is stored as DBNull.
        /// </summary>
        protected void SetColumnValue(object v, object nullValue, params MethodBase[] methods)
        {
            // Column lookup and type handling are the same as in the other overload; only the null
            // test comes first.
            MethodBase method;
            if (methods != null && methods.Length > 0)
            {
                method = methods[0];
            }
            else
            {
                StackTrace st = new StackTrace();
                StackFrame sf = st.GetFrame(1);
                method = sf.GetMethod();
            }

            if (method.IsSpecialName && method.Name.StartsWith("set_"))
            {
                string columnName = method.Name.Substring("set_".Length);
                DebugLog.CreateEntry("Setting " + columnName + " to " + v);
                PropertyInfo property = GetType().GetProperty(columnName, BindingFlags.Instance | BindingFlags.Public);
                if (property != null)
                {
                    // object.Equals compares boxed values by type and value, so with a null value
                    // of -1 an int -1 is stored as DBNull but a long -1 is not. Two nulls compare
                    // equal, so null with a null marker is stored as DBNull too.
                    if (Equals(v, nullValue))
                    {
                        DebugLog.CreateEntry("Setting null value");
                        setValues[columnName] = System.DBNull.Value;
                    }
                    else if (property.PropertyType.Name.ToLower().StartsWith("bool") && !(v is System.Boolean))
                    {
                        DebugLog.CreateEntry("Setting bool");
                        setValues[columnName] = (v.ToString() != "0");
                    }
                    else if (property.PropertyType.IsEnum)
                    {
                        DebugLog.CreateEntry("Setting enum value");
                        setValues[columnName] = (int)v; // store enums as ints
                    }
                    else
                    {
                        DebugLog.CreateEntry("Setting not null value");
                        setValues[columnName] = v;
                    }

                    foreach (string cname in setValues.Keys)
                    {
                        if (cname == columnName)
                        {
                            DebugLog.CreateEntry("setValues has value for " + columnName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counterpart of SetColumnValue for property getters: frame 1 must be a get_ accessor. The
        /// nullValue argument comes back when the column is unset or DBNull, when the caller is not
        /// a getter, when no matching property exists, or when conversion throws.
        /// </summary>
        protected object GetColumnValue(object nullValue)
        {
            StackTrace st = new StackTrace();
            StackFrame sf = st.GetFrame(1);
            MethodBase method = sf.GetMethod();
            if (method.IsSpecialName && method.Name.StartsWith("get_"))
            {
                string columnName = method.Name.Substring("get_".Length);
                // Hashtable's indexer returns null for a missing key, so an unset column takes the
                // same path as one holding null.
                if (setValues[columnName] != null && !(setValues[columnName] is DBNull))
                {
                    PropertyInfo property = GetType().GetProperty(columnName, BindingFlags.Instance | BindingFlags.Public);
                    if (property != null)
                    {
                        try
                        {
                            // A stored Boolean is returned as is; any other stored value, such as
                            // a number read from a bit or tinyint column, is true unless its text
                            // is "0".
                            if (property.PropertyType.Name.ToLower().StartsWith("bool"))
                            {
                                if (setValues[columnName] is System.Boolean)
                                {
                                    return setValues[columnName];
                                }
                                return (setValues[columnName].ToString() != "0");
                            }
                            else if (property.PropertyType.IsEnum)
                            {
                                // Enum.ToObject turns the stored integral value back into the
                                // property's enum type; a non-integral stored value throws, the
                                // empty catch swallows it, and nullValue is returned.
                                return Enum.ToObject(property.PropertyType, setValues[columnName]);
                            }
                            else return setValues[columnName];
                        }
                        catch{}
                    }
                }
            }
            return nullValue;
        }

        /// <summary>
        /// Runs the public getter by name, so the caller gets the same bool and enum conversion as
        /// property access; the lookup is case-sensitive and an unknown name yields null.
        /// </summary>
        public object ColumnValue(string columnName)
        {
            MethodInfo method = GetType().GetMethod("get_" + columnName);

            if (method == null) return null;

            return method.Invoke(this, null);
        }

        /// <summary>
        /// Switches to ID mode: setting pkColumns to null makes any later RegisterPKColumn throw,
        /// and a preceding RegisterPKColumn has set idColumn to null, which makes this throw.
        /// Calling it twice simply replaces the ID name.
        /// </summary>
        protected void RegisterIDColumn(string columnName)
        {
            if (idColumn == null) throw new ApplicationException("Class cannot specify PK columns and ID column");
            idColumn = columnName;
            pkColumns = null;
        }

        /// <summary>
        /// Each call appends one more key column; duplicates are not checked. Setting idColumn to
        /// null is what blocks a later RegisterIDColumn.
        /// </summary>
        protected void RegisterPKColumn(string columnName)
        {
            if (pkColumns == null) throw new ApplicationException("Class cannot specify PK columns and ID column");
            idColumn = null;
            pkColumns.Add(columnName);
        }

        /// <summary>
        /// Hands out the live value table itself, so changes made through it alter this object's
        /// column values.
        /// </summary>
        public Hashtable GetHashtable() { return setValues; }

        /// <summary>
        /// Replaces the value table by reference, as Build&lt;T&gt; does with the values read from
        /// a row; later changes to the passed table show up in this object.
        /// </summary>
        public void Build(Hashtable fromHashTable)
        {
            this.setValues = fromHashTable;
        }

        #region Create, Update, Delete, Select Methods

        /// <summary>
        /// True only when a non-empty ID column name is registered; the empty default and the null
        /// set by RegisterPKColumn both mean no ID mode.
        /// </summary>
        private bool usesID { get { return (idColumn != null && idColumn != string.Empty); } }

        /// <summary>
        /// Returns a one-item list holding the ID column in ID mode, otherwise the pkColumns list
        /// itself, which is empty when nothing is registered. The last case is reached only after
        /// RegisterIDColumn with an empty name, which nulls pkColumns without enabling ID mode.
        /// </summary>
        private List<string> PrimaryKeyColumnNames
        {
            get
            {
                if (usesID)
                {
                    List<string> names = new List<string>();
                    names.Add(idColumn);
                    return names;
                }

                if (pkColumns != null)
                {
                    return pkColumns;
                }

                return new List<string>();
            }
        }

        public List<string> GetColumnNames()
        {
            return GetColumnNames(ColumnSet.All);
        }

        /// <summary>
        /// All comes from reflection and is sorted; Dependent and AllSpecified come from the value
        /// table's keys in Hashtable enumeration order. The column and placeholder clauses of one
        /// statement each enumerate the same unchanged table, so their orders line up.
        /// </summary>
        private List<string> GetColumnNames(ColumnSet columnSet)
        {
            DebugLog.CreateEntry("Getting column names: " + columnSet.ToString());
            foreach (string cname in setValues.Keys)
            {
                DebugLog.CreateEntry("Value set for '" + cname + "': " + setValues[cname]);
            }

            List<string> list = new List<string>();
            switch (columnSet)
            {
                case ColumnSet.All:
                    list.AddRange(FindColumnNames());
                    break;
                case ColumnSet.PrimaryKey:
                    list.AddRange(PrimaryKeyColumnNames);
                    break;
                case ColumnSet.Dependent:
                    // With ID column Id and values {Id: 5, Name: "a"}, the key is dropped and only
                    // Name is listed.
                    List<string> pkColumnNames = PrimaryKeyColumnNames;
                    foreach (string columnName in setValues.Keys)
                    {
                        DebugLog.CreateEntry("Have a value for column: " + columnName);
                        if (!pkColumnNames.Contains(columnName))
                            list.Add(columnName);
                    }
                    break;
                case ColumnSet.AllSpecified:
                    foreach (string columnName in setValues.Keys)
                    {
                        list.Add(columnName);
                    }
                    break;
            }
            return list;
        }

        /// <summary>
        /// Names are quoted and qualified with the table, for example
        /// `Customer`.`Id`,`Customer`.`Name`, which keeps them unambiguous when DBFindList adds a
        /// join. An empty column set yields an empty string.
        /// </summary>
        protected string GetColumnsClause(ColumnSet columnSet)
        {
            DebugLog.CreateEntry("Getting columns Clause: " + columnSet.ToString());
            StringBuilder sb = new StringBuilder();
            foreach (string columnName in GetColumnNames(columnSet))
            {
                if (sb.Length > 0)
                    sb.Append(","); // columns are comma delimited

                sb.Append("`");
                sb.Append(TableName);
                sb.Append("`.`");
                sb.Append(columnName);
                sb.Append("`");
            }
            
            return sb.ToString();
        }

        protected string GetColumnsClause()
        {
            return GetColumnsClause(ColumnSet.All);
        }

        /// <summary>
        /// Builds the VALUES list with one named placeholder per column, for Id and Name giving "
        /// (?Id,?Name) "; an empty set gives " () ". The names match those created by Parameters.
        /// </summary>
        protected string GetParametersClause(ColumnSet columnSet)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string columnName in GetColumnNames(columnSet))
            {

                if (sb.Length > 0)
                    sb.Append(","); // parameters are comma delimited

                sb.Append(PLACEHOLDER);
                sb.Append(columnName);
            }

            sb.Append(") ");
            sb.Insert(0, " (");
            return sb.ToString();
        }

        protected string GetParametersClause()
        {
            return GetParametersClause(ColumnSet.All);
        }

        /// <summary>
        /// Joins one equality per key column with AND, for keys OrderId and LineNo giving
        /// `OrderId`=?OrderId AND `LineNo`=?LineNo. With no key registered the result is an empty
        /// string.
        /// </summary>
        protected string GetPKWhereCondition()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string columnName in GetColumnNames(ColumnSet.PrimaryKey))
            {
                if (sb.Length > 0)
                    sb.Append(" AND "); // where statements are space or "AND" delimited

                sb.Append("`");
                sb.Append(columnName);
                sb.Append("`");

                sb.Append("=");
                sb.Append(PLACEHOLDER);
                sb.Append(columnName);
            }
            return sb.ToString();
        }

        /// <summary>
        /// For Name and Price this gives " SET `Name`=?Name,`Price`=?Price"; with no columns it is
        /// just " SET ", which DBUpdate checks for.
        /// </summary>
        protected string GetSetClause(ColumnSet columnSet)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string columnName in GetColumnNames(columnSet))
            {
                if (sb.Length > 0)
                    sb.Append(",");
                sb.Append("`");
                sb.Append(columnName);
                sb.Append("`");
                sb.Append("=");
                sb.Append(PLACEHOLDER);
                sb.Append(columnName);
            }
            sb.Insert(0, " SET ");
            return sb.ToString();
        }

        /// <summary>
        /// For All and PrimaryKey every column gets a parameter, even when unset; other sets
        /// include only columns that were set, a null among them. A value equal to the column's
        /// registered null value is sent as DBNull.
        /// </summary>
        protected List<MySqlParameter> Parameters(ColumnSet columnSet)
        {
            List<MySqlParameter> parameters = new List<MySqlParameter>();

            foreach (string columnName in GetColumnNames(columnSet))
            {
                // For Dependent and AllSpecified the names come from the value table's keys, so
                // the first test always holds; only All and PrimaryKey can list unset columns,
                // which then get a parameter whose value is null.
                if (setValues.ContainsKey(columnName) || columnSet == ColumnSet.All || columnSet == ColumnSet.PrimaryKey)
                {
                    // A value matching the column's registered null value is sent as DBNull: with
                    // nullValue["Age"] = -1 and a stored -1, the parameter carries DBNull. Columns
                    // without a registered null value compare against null and never match.
                    if (setValues[columnName] != null && setValues[columnName].Equals(nullValue[columnName]))
                    {
                        parameters.Add(new MySqlParameter(PLACEHOLDER + columnName, System.DBNull.Value));
                    }
                    else
                    {
                        parameters.Add(new MySqlParameter(PLACEHOLDER + columnName, setValues[columnName]));
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// Inserts a new row into the database.  If the table has an "ID" column then the
        /// value of the new ID column is inserted in the object upon completion.
        /// </summary>
        public virtual void DBInsert()
        {
            // In ID mode the ID column is left out so the database assigns it; otherwise every set
            // column, keys included, is inserted. The statement reads like INSERT INTO Customer
            // (`Customer`.`Name`) VALUES  (?Name) .
            DebugLog.CreateEntry("----- Inserting " + ToString());
            ColumnSet colSet;
            if (usesID)
                colSet = ColumnSet.Dependent;
            else
                colSet = ColumnSet.AllSpecified;

            StringBuilder sb = new StringBuilder();
            sb.Append("INSERT INTO ");
            sb.Append(TableName);
            sb.Append(" (");
            sb.Append(GetColumnsClause(colSet));
            sb.Append(") VALUES ");
            sb.Append(GetParametersClause(colSet));

            DebugLog.CreateEntry("SQL Statement: " + sb);

            MySqlConnection conn = GetConnection();

            MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn);
            foreach (MySqlParameter param in Parameters(colSet))
            {
                DebugLog.CreateEntry("With Param " + param.ParameterName + ": " + param.Value);
                cmd.Parameters.Add(param);
            }

            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();

                // LAST_INSERT_ID() is per connection, so it has to run on this still-open
                // connection before the finally block closes it.
                if (usesID) // get the new ID
                {
                    MySqlCommand cmd2 = new MySqlCommand("SELECT LAST_INSERT_ID()", conn);
                    // The parameter added here is not referenced by the query; the new ID is taken
                    // from the first column of the result row.
                    cmd2.Parameters.AddWithValue(PLACEHOLDER + GetColumnNames(ColumnSet.PrimaryKey)[0], SqlDbType.Int);
                    cmd2.Parameters[PLACEHOLDER + GetColumnNames(ColumnSet.PrimaryKey)[0]].Direction = ParameterDirection.Output;
                    MySqlDataReader reader = cmd2.ExecuteReader();
                    if (reader.Read())
                    {
                        DebugLog.CreateEntry("Returned ID: " + Convert.ToInt32(reader[0]));
                        // The ID is narrowed to int; values above Int32.MaxValue overflow here.
                        setValues[idColumn] = Convert.ToInt32(reader[0]);
                    }
                }
            }
            catch (MySqlException sqlex)
            {
                // check for a missing column or table
                if (sqlex.Number != 1062 && RepairTable())
                {
                    try
                    {
                        DBInsert();
                    }
                    catch
                    {
                        if (hideExceptions)
                        {
                            throw new ApplicationException("Data error.");
                        }
                        throw sqlex;
                    }
                }
                else
                {
                    if (hideExceptions)
                    {
                        throw new ApplicationException("Data error.");
                    }
                    throw sqlex;
                }
            }
            finally
            {
                // Runs after any retry has finished; each retry got and closed its own connection
                // through GetConnection.
                conn.Close();
            }
            DebugLog.CreateEntry("--------------------- Done");
        }

        /// <summary>
        /// Updates all non-PK columns of the database.
        /// </summary>
        public virtual void DBUpdate()
        {
            // Writes only the non-key columns that have values, for the row matched by its key
            // columns.
            StringBuilder sb = new StringBuilder();
            sb.Append("UPDATE ");
            sb.Append(TableName);
            string setClause = GetSetClause(ColumnSet.Dependent);

            // When no non-key value is set there is nothing to write, and the method returns
            // without touching the database.
            if (setClause.Trim() == "SET")
            {
                return;
            }

            sb.Append(setClause);
            sb.Append(" WHERE ");
            sb.Append(GetPKWhereCondition());

            MySqlConnection conn = GetConnection();

            MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn);
            // AllSpecified supplies values for the SET placeholders and for the key placeholders
            // in the WHERE clause, so every key column must already hold a value in the table.
            foreach (MySqlParameter param in Parameters(ColumnSet.AllSpecified))
            {
                cmd.Parameters.Add(param);
            }
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (MySqlException sqlex)
            {
                // Every MySqlException here leads to RepairTable; the update is run again only
                // when the repair changed the table.
                if (RepairTable())
                {
                    try
                    {
                        DBUpdate();
                    }
                    catch
                    {
                        if (hideExceptions)
                        {
                            throw new ApplicationException("Data error.");
                        }
                        throw sqlex;
                    }
                }
                else
                {
                    if (hideExceptions)
                    {
                        throw new ApplicationException("Data error.");
                    }
                    throw sqlex;
                }
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Updates or inserts the database row.
        /// </summary>
        public virtual void DBSave()
        {
            // In ID mode a missing or null ID means the row is new and a stored ID means it
            // exists; DBInsert stores the new ID, so a second DBSave updates. Without an ID column
            // an insert is tried first and any failure falls back to an update.
            DebugLog.CreateEntry("Saving " + ToString());
            if (usesID)
            {
                if (setValues[idColumn] == null)
                {
                    DBInsert();
                }
                else
                {
                    DBUpdate();
                }
            }
            else
            {
                try
                {
                    DBInsert();
                }
                catch
                {
                    // Any exception from the insert lands here, including the generic "Data
                    // error." one, and an error from the update then propagates to the caller.
                    DBUpdate();
                }
            }
        }

        /// <summary>
        /// Issues a delete statement to remove the row from the database.
        /// </summary>
        public virtual void DBDelete()
        {
            // An object whose ID was never set cannot match a row, so no statement is sent.
            if (usesID && setValues[idColumn] == null)
                return;

            StringBuilder sb = new StringBuilder();
            sb.Append("DELETE FROM ");
            sb.Append(TableName);
            sb.Append(" WHERE ");
            sb.Append(GetPKWhereCondition());

            MySqlConnection conn = GetConnection();

            MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn);
            // PrimaryKey gives every key column a parameter, so an unset key column is sent with a
            // null value.
            foreach (MySqlParameter param in Parameters(ColumnSet.PrimaryKey))
            {
                cmd.Parameters.Add(param);
            }
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (MySqlException sqlex)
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
                        {
                            throw new ApplicationException("Data error.");
                        }
                        throw sqlex;
                    }
                }
                else
                {
                    if (hideExceptions)
                    {
                        throw new ApplicationException("Data error.");
                    }
                    throw sqlex;
                }
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// whereClause is appended verbatim after the table name and must carry its own WHERE
        /// keyword, for example "WHERE Age &gt; ?min"; null or empty sends DELETE FROM with no
        /// condition, which removes every row.
        /// </summary>
        public virtual void DBDelete(string whereClause, params MySqlParameter[] sqlParams)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("DELETE FROM ");
            sb.Append(TableName);

            if (whereClause != null && whereClause != string.Empty)
            {
                sb.Append(" ");
                sb.Append(whereClause);
            }

            MySqlConnection conn = GetConnection();

            MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn);
            foreach (MySqlParameter param in sqlParams)
            {
                cmd.Parameters.Add(param);
            }
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (MySqlException sqlex)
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
                        {
                            throw new ApplicationException("Data error.");
                        }
                        throw sqlex;
                    }
                }
                else
                {
                    if (hideExceptions)
                    {
                        throw new ApplicationException("Data error.");
                    }
                    throw sqlex;
                }
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Counts the rows of the table
        /// with the given where clause
        /// </summary>
        public int DBCount(string whereClause, params MySqlParameter[] sqlParams)
        {
            // whereClause is appended as in DBDelete, keyword included; null or empty counts every
            // row.
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT COUNT(*) FROM ");
            sb.Append(TableName);

            if (whereClause != null && whereClause != string.Empty)
            {
                sb.Append(" ");
                sb.Append(whereClause);
            }

            MySqlConnection conn = GetConnection();

            MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn);
            foreach (MySqlParameter param in sqlParams)
            {
                cmd.Parameters.Add(param);
            }
            try
            {
                conn.Open();
                object result = cmd.ExecuteScalar();
                // COUNT(*) arrives as a boxed Int64, so it is unboxed to long first and then
                // narrowed to int.
                return (int)(Int64)result;
            }
            catch (MySqlException sqlex)
            {
                if (RepairTable())
                {
                    try
                    {
                        return DBCount(whereClause, sqlParams);
                    }
                    catch
                    {
                        if (hideExceptions)
                        {
                            throw new ApplicationException("Data error.");
                        }
                        throw sqlex;
                    }
                }
                else
                {
                    if (hideExceptions)
                    {
                        throw new ApplicationException("Data error.");
                    }
                    throw sqlex;
                }
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// The columns read and the null markers applied are those of the object this runs on, not
        /// of the new T, and the values go into a fresh table passed to newObject.Build.
        /// </summary>
        protected virtual T Build<T>(MySqlDataReader reader) where T : MySqlObject2, new()
        {
            T newObject = new T();
            Hashtable values = new Hashtable();

            foreach (string columnName in GetColumnNames(ColumnSet.All))
            {
                // A DBNull in a column with a registered null value is stored as that value, for
                // example -1 for Age, so the getter returns -1 and a later save sends it back as
                // DBNull. Without a marker the DBNull itself is stored and the getter returns its
                // default.
                if (reader[columnName] == System.DBNull.Value && nullValue[columnName] != null)
                {
                    // Can't set null values in reader so we must set the hashtable to nullValue here
                    values[columnName] = nullValue[columnName];
                }
                else
                {
                    values[columnName] = reader[columnName];
                }
            }

            newObject.Build(values);
            return newObject;
        }

        /// <summary>
        /// Returns the row whose ID column equals ID, or null when no row matches; it throws unless
        /// an ID column is registered.
        /// </summary>
        protected T DBFind<T>(int ID) where T : MySqlObject2, new()
        {
            if (!usesID) throw new Exception("DBFind(ID) is not valid unless the object defines an ID column");

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(GetColumnsClause());
            sb.Append(" FROM ");
            sb.Append(TableName);
            sb.Append(" WHERE ");
            sb.Append(GetPKWhereCondition());

            MySqlConnection conn = GetConnection();

            MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn);
            foreach (MySqlParameter param in Parameters(ColumnSet.PrimaryKey))
            {
                cmd.Parameters.Add(param);
            }
            // Parameters(PrimaryKey) yields exactly one parameter in ID mode, carrying this
            // object's own ID or null, and its value is replaced with the requested ID.
            cmd.Parameters[0].Value = ID;

            try
            {
                T item = null;
                conn.Open();
                MySqlDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    item = Build<T>(reader);
                }
                return item;
            }
            catch (MySqlException sqlex)
            {
                if (RepairTable())
                {
                    try
                    {
                        return DBFind<T>(ID);
                    }
                    catch
                    {
                        if (hideExceptions)
                        {
                            throw new ApplicationException("Data error.");
                        }
                        throw sqlex;
                    }
                }
                else
                {
                    if (hideExceptions)
                    {
                        throw new ApplicationException("Data error.");
                    }
                    throw sqlex;
                }
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Array form of DBFindList with no join.
        /// </summary>
        protected T[] DBFind<T>(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) where T : MySqlObject2, new()
        {
            return DBFindList<T>(string.Empty, whereClause, orderByClause, sqlParams).ToArray();
        }

        /// <summary>
        /// Array form of DBFindList with a join clause.
        /// </summary>
        protected T[] DBFind<T>(string innerJoin, string whereClause, string orderByClause, params MySqlParameter[] sqlParams) where T : MySqlObject2, new()
        {
            return DBFindList<T>(innerJoin, whereClause, orderByClause, sqlParams).ToArray();
        }

        /// <summary>
        /// DBFindList with no join clause.
        /// </summary>
        protected List<T> DBFindList<T>(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) where T : MySqlObject2, new()
        {
            return DBFindList<T>(string.Empty, whereClause, orderByClause, sqlParams);
        }

        /// <summary>
        /// Each clause is appended verbatim with its own keywords, for example innerJoin "INNER
        /// JOIN Orders ON ...", whereClause "WHERE Age &gt; ?min", orderByClause "ORDER BY Name".
        /// Only this table's mapped columns are selected, so joined tables can filter rows but add
        /// no values.
        /// </summary>
        protected List<T> DBFindList<T>(string innerJoin, string whereClause, string orderByClause, params MySqlParameter[] sqlParams) where T : MySqlObject2, new()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(GetColumnsClause(ColumnSet.All));
            sb.Append(" FROM ");
            sb.Append(TableName);

            if (innerJoin != string.Empty)
            {
                sb.Append(" ");
                sb.Append(innerJoin);
            }

            if (whereClause != null && whereClause != string.Empty)
            {
                sb.Append(" ");
                sb.Append(whereClause);
            }

            if (orderByClause != null && orderByClause != string.Empty)
            {
                sb.Append(" ");
                sb.Append(orderByClause);
            }

            MySqlConnection conn = GetConnection();

            MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn);
            if (sqlParams != null)
            {
                foreach (MySqlParameter param in sqlParams)
                {
                    cmd.Parameters.Add(param);
                }
            }

            try
            {
                List<T> list = new List<T>();
                conn.Open();
                MySqlDataReader reader = cmd.ExecuteReader();
                // Each row becomes a new T through Build<T>; no rows give an empty list, not null.
                while (reader.Read())
                {
                    list.Add(Build<T>(reader));
                }
                return list;
            }
            catch (MySqlException sqlex)
            {
                if (RepairTable())
                {
                    try
                    {
                        return DBFindList<T>(innerJoin, whereClause, orderByClause, sqlParams);
                    }
                    catch
                    {
                        if (hideExceptions)
                        {
                            throw new ApplicationException("Data error.");
                        }
                        throw sqlex;
                    }
                }
                else
                {
                    if (hideExceptions)
                    {
                        throw new ApplicationException("Data error.");
                    }
                    throw sqlex;
                }
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Runs the same SELECT as DBFindList but returns the rows as a DataTable through
        /// MySqlDataAdapter instead of building objects.
        /// </summary>
        public DataTable DBFindTable(string innerJoin, string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(GetColumnsClause(ColumnSet.All));
            sb.Append(" FROM ");
            sb.Append(TableName);

            if (innerJoin != string.Empty)
            {
                sb.Append(" ");
                sb.Append(innerJoin);
            }

            if (whereClause != null && whereClause != string.Empty)
            {
                sb.Append(" ");
                sb.Append(whereClause);
            }

            if (orderByClause != null && orderByClause != string.Empty)
            {
                sb.Append(" ");
                sb.Append(orderByClause);
            }

            MySqlConnection conn = GetConnection();

            MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn);
            if (sqlParams != null)
            {
                foreach (MySqlParameter param in sqlParams)
                {
                    cmd.Parameters.Add(param);
                }
            }

            try
            {
                conn.Open();
                MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                // The connection is already open, so Fill leaves it open and the finally block
                // closes it.
                adapter.Fill(ds);
                return ds.Tables[0];
            }
            catch (MySqlException sqlex)
            {
                if (RepairTable())
                {
                    try
                    {
                        return DBFindTable(innerJoin, whereClause, orderByClause, sqlParams);
                    }
                    catch
                    {
                        if (hideExceptions)
                        {
                            throw new ApplicationException("Data error.");
                        }
                        throw sqlex;
                    }
                }
                else
                {
                    if (hideExceptions)
                    {
                        throw new ApplicationException("Data error.");
                    }
                    throw sqlex;
                }
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Returns an array containing all object parameters in sorted column order.
        /// </summary>
        public object[] MySQLObjectArray
        {
            // Returns the raw stored values, so enums appear as ints, DBNull stays DBNull and
            // unset columns give null. GetColumnNames(All) is already sorted, so the second sort
            // keeps the same order.
            get
            {
                List<object> mysqlobjects = new List<object>();

                List<string> cols = GetColumnNames(ColumnSet.All);
                cols.Sort();

                foreach (string col in cols)
                {
                    mysqlobjects.Add(setValues[col]);
                }

                return mysqlobjects.ToArray();
            }
        }

        /// <summary>
        /// Runs any statement with no RepairTable retry. Every exception is caught and discarded,
        /// so the call returns normally whether or not the statement ran.
        /// </summary>
        public void Execute(string sqlStatement, params MySqlParameter[] sqlParams)
        {
            MySqlConnection conn = GetConnection();

            MySqlCommand cmd = new MySqlCommand(sqlStatement, conn);
            if (sqlParams != null)
            {
                foreach (MySqlParameter param in sqlParams)
                {
                    cmd.Parameters.Add(param);
                }
            }

            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                string m = ex.Message;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Returns the first column of the first result row, or null when that value is DBNull,
        /// when ExecuteScalar returns null because there were no rows, or when any exception is
        /// thrown.
        /// </summary>
        public object DBGetScalar(string sqlStatement, params MySqlParameter[] sqlParams)
        {
            MySqlConnection conn = GetConnection();

            MySqlCommand cmd = new MySqlCommand(sqlStatement, conn);
            if (sqlParams != null)
            {
                foreach (MySqlParameter param in sqlParams)
                {
                    cmd.Parameters.Add(param);
                }
            }

            try
            {
                conn.Open();
                object scalarOb = cmd.ExecuteScalar();
                if (scalarOb != System.DBNull.Value)
                {
                    return scalarOb;
                }
            }
            catch (Exception ex)
            {
                string m = ex.Message;
            }
            finally
            {
                conn.Close();
            }
            return null;
        }

        #endregion

        #region MySql Utility Methods

        /// <summary>
        /// Trims, then cuts to maxLen characters: ("  abcdef ", 3) gives "abc" and null gives an
        /// empty string. A negative maxLen makes Substring throw whenever the trimmed text is not
        /// empty.
        /// </summary>
        protected string MaxLenString(string str, int maxLen)
        {
            if (str == null) return string.Empty;

            if (str.Trim().Length > maxLen)
            {
                return str.Trim().Substring(0, maxLen);
            }
            return str.Trim();
        }

        /// <summary>
        /// Makes the table match the mapped properties and returns true when anything was created,
        /// added, retyped or dropped, which is what the callers test before running their command
        /// again. It works on its own connection.
        /// </summary>
        private bool RepairTable()
        {
            bool changed = false;
            MySqlConnection conn = GetConnection();
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = conn;
            try
            {
                conn.Open();

                // The current database name scopes every information_schema query below.
                cmd.CommandText = "SELECT Database()";
                string database = (string)cmd.ExecuteScalar();

                // These parameters are added once and reused by every statement on this command;
                // only the column name parameter changes, once per property.
                cmd.Parameters.AddWithValue("?schemaName", database);
                cmd.Parameters.AddWithValue("?tableName", TableName);
                MySqlParameter columnParam = cmd.Parameters.AddWithValue("?columnName", string.Empty);

                cmd.CommandText = "SELECT Count(*) from information_schema.tables where table_schema=?schemaName and table_name=?tableName";
                // A missing table is created with a single int column named MySqlObject2 because a
                // table needs at least one column; that column matches no property and is dropped
                // by the extra-column step below.
                if ((Int64)cmd.ExecuteScalar() == 0)
                {
                    cmd.CommandText = "CREATE TABLE " + TableName + " (MySqlObject2 int)";
                    cmd.ExecuteNonQuery();
                    changed = true;
                }

                List<string> props = new List<string>();
                foreach (PropertyInfo pi in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    // Same filter as FindColumnNames, so the schema is built from exactly the
                    // mapped columns.
                    if (pi.DeclaringType == pi.ReflectedType && !nonDbProperties.Contains(pi.Name))
                    {
                        props.Add(pi.Name);

                        string type = string.Empty;

                        // Enums map to int and known CLR types by name; anything else falls to
                        // varchar(255), so a Guid or a nullable int, whose type name is
                        // Nullable`1, becomes varchar(255).
                        if (pi.PropertyType.IsEnum)
                        {
                            type = "int";
                        }
                        else
                        {
                            switch (pi.PropertyType.Name)
                            {
                                case "String":
                                    type = "varchar(255)";
                                    break;
                                case "Int32":
                                    type = "int";
                                    break;
                                case "Int64":
                                    type = "bigint";
                                    break;
                                case "Single":
                                    type = "float";
                                    break;
                                case "Double":
                                    type = "double";
                                    break;
                                case "Decimal":
                                    type = "decimal(10,2)";
                                    break;
                                case "Boolean":
                                    type = "bit";
                                    break;
                                case "DateTime":
                                    type = "datetime";
                                    break;
                                default:
                                    type = "varchar(255)";
                                    break;
                            }
                        }

                        columnParam.Value = pi.Name;
                        cmd.CommandText = "SELECT Count(*) FROM information_schema.columns WHERE table_schema=?schemaName and table_name=?tableName and column_name=?columnName";
                        // A missing ID column is created as NOT NULL PRIMARY KEY auto_increment,
                        // which gives DBInsert a value to read through LAST_INSERT_ID().
                        if ((Int64)cmd.ExecuteScalar() == 0)
                        {
                            cmd.CommandText = "ALTER TABLE " + TableName + " ADD COLUMN " + pi.Name + " " + type;
                            if (usesID && idColumn == pi.Name)
                            {
                                cmd.CommandText += " NOT NULL PRIMARY KEY auto_increment";
                            }
                            cmd.ExecuteNonQuery();
                            changed = true;
                        }
                        else
                        {
                            cmd.CommandText = "SELECT column_type FROM information_schema.columns WHERE table_schema=?schemaName and table_name=?tableName and column_name=?columnName";
                            string typeInDB = (string)cmd.ExecuteScalar();
                            // Only the base type before "(" is compared, so a varchar(100) column
                            // counts as matching varchar(255) and is left alone.
                            if (!typeInDB.StartsWith(type.Split("(".ToCharArray())[0]))
                            {
                                // The column keeps its name and takes the mapped type; an Int64
                                // property over an int(11) column is changed to bigint.
                                cmd.CommandText = "ALTER TABLE " + TableName + " CHANGE COLUMN " + pi.Name + " " + pi.Name + " " + type;
                                try
                                {
                                    cmd.ExecuteNonQuery();
                                }
                                catch
                                {
                                    // When the conversion fails, every row's value in this column
                                    // is set to NULL and the change is run again, so the column's
                                    // old data is lost; a second failure goes to the outer catch.
                                    string origSql = cmd.CommandText;
                                    cmd.CommandText = "UPDATE " + TableName + " SET " + pi.Name + "=NULL";
                                    cmd.ExecuteNonQuery();
                                    cmd.CommandText = origSql;
                                    cmd.ExecuteNonQuery();
                                }
                                // Marked changed only on this retype path; columns whose base type
                                // already matches leave the flag untouched.
                                changed = true;
                            }
                        }
                    }
                }

                List<string> extraCols = new List<string>();
                cmd.CommandText = "SELECT column_name FROM information_schema.columns WHERE table_schema=?schemaName and table_name=?tableName";
                MySqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    // Columns with no matching property are collected first, because a connection
                    // can have only one open reader and the ALTER statements must wait until it is
                    // closed.
                    if (!props.Contains(rdr.GetString(0)))
                    {
                        extraCols.Add(rdr.GetString(0));
                    }
                }
                rdr.Close();
                foreach (string extraCol in extraCols)
                {
                    // Dropping a column discards its data; this also removes the placeholder
                    // column from a newly created table.
                    cmd.CommandText = "ALTER TABLE " + TableName + " DROP COLUMN " + extraCol;
                    cmd.ExecuteNonQuery();
                    changed = true;
                }

                // In composite-key mode any existing primary key is dropped and rebuilt from
                // pkColumns, for OrderId and LineNo giving ADD PRIMARY KEY (OrderId,LineNo). This
                // step does not set changed, so rebuilding the key alone triggers no retry.
                if (!usesID)
                {
                    cmd.CommandText = "SELECT Count(*) FROM information_schema.columns WHERE table_schema=?schemaName and table_name=?tableName and column_key='PRI'";
                    if ((Int64)cmd.ExecuteScalar() > 0)
                    {
                        cmd.CommandText = "ALTER TABLE " + TableName + " DROP PRIMARY KEY";
                        cmd.ExecuteNonQuery();
                    }

                    cmd.CommandText = string.Empty;
                    // CommandText doubles as the accumulator for the comma-separated key list
                    // before the ALTER statement is built around it.
                    foreach (string colName in pkColumns)
                    {
                        if (cmd.CommandText != string.Empty)
                            cmd.CommandText += ",";
                        cmd.CommandText += colName;
                    }
                    if (cmd.CommandText != string.Empty)
                    {
                        cmd.CommandText = "ALTER TABLE " + TableName + " ADD PRIMARY KEY (" + cmd.CommandText + ")";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the repair at that point; changed keeps whatever earlier steps
                // set, so a partly finished repair still makes the caller run its command again.
                string m = ex.Message;
            }
            finally
            {
                conn.Close();
            }
            return changed;
        }

        #endregion
    }
}
