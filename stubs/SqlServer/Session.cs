// Part of the SQL Server stand-in that runs the project's T-SQL on SQLite: the database file and one client session on it.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public static class Database
    {
        /// <summary>Creates the SQLite file from Schema.sql (batches separated by GO lines) when it does not exist.</summary>
        public static void EnsureCreated(string dbPath, string schemaPath)
        {
            if (File.Exists(dbPath))
                return;
            try
            {
                using (var s = new Session(dbPath))
                {
                    s.Execute("CREATE TABLE _routine (name nvarchar(128) PRIMARY KEY, function bit, params nvarchar(4000), body nvarchar(4000))", null);
                    foreach (string batch in Regex.Split(File.ReadAllText(schemaPath), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                        if (batch.Trim().Length > 0)
                            s.Execute(batch, null);
                }
            }
            catch
            {
                foreach (string f in new[] { dbPath, dbPath + "-wal", dbPath + "-shm" })
                    File.Delete(f);
                throw;
            }
        }
    }

    public class Session : IDisposable
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex DateForm = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");
        readonly SQLiteConnection _con;
        Exception _callbackError;

        public Session(string dbPath)
        {
            _con = new SQLiteConnection("Data Source=" + dbPath + ";Pooling=False");
            _con.Open();
            Run("PRAGMA journal_mode=WAL");
            Run("PRAGMA busy_timeout=30000");
            Bind("tsql_add", 2, Add);
            Bind("lower", 1, a => a[0] is string ? ((string)a[0]).ToLowerInvariant() : a[0]);
            Bind("tsql_dateadd", 3, a => a[1] is DBNull || a[2] is DBNull ? (object)DBNull.Value : Format(DateAdd((string)a[0], (int)Convert.ToDouble(a[1], Inv), ToDate(a[2]))));
            Bind("tsql_datepart", 2, a => a[1] is DBNull ? (object)DBNull.Value : (long)DatePart((string)a[0], ToDate(a[1])));
            _con.BindFunction(new SQLiteFunctionAttribute("tsql_string_agg", 3, FunctionType.Aggregate), new StringAgg());
            if (Query("SELECT name FROM sqlite_master WHERE name = '_routine'", null, true).Rows.Count > 0)
                foreach (var r in Query("SELECT name, params, body FROM _routine WHERE function = 1", null, true).Rows)
                    Register((string)r[0], (string)r[1], (string)r[2]);
        }

        /// <summary>Runs a T-SQL batch; variables and parameters share one scope; output parameters get their Value set.</summary>
        public List<StatementResult> Execute(string sql, IList<Parameter> parameters)
        {
            parameters = parameters ?? new List<Parameter>();
            _callbackError = null;
            var vars = new Dictionary<string, object>();
            foreach (var p in parameters)
                vars["@" + p.Name.TrimStart('@').ToLowerInvariant()] = ToDb(p.Value);
            var results = new List<StatementResult>();
            Guard(() =>
            {
                if (Translator.IsRoutine(sql))
                    DefineRoutine(sql);
                else
                    foreach (var st in Translator.Parse(sql))
                        Run(st, vars, results);
                foreach (var p in parameters.Where(p => p.IsOutput))
                    p.Value = ToNet(vars["@" + p.Name.TrimStart('@').ToLowerInvariant()], p.TypeName);
            });
            return results;
        }

        public List<StatementResult> ExecuteProcedure(string name, IList<Parameter> parameters)
        {
            string bare = Regex.Replace(name, @"^\s*(\[?dbo\]?\.)?\[?|\]?\s*$", "");
            List<object[]> found = null;
            Guard(() => found = Query("SELECT body FROM _routine WHERE function = 0 AND name = @n COLLATE NOCASE", new Dictionary<string, object> { { "@n", bare } }, true).Rows);
            if (found.Count == 0)
                throw new SqlErrorException(2812, "Could not find stored procedure '" + name + "'.");
            return Execute((string)found[0][0], parameters);
        }

        public void BeginTransaction() { Guard(() => Run("BEGIN IMMEDIATE")); }
        public void Commit() { Guard(() => Run("COMMIT")); }
        public void Rollback() { if (InTransaction) Guard(() => Run("ROLLBACK")); }
        public bool InTransaction { get { return !_con.AutoCommit; } }

        /// <summary>A pooled connection reused: roll back an open transaction, drop this session's temp tables.</summary>
        public void Reset()
        {
            Rollback();
            foreach (var r in Query("SELECT name FROM sqlite_temp_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'", null, true).Rows)
                Run("DROP TABLE temp.\"" + ((string)r[0]).Replace("\"", "\"\"") + "\"");
        }

        public void Dispose() { _con.Dispose(); }

        void Run(Statement st, Dictionary<string, object> vars, List<StatementResult> results)
        {
            if (st == null)
                return;
            if (st.Items == null)
            {
                object c = Scalar("SELECT CASE WHEN " + Translator.Translate(st.Condition) + " THEN 1 ELSE 0 END", vars);
                Run(Convert.ToInt64(c) == 1 ? st.Then : st.Else, vars, results);
                return;
            }
            var l = st.Items;
            bool assign = l.Count > 2 && l[1].Kind == Node.Var && l[2].IsOp("=");
            if (st.Keyword == "DECLARE")
            {
                foreach (var d in Translator.Split(l.GetRange(1, l.Count - 1)))
                {
                    int eq = d.FindIndex(x => x.IsOp("="));
                    vars[d[0].Text] = eq < 0 ? DBNull.Value : Scalar("SELECT " + Translator.Translate(d.GetRange(eq + 1, d.Count - eq - 1)), vars);
                }
            }
            else if (st.Keyword == "SET")
            {
                if (assign)
                    vars[l[1].Text] = Scalar("SELECT " + Translator.Translate(l.GetRange(3, l.Count - 3)), vars);
            }
            else if (st.Keyword == "SELECT" && assign)
            {
                int from = l.FindIndex(x => x.IsWord("FROM"));
                if (from < 0)
                    from = l.Count;
                var items = Translator.Split(l.GetRange(1, from - 1));
                var rows = Query("SELECT " + string.Join(", ", items.Select(a => Translator.Translate(a.GetRange(2, a.Count - 2)))) + " " +
                    Translator.Translate(l.GetRange(from, l.Count - from)), vars, true).Rows;
                for (int k = 0; k < items.Count && rows.Count > 0; k++)
                    vars[items[k][0].Text] = rows[rows.Count - 1][k];
            }
            else
                results.Add(Query(Translator.Translate(l), vars, false));
        }

        void DefineRoutine(string sql)
        {
            bool function;
            string name, parms, body;
            Translator.Routine(sql, out function, out name, out parms, out body);
            Query("INSERT OR REPLACE INTO _routine VALUES (@n, @f, @p, @b)", new Dictionary<string, object> { { "@n", name }, { "@f", function ? 1 : 0 }, { "@p", parms }, { "@b", body } }, true);
            if (function)
                Register(name, parms, body);
        }

        /// <summary>A scalar function of the schema: evaluates its SELECT on this connection with its parameters bound.</summary>
        void Register(string name, string parms, string body)
        {
            var names = parms.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            Bind(name, names.Length, a =>
            {
                var vars = new Dictionary<string, object>();
                for (int k = 0; k < names.Length; k++)
                    vars[names[k]] = a[k];
                return Scalar(body, vars);
            });
        }

        void Bind(string name, int args, Func<object[], object> f)
        {
            // System.Data.SQLite swallows a callback's exception (the call gives NULL): keep it for Query to throw.
            _con.BindFunction(new SQLiteFunctionAttribute(name, args, FunctionType.Scalar), new Fn(a =>
            {
                try
                {
                    return f(a);
                }
                catch (Exception e)
                {
                    _callbackError = _callbackError ?? e;
                    return DBNull.Value;
                }
            }));
        }

        void Run(string sql) { Query(sql, null, true); }

        object Scalar(string sql, Dictionary<string, object> vars)
        {
            var rows = Query(sql, vars, true).Rows;
            return rows.Count > 0 ? rows[0][0] : DBNull.Value;
        }

        /// <summary>Runs one SQLite statement; raw keeps SQLite's values, else columns get SQL Server types and .NET values.</summary>
        StatementResult Query(string sql, Dictionary<string, object> vars, bool raw)
        {
            using (var cmd = new SQLiteCommand(sql, _con))
            {
                foreach (string v in Translator.Vars(sql))
                {
                    object val;
                    if (vars == null || !vars.TryGetValue(v, out val))
                        throw new SqlErrorException(137, "Must declare the scalar variable \"" + v + "\".");
                    cmd.Parameters.AddWithValue(v, val);
                }
                var res = new StatementResult();
                using (var r = cmd.ExecuteReader())
                {
                    int n = r.FieldCount;
                    if (n > 0)
                    {
                        res.Columns = Enumerable.Range(0, n).Select(i => new Column { Name = r.GetName(i), TypeName = r.GetDataTypeName(i) }).ToList();
                        res.Rows = new List<object[]>();
                        while (r.Read())
                            res.Rows.Add(Enumerable.Range(0, n).Select(i => Value(r, i)).ToArray());
                        res.RowCount = res.Rows.Count;
                    }
                    else if (Regex.IsMatch(sql, @"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase))
                        res.RowCount = r.RecordsAffected;
                }
                var error = _callbackError;
                _callbackError = null;
                if (error != null)
                    throw error;
                if (!raw && res.Columns != null)
                    for (int i = 0; i < res.Columns.Count; i++)
                    {
                        string t = SqlType(res.Columns[i].TypeName) ?? Infer(res.Rows.Select(row => row[i]).Where(x => !(x is DBNull)).ToList());
                        res.Columns[i].TypeName = t;
                        foreach (var row in res.Rows)
                            row[i] = ToNet(row[i], t);
                    }
                return res;
            }
        }

        static object Value(SQLiteDataReader r, int i)
        {
            switch (r.GetFieldAffinity(i))
            {
                case TypeAffinity.Int64: return r.GetInt64(i);
                case TypeAffinity.Double: return r.GetDouble(i);
                case TypeAffinity.Text: return r.GetString(i);
                case TypeAffinity.Blob:
                    var b = new byte[r.GetBytes(i, 0, null, 0, 0)];
                    r.GetBytes(i, 0, b, 0, b.Length);
                    return b;
                default: return DBNull.Value;
            }
        }

        /// <summary>The SQL Server type of a declared type (T-SQL names kept by the translator; INTEGER is an identity), or null.</summary>
        static string SqlType(string decl)
        {
            switch (new string((decl ?? "").TakeWhile(char.IsLetter).ToArray()).ToLowerInvariant())
            {
                case "int": case "integer": case "smallint": case "tinyint": return "int";
                case "bigint": return "bigint";
                case "bit": return "bit";
                case "float": case "real": return "float";
                case "datetime": case "date": case "smalldatetime": return "datetime";
                case "nvarchar": case "varchar": case "nchar": case "char": case "ntext": case "text": return "nvarchar";
                case "varbinary": case "binary": case "image": return "varbinary";
                default: return null;
            }
        }

        /// <summary>
        /// A column without a recognised declared type takes its type from its values here, for
        /// example all longs within int range give int. SQL Server types it from the expression,
        /// even when there are no rows.
        /// </summary>
        static string Infer(List<object> v)
        {
            if (v.Count > 0 && v.All(x => x is long))
                return v.All(x => (long)x >= int.MinValue && (long)x <= int.MaxValue) ? "int" : "bigint";
            if (v.Count > 0 && v.All(x => x is long || x is double))
                return "float";
            if (v.Count > 0 && v.All(x => x is byte[]))
                return "varbinary";
            return v.Count > 0 && v.All(x => x is string && DateForm.IsMatch((string)x)) ? "datetime" : "nvarchar";
        }

        static object ToNet(object v, string type)
        {
            if (v == null || v is DBNull)
                return DBNull.Value;
            switch (SqlType(type))
            {
                case "int": return Convert.ToInt32(v, Inv);
                case "bigint": return Convert.ToInt64(v, Inv);
                case "bit": return Convert.ToInt64(v, Inv) != 0;
                case "float": return Convert.ToDouble(v, Inv);
                case "datetime": return ToDate(v);
                case "varbinary": return v as byte[] ?? Encoding.UTF8.GetBytes(Text(v));
                default: return Text(v);
            }
        }

        static object ToDb(object v)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            if (v is DateTime) return Format((DateTime)v);
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is decimal || v is float) return Convert.ToDouble(v, Inv);
            if (v is int || v is short || v is byte) return Convert.ToInt64(v, Inv);
            if (v is Guid) return v.ToString();
            return v;
        }

        static string Text(object v) { return v as string ?? (v is double ? ((double)v).ToString("R", Inv) : Convert.ToString(v, Inv)); }
        static string Format(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv); }
        static DateTime ToDate(object v) { return v is DateTime ? (DateTime)v : DateTime.Parse(Text(v), Inv); }

        static object Add(object[] a)
        {
            if (a[0] is DBNull || a[1] is DBNull)
                return DBNull.Value;
            // Text with a number concatenates here, so '1' + 1 gives '11'. SQL Server converts the
            // text to the number's type and gives 2, or fails with 245.
            if (a[0] is string || a[1] is string)
                return Text(a[0]) + Text(a[1]);
            if (a[0] is long && a[1] is long)
                return (long)a[0] + (long)a[1];
            return Convert.ToDouble(a[0], Inv) + Convert.ToDouble(a[1], Inv);
        }

        /// <summary>
        /// Quarter throws 155 here, unlike SQL Server's DATEADD, which accepts it.
        /// </summary>
        static DateTime DateAdd(string unit, int n, DateTime d)
        {
            switch (unit)
            {
                case "year": case "yy": case "yyyy": return d.AddYears(n);
                case "month": case "mm": case "m": return d.AddMonths(n);
                case "week": case "wk": case "ww": return d.AddDays(7 * n);
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": return d.AddDays(n);
                case "hour": case "hh": return d.AddHours(n);
                case "minute": case "mi": case "n": return d.AddMinutes(n);
                case "second": case "ss": case "s": return d.AddSeconds(n);
                case "millisecond": case "ms": return d.AddMilliseconds(n);
                default: throw new SqlErrorException(155, "'" + unit + "' is not a recognized dateadd option.");
            }
        }

        /// <summary>
        /// Week, dayofyear, weekday and quarter throw 155 here, unlike SQL Server's DATEPART, which
        /// returns them.
        /// </summary>
        static int DatePart(string unit, DateTime d)
        {
            switch (unit)
            {
                case "year": case "yy": case "yyyy": return d.Year;
                case "month": case "mm": case "m": return d.Month;
                case "day": case "dd": case "d": return d.Day;
                case "hour": case "hh": return d.Hour;
                case "minute": case "mi": case "n": return d.Minute;
                case "second": case "ss": case "s": return d.Second;
                case "millisecond": case "ms": return d.Millisecond;
                default: throw new SqlErrorException(155, "'" + unit + "' is not a recognized datepart option.");
            }
        }

        static void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (SqlErrorException)
            {
                throw;
            }
            catch (SQLiteException e)
            {
                string m = e.Message.Split('\n').Last().Trim();
                // The message text stays SQLite's, with a SQL Server number picked by substring.
                // SQL Server's own texts differ, for example "Invalid object name" for 208.
                int number = m.Contains("no such table") ? 208 : m.Contains("no such column") ? 207 : m.Contains("UNIQUE constraint") ? 2627 :
                    m.Contains("NOT NULL constraint") ? 515 : m.Contains("syntax error") ? 102 : m.Contains("no such function") ? 195 :
                    m.Contains("locked") || m.Contains("busy") ? 1222 : 50000;
                throw new SqlErrorException(number, m, e);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw new SqlErrorException(245, "Conversion failed: " + e.Message, e);
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is NullReferenceException)
            {
                throw new SqlErrorException(102, "Incorrect syntax: " + e.Message, e);
            }
        }

        class Fn : SQLiteFunction
        {
            readonly Func<object[], object> _f;
            public Fn(Func<object[], object> f) { _f = f; }
            public override object Invoke(object[] args) { return _f(args); }
        }

        /// <summary>STRING_AGG(expr, separator) WITHIN GROUP (ORDER BY key): SQLite 3.40's group_concat has no ORDER BY.</summary>
        class StringAgg : SQLiteFunction
        {
            public override void Step(object[] args, int stepNumber, ref object contextData)
            {
                var l = (List<object[]>)(contextData ?? (contextData = new List<object[]>()));
                if (!(args[0] is DBNull))
                    l.Add((object[])args.Clone());
            }

            public override object Final(object contextData)
            {
                var l = contextData as List<object[]>;
                if (l == null || l.Count == 0)
                    return DBNull.Value;
                return string.Join(Text(l[0][1]), l.OrderBy(x => x[2] as IComparable).Select(x => Text(x[0])));
            }
        }
    }
}
