/*
 * Gives a MySQL-backed record typed properties, each getter and setter passing through to the base
 * class's GetProperty and SetProperty with a default of that property's type. The lookup methods
 * forward to the base class's generic finders with Item as the type argument.
 */
using renneTo;
using MySql.Data.MySqlClient;
using System.Collections.Generic;

    public class Item: MySqlObject
    {
        public Item()
        {
            // Marks ID as the identifier property in the base class; doing it in the constructor
            // means every instance has it registered before any property or lookup call.
            this.RegisterIDProperty("ID");
        }

        public int ID
        {
            get { return (int)GetProperty(0); }
            set { SetProperty(value); }
        }

        public string Kind
        {
            get { return (string)GetProperty(""); }
            set { SetProperty(value); }
        }
        
        public string Name
        {
            get { return (string)GetProperty(""); }
            set { SetProperty(value); }
        }

        public int Months2
        {
            get { return (int)GetProperty(0); }
            set { SetProperty(value); }

        }
        public decimal Amount2
        {
            // The default is 0m rather than 0 because a boxed int cannot be unboxed by a decimal
            // cast and would throw InvalidCastException.
            get { return (decimal)GetProperty(0m); }
            set { SetProperty(value); }
        }

        public int Months3
        {
            get { return (int)GetProperty(0); }
            set { SetProperty(value); }

        }
        public decimal Amount3
        {
            get { return (decimal)GetProperty(0m); }
            set { SetProperty(value); }
        }

        public int Sequence
        {
            get { return (int)GetProperty(0); }
            set { SetProperty(value); }
        }

        public bool Current
        {
            // Unlike the other properties, the default passed here is true rather than the type's
            // zero value.
            get { return (bool)GetProperty(true); }
            set { SetProperty(value); }
        }

        /// <summary>
        /// Supplies Item as the type argument so callers need not give it.
        /// </summary>
        public Item DBFind(int ID)
        {
            return base.DBFind<Item>(ID);
        }

        public Item[] DBFind(string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
        {
            return base.DBFind<Item>(whereClause, orderByClause, sqlParams);
        }

        /// <summary>
        /// Takes the same arguments as the array overload and differs only in returning a List.
        /// </summary>
        public List<Item> DBFindList(string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
        {
            return base.DBFindList<Item>(whereClause, orderByClause, sqlParams);
        }
    }
