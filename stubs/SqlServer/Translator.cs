// Part of the SQL Server stand-in that runs the project's T-SQL on SQLite: parses T-SQL batches and translates statements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A token, or a group ("(" ... ")" or CASE ... END) whose items are in Kids.</summary>
    public class Node
    {
        public const int Word = 0, Quoted = 1, Str = 2, Num = 3, Var = 4, Op = 5, Raw = 6;
        public int Kind, Pos;
        public string Text;
        public List<Node> Kids;

        public bool IsWord(string w) { return Kind == Word && Kids == null && string.Equals(Text, w, StringComparison.OrdinalIgnoreCase); }
        public bool IsOp(string o) { return Kind == Op && Text == o; }
        public bool IsParen { get { return Kids != null && Text == "("; } }
        public static Node RawText(string s) { return new Node { Kind = Raw, Text = s }; }
    }

    /// <summary>A plain statement (Items), or IF Condition Then [ELSE Else].</summary>
    public class Statement
    {
        public List<Node> Items, Condition;
        public Statement Then, Else;
        public string Keyword { get { return Items != null && Items[0].Kind == Node.Word ? Items[0].Text.ToUpperInvariant() : ""; } }
    }

    public static class Translator
    {
        static readonly HashSet<string> Starts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "CREATE", "DROP" };
        static readonly HashSet<string> NotOperand = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IS", "IN", "LIKE", "BETWEEN", "AS", "ON", "WHEN", "THEN", "ELSE", "SET",
              "BY", "HAVING", "DISTINCT", "VALUES", "EXISTS", "RETURN", "UNION", "ALL", "JOIN", "TOP" };
        static readonly string[] JoinWords = { "INNER", "LEFT", "RIGHT", "OUTER", "CROSS", "FULL" };

        public static List<Node> Tokenize(string sql)
        {
            var list = new List<Node>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                int s = i, kind = Node.Op;
                string text = null;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*') { int e = sql.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
                if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') { s = ++i; c = '\''; }
                if (c == '\'')
                {
                    for (i++; i < n; i++)
                        if (sql[i] == '\'') { if (i + 1 < n && sql[i + 1] == '\'') i++; else break; }
                    i = Math.Min(i + 1, n);
                    kind = Node.Str; text = sql.Substring(s, i - s);
                }
                else if (c == '[' || c == '"')
                {
                    // The first ] closes the name here, while SQL Server reads ]] inside brackets
                    // as one ].
                    int e = sql.IndexOf(c == '[' ? ']' : '"', i + 1);
                    if (e < 0) e = n - 1;
                    kind = Node.Quoted; text = "\"" + sql.Substring(i + 1, e - i - 1).Replace("\"", "\"\"") + "\""; i = e + 1;
                }
                else if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
                {
                    for (i++; i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '$' || sql[i] == '@' || sql[i] == '#'); i++) { }
                    text = sql.Substring(s, i - s);
                    kind = c == '@' ? Node.Var : c == '#' ? Node.Quoted : Node.Word;
                    if (c == '@') text = text.ToLowerInvariant();
                    if (c == '#') text = "\"" + text + "\"";
                }
                else if (char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(sql[i + 1]))
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    kind = Node.Num; text = sql.Substring(s, i - s);
                }
                else
                {
                    string two = i + 1 < n ? sql.Substring(i, 2) : "";
                    text = two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||" ? two : c.ToString();
                    i += text.Length;
                }
                list.Add(new Node { Kind = kind, Text = text, Pos = s });
            }
            return list;
        }

        /// <summary>Nests the tokens: parentheses and CASE ... END become groups.</summary>
        public static List<Node> Tree(List<Node> tokens)
        {
            var root = new List<Node>();
            var stack = new Stack<Node>();
            foreach (var t in tokens)
            {
                var cur = stack.Count > 0 ? stack.Peek().Kids : root;
                if (t.IsOp("(") || t.IsWord("CASE"))
                {
                    var g = new Node { Kind = t.Kind, Text = t.Text, Pos = t.Pos, Kids = new List<Node>() };
                    cur.Add(g);
                    stack.Push(g);
                }
                else if (stack.Count > 0 && (t.IsOp(")") && stack.Peek().IsParen || t.IsWord("END") && !stack.Peek().IsParen))
                    stack.Pop();
                else
                    cur.Add(t);
            }
            if (stack.Count > 0)
                throw new SqlErrorException(102, "Incorrect syntax: '" + stack.Peek().Text + "' is not closed.");
            return root;
        }

        public static string Render(List<Node> l)
        {
            var sb = new StringBuilder();
            Node prev = null;
            foreach (var x in l)
            {
                if (prev != null && !x.IsOp(".") && !x.IsOp(",") && !prev.IsOp(".") && !(x.IsParen && prev.Kids == null && (prev.Kind == Node.Word || prev.Kind == Node.Quoted)))
                    sb.Append(' ');
                sb.Append(x.Kids == null ? x.Text : x.IsParen ? "(" + Render(x.Kids) + ")" : "CASE " + Render(x.Kids) + " END");
                prev = x;
            }
            return sb.ToString();
        }

        public static List<List<Node>> Split(List<Node> l)
        {
            var r = new List<List<Node>> { new List<Node>() };
            foreach (var x in l)
                if (x.IsOp(",")) r.Add(new List<Node>());
                else r[r.Count - 1].Add(x);
            return r;
        }

        /// <summary>The batch's statements; they need no semicolons between them.</summary>
        public static List<Statement> Parse(string sql)
        {
            var items = Tree(Tokenize(sql));
            var list = new List<Statement>();
            for (int i = 0; i < items.Count; )
                if (items[i].IsOp(";")) i++;
                else list.Add(ParseOne(items, ref i));
            return list;
        }

        static Statement ParseOne(List<Node> items, ref int i)
        {
            if (i >= items.Count)
                throw new SqlErrorException(102, "Incorrect syntax near the end of the batch.");
            var st = new Statement();
            int start = i++;
            if (items[start].IsWord("IF"))
            {
                while (i < items.Count && !IsStart(items, i, start + 1)) i++;
                st.Condition = items.GetRange(start + 1, i - start - 1);
                st.Then = ParseOne(items, ref i);
                if (i < items.Count && items[i].IsWord("ELSE"))
                {
                    i++;
                    st.Else = ParseOne(items, ref i);
                }
                return st;
            }
            while (i < items.Count && !items[i].IsOp(";") && !items[i].IsWord("ELSE") && !IsStart(items, i, start)) i++;
            st.Items = items.GetRange(start, i - start);
            return st;
        }

        // SELECT after UNION or inside INSERT ... SELECT, and the SET of an UPDATE, continue the statement.
        static bool IsStart(List<Node> items, int i, int start)
        {
            var x = items[i];
            if (x.Kind != Node.Word || x.Kids != null || !Starts.Contains(x.Text))
                return false;
            var seen = items.Skip(start).Take(i - start).ToList();
            string first = seen.Count > 0 ? seen[0].Text.ToUpperInvariant() : "";
            if (x.IsWord("SELECT") && i > start && new[] { "UNION", "ALL", "EXCEPT", "INTERSECT" }.Any(w => items[i - 1].IsWord(w)))
                return false;
            if (x.IsWord("SELECT") && first == "INSERT" && !seen.Any(y => y.IsWord("SELECT") || y.IsWord("VALUES")))
                return false;
            return !(x.IsWord("SET") && first == "UPDATE" && !seen.Any(y => y.IsWord("SET")));
        }

        public static IEnumerable<string> Vars(string sql)
        {
            return Tokenize(sql).Where(t => t.Kind == Node.Var).Select(t => t.Text).Distinct();
        }

        /// <summary>The SQLite text of a statement or an expression.</summary>
        public static string Translate(List<Node> items)
        {
            var l = Transform(items);
            if (l.Count == 0)
                return "";
            if (l.Count > 3 && l[0].IsWord("CREATE") && l[1].IsWord("TABLE"))
                return CreateTable(l);
            return Render(l[0].IsWord("UPDATE") ? UpdateFrom(l) : l);
        }

        static List<Node> Transform(List<Node> src)
        {
            var l = new List<Node>();
            for (int i = 0; i < src.Count; i++)
            {
                var x = src[i];
                if ((x.IsWord("dbo") || x.Text == "\"dbo\"") && i + 1 < src.Count && src[i + 1].IsOp(".") ||
                    x.IsWord("COLLATE") && i + 1 < src.Count && src[i + 1].IsWord("DATABASE_DEFAULT"))
                {
                    i++;
                    continue;
                }
                l.Add(x.Kids == null ? x : new Node { Kind = x.Kind, Text = x.Text, Pos = x.Pos, Kids = Transform(x.Kids) });
            }
            for (int i = 0; i + 1 < l.Count; i++)
            {
                if (l[i].Kind != Node.Word || l[i].Kids != null || !l[i + 1].IsParen)
                    continue;
                var k = l[i + 1].Kids;
                var a = Split(k);
                string r = null, f = l[i].Text.ToUpperInvariant();
                int n = 2;
                switch (f)
                {
                    case "GETUTCDATE": r = "strftime('%Y-%m-%d %H:%M:%f','now')"; break;
                    case "SCOPE_IDENTITY": r = "last_insert_rowid()"; break;
                    case "ISNULL": r = "ifnull(" + Render(k) + ")"; break;
                    case "SUBSTRING": r = "substr(" + Render(k) + ")"; break;
                    // length() counts characters, trailing spaces included, while in SQL Server
                    // LEN ignores trailing spaces and DATALENGTH counts bytes.
                    case "LEN": case "DATALENGTH": r = "length(" + Render(k) + ")"; break;
                    // A third, start-position argument is dropped here, unlike SQL Server, which
                    // begins the search there.
                    case "CHARINDEX": r = "instr(" + Render(a[1]) + ", " + Render(a[0]) + ")"; break;
                    case "DATEADD": case "DATEPART":
                        r = "tsql_" + f.ToLowerInvariant() + "('" + Render(a[0]).ToLowerInvariant() + "', " + string.Join(", ", a.Skip(1).Select(Render)) + ")";
                        break;
                    // The style argument is ignored here, while SQL Server uses it to choose the
                    // date or number format.
                    case "CONVERT": r = Cast(Render(a[1]), Render(a[0])); break;
                    case "CAST":
                        int at = k.FindLastIndex(y => y.IsWord("AS"));
                        r = Cast(Render(k.GetRange(0, at)), Render(k.GetRange(at + 1, k.Count - at - 1)));
                        break;
                    case "STRING_AGG":
                        if (i + 4 < l.Count && l[i + 2].IsWord("WITHIN") && l[i + 4].IsParen)
                        {
                            var order = l[i + 4].Kids;
                            r = "tsql_string_agg(" + Render(a[0]) + ", " + Render(a[1]) + ", " + Render(order.GetRange(2, order.Count - 2)) + ")";
                            n = 5;
                        }
                        break;
                }
                if (r == null)
                    continue;
                l[i] = Node.RawText(r);
                l.RemoveRange(i + 1, n - 1);
            }
            for (int i = 1; i + 1 < l.Count; i++)
                if (l[i].IsWord("TOP") && (l[i - 1].IsWord("SELECT") || l[i - 1].IsWord("DISTINCT")))
                {
                    l.Add(Node.RawText("LIMIT " + Render(l.GetRange(i + 1, 1))));
                    l.RemoveRange(i, 2);
                }
            Concatenation(l);
            return l;
        }

        static string Cast(string expr, string type)
        {
            switch (new string(type.Trim('"').TakeWhile(char.IsLetter).ToArray()).ToLowerInvariant())
            {
                // SQLite converts loosely, so CAST(5 AS bit) gives 5 and CAST('1.9' AS int) gives
                // 1 here, while SQL Server gives 1 and an error.
                case "int": case "bigint": case "smallint": case "tinyint": case "bit": return "CAST(" + expr + " AS INTEGER)";
                case "nvarchar": case "varchar": case "nchar": case "char": return "CAST(" + expr + " AS TEXT)";
                case "float": case "real": return "CAST(" + expr + " AS REAL)";
                case "date": return "(substr(" + expr + ", 1, 10) || ' 00:00:00.000')";
                default: return "(" + expr + ")";
            }
        }

        /// <summary>a + b becomes tsql_add(a, b), which concatenates text and adds numbers; - stays.</summary>
        static void Concatenation(List<Node> l)
        {
            for (int i = 0; i < l.Count; )
            {
                int e = Term(l, i);
                if (e < 0)
                {
                    i++;
                    continue;
                }
                var ends = new List<int> { e };
                while (e < l.Count && (l[e].IsOp("+") || l[e].IsOp("-") || l[e].IsOp("||")))
                {
                    int e2 = Term(l, e + 1);
                    if (e2 < 0)
                        break;
                    ends.Add(e = e2);
                }
                if (!ends.Take(ends.Count - 1).Any(k => l[k].IsOp("+")))
                {
                    i = e;
                    continue;
                }
                string acc = Render(l.GetRange(i, ends[0] - i));
                for (int k = 1; k < ends.Count; k++)
                {
                    string op = l[ends[k - 1]].Text, right = Render(l.GetRange(ends[k - 1] + 1, ends[k] - ends[k - 1] - 1));
                    acc = op == "+" ? "tsql_add(" + acc + ", " + right + ")" : acc + " " + op + " " + right;
                }
                l.RemoveRange(i, e - i);
                l.Insert(i, Node.RawText(acc));
                i++;
            }
        }

        static int Term(List<Node> l, int i)
        {
            while (i < l.Count && (l[i].IsOp("-") || l[i].IsOp("+") || l[i].IsOp("~"))) i++;
            int e = Primary(l, i);
            while (e > 0 && e < l.Count && (l[e].IsOp("*") || l[e].IsOp("/") || l[e].IsOp("%")))
            {
                int e2 = Primary(l, e + 1);
                if (e2 < 0)
                    break;
                e = e2;
            }
            return e;
        }

        static int Primary(List<Node> l, int i)
        {
            if (i >= l.Count)
                return -1;
            var x = l[i];
            if (x.Kids != null || x.Kind == Node.Str || x.Kind == Node.Num || x.Kind == Node.Var || x.Kind == Node.Raw)
                return i + 1;
            if (x.Kind != Node.Word && x.Kind != Node.Quoted || x.Kind == Node.Word && NotOperand.Contains(x.Text))
                return -1;
            for (i++; i + 1 < l.Count && l[i].IsOp("."); i += 2) { }
            return i < l.Count && l[i].IsParen ? i + 1 : i;
        }

        /// <summary>CREATE TABLE with T-SQL types kept as declared types; IDENTITY becomes INTEGER PRIMARY KEY AUTOINCREMENT, #names are temp tables.</summary>
        static string CreateTable(List<Node> l)
        {
            string name = l[2].Text;
            var defs = Split(l[3].Kids).Select(d =>
            {
                if (d[0].IsWord("PRIMARY") || d[0].IsWord("CONSTRAINT") || d[0].IsWord("UNIQUE"))
                    return Render(d);
                if (d.Any(x => x.IsWord("IDENTITY")))
                    return d[0].Text + " INTEGER PRIMARY KEY AUTOINCREMENT";
                string type = d[1].Text.Trim('"');
                int k = 2;
                if (k < d.Count && d[k].IsParen)
                    type += Render(d.GetRange(k++, 1));
                bool text = new[] { "nvarchar", "varchar", "nchar", "char", "ntext", "text" }.Any(t => type.StartsWith(t, StringComparison.OrdinalIgnoreCase));
                return d[0].Text + " " + type + (text ? " COLLATE NOCASE " : " ") + Render(d.GetRange(k, d.Count - k));
            });
            return "CREATE " + (name.StartsWith("\"#") ? "TEMP " : "") + "TABLE " + name + " (" + string.Join(", ", defs) + ")";
        }

        /// <summary>UPDATE t SET ... FROM t [alias] JOIN x ON c ... WHERE w -> UPDATE t AS alias SET ... FROM x ... WHERE (c) AND (w).</summary>
        static List<Node> UpdateFrom(List<Node> l)
        {
            int set = l.FindIndex(x => x.IsWord("SET"));
            int from = set < 0 ? -1 : l.FindIndex(set, x => x.IsWord("FROM"));
            if (from < 0)
                return l;
            int where = l.FindIndex(from, x => x.IsWord("WHERE"));
            if (where < 0)
                where = l.Count;
            string target = Render(l.GetRange(1, set - 1));
            var f = l.GetRange(from + 1, where - from - 1);
            int j = f.FindIndex(x => x.IsWord("JOIN")), firstEnd = j;
            while (firstEnd > 0 && JoinWords.Any(w => f[firstEnd - 1].IsWord(w))) firstEnd--;
            if (j < 0 || !string.Equals(f[0].Text, target, StringComparison.OrdinalIgnoreCase))
                return l;
            string alias = firstEnd > 1 ? " AS " + f[firstEnd - 1].Text : "";
            int on = f.FindIndex(j, x => x.IsWord("ON"));
            int condEnd = f.FindIndex(on, x => x.IsWord("JOIN"));
            if (condEnd < 0)
                condEnd = f.Count;
            while (condEnd > on + 1 && JoinWords.Any(w => f[condEnd - 1].IsWord(w))) condEnd--;
            string sql = "UPDATE " + target + alias + " " + Render(l.GetRange(set, from - set)) + " FROM " + Render(f.GetRange(j + 1, on - j - 1)) + " " +
                Render(f.GetRange(condEnd, f.Count - condEnd)) + " WHERE (" + Render(f.GetRange(on + 1, condEnd - on - 1)) + ")" +
                (where < l.Count ? " AND (" + Render(l.GetRange(where + 1, l.Count - where - 1)) + ")" : "");
            return new List<Node> { Node.RawText(sql) };
        }

        public static bool IsRoutine(string sql)
        {
            var t = Tokenize(sql);
            return t.Count > 2 && t[0].IsWord("CREATE") && (t[1].IsWord("FUNCTION") || t[1].IsWord("PROCEDURE") || t[1].IsWord("PROC"));
        }

        /// <summary>CREATE FUNCTION f(@p type) RETURNS type AS BEGIN RETURN (expr) END: body is the SQLite "SELECT expr".
        /// CREATE PROCEDURE p [@p type, ...] AS statements: body is the T-SQL after AS.</summary>
        public static void Routine(string sql, out bool function, out string name, out string parms, out string body)
        {
            var l = Tree(Tokenize(sql));
            int i = l[3].IsOp(".") ? 4 : 2;
            function = l[1].IsWord("FUNCTION");
            name = l[i].Text.Trim('"');
            int end = l.FindIndex(i, x => x.IsWord("RETURNS") || x.IsWord("AS"));
            parms = string.Join(",", Flatten(l.GetRange(i + 1, end - i - 1)).Where(x => x.Kind == Node.Var).Select(x => x.Text));
            if (!function)
            {
                body = sql.Substring(l[l.FindIndex(end, x => x.IsWord("AS")) + 1].Pos);
                return;
            }
            int ret = l.FindIndex(x => x.IsWord("RETURN")), last = l.FindLastIndex(x => x.IsWord("END"));
            body = Translate(new[] { new Node { Kind = Node.Word, Text = "SELECT" } }.Concat(l.GetRange(ret + 1, last - ret - 1)).ToList());
        }

        static IEnumerable<Node> Flatten(IEnumerable<Node> l)
        {
            return l.SelectMany(x => x.Kids == null ? new[] { x } : Flatten(x.Kids));
        }
    }
}
