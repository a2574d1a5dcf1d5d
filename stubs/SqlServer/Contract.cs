// Part of the SQL Server stand-in (see Program.cs): the values that pass between the TDS layer and the SQLite engine.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>A parameter of a batch or procedure call; TypeName is the SQL Server type (int, bigint, bit, float, datetime, nvarchar, varbinary, ...).</summary>
    public class Parameter
    {
        public string Name;
        public string TypeName;
        public object Value;
        public bool IsOutput;
    }

    public class Column
    {
        public string Name;
        public string TypeName;
    }

    /// <summary>What one statement gave: rows (Columns set) and/or a row count (-1 when it has none).</summary>
    public class StatementResult
    {
        public List<Column> Columns;
        public List<object[]> Rows;
        public int RowCount = -1;
    }

    /// <summary>An error the client sees as SqlException.</summary>
    public class SqlErrorException : Exception
    {
        public int Number;
        public SqlErrorException(int number, string message, Exception inner = null) : base(message, inner) { Number = number; }
    }
}
