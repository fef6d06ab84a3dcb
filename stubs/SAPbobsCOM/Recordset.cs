// Stand-in for SAP Business One's DI API recordset. It runs no T-SQL (SQL Server cannot be
// had here): a query is answered with the rows of the company table that its last FROM
// names, and with no rows where the company holds no such table.
using System;
using System.Data;
using System.Text.RegularExpressions;

namespace SAPbobsCOM
{
    public class Recordset
    {
        private readonly Company company;
        private DataRow[] rows = new DataRow[0];
        private int position;

        internal Recordset(Company company)
        {
            this.company = company;
            this.Fields = new Fields(this);
        }

        public Fields Fields { get; private set; }

        public int RecordCount
        {
            get
            {
                return this.rows.Length;
            }
        }

        public bool EoF
        {
            get
            {
                return this.position >= this.rows.Length;
            }
        }

        internal DataRow Current
        {
            get
            {
                return this.rows[this.position];
            }
        }

        public void DoQuery(string QueryString)
        {
            MatchCollection froms = Regex.Matches(QueryString, @"\bfrom\s+\[?([#\w]+)", RegexOptions.IgnoreCase);
            DataTable table = this.company.Data.Tables[froms[froms.Count - 1].Groups[1].Value];
            this.rows = table == null ? new DataRow[0] : table.Select();
            this.position = 0;
        }

        public void MoveNext()
        {
            this.position++;
        }
    }

    public class Fields
    {
        private readonly Recordset recordset;

        internal Fields(Recordset recordset)
        {
            this.recordset = recordset;
        }

        public Field Item(object Index)
        {
            DataRow row = this.recordset.Current;
            object value = Index is int ? row[(int)Index] : row[(string)Index];
            return new Field(value == DBNull.Value ? null : value);
        }
    }

    public class Field
    {
        internal Field(object value)
        {
            this.Value = value;
        }

        public object Value { get; private set; }
    }
}
