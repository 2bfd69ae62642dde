// Stand-in for SQL Server for local runs and tests, not the real product: turns T-SQL queries and
// expressions (ScriptDom trees) into SQLite SQL and works out the SQL Server type of each result.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>A table, temp table, sys view or derived table visible in a FROM clause.</summary>
internal sealed class Source
{
    public string Alias;                 // null in CHECK constraints and index filters: bare column names
    public TableInfo Table;              // null for derived tables
    public List<ColumnInfo> Columns;
}

internal sealed class Scope
{
    public readonly Scope Parent;
    public readonly List<Source> Sources = new();
    public Scope(Scope parent) { Parent = parent; }
}

internal sealed class OutCol
{
    public string Name, Alias;           // Alias: the name used in the SQLite text
    public SqlType Type;
}

internal sealed class Translator
{
    private readonly Session _s;
    public readonly List<(string Name, object Value)> Params = new();
    public HashSet<string> Live;         // variables read per row through ss_getvar (SELECT @v = @v + ...)
    public bool ConstantOnly;            // DEFAULT and CHECK text: no bound parameters

    /// <summary>
    /// Local time as millisecond text, so the value has no finer precision than milliseconds.
    /// </summary>
    public const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
    public Translator(Session s) { _s = s; }

    private static SqlErrorException Err(int n, string m) => new(n, m);
    private static SqlErrorException NotSupported(TSqlFragment f) =>
        new(40000, $"The SQL Server stand-in does not support {f.GetType().Name} (line {f.StartLine}).");

    public string Bind(object value)
    {
        if (ConstantOnly) throw Err(1752, "Only constants are allowed here.");
        string name = "$p" + Params.Count;
        Params.Add((name, Values.ToSqlite(value)));
        return name;
    }

    private static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    // ---------------------------------------------------------------- queries

    /// <summary>Translates a query; cols receives the result columns. aliasAll names every column c0, c1, ...</summary>
    public string Query(QueryExpression q, Scope outer, List<OutCol> cols, bool aliasAll = false)
    {
        switch (q)
        {
            case QuerySpecification qs:
                return Spec(qs, outer, cols, aliasAll);
            case QueryParenthesisExpression p when p.OrderByClause == null && p.OffsetClause == null:
                return Query(p.QueryExpression, outer, cols, aliasAll);
            case BinaryQueryExpression b:
            {
                var right = new List<OutCol>();
                string l = Query(b.FirstQueryExpression, outer, cols, aliasAll), r = Query(b.SecondQueryExpression, outer, right);
                for (int i = 0; i < cols.Count && i < right.Count; i++) cols[i].Type = SqlType.Common(new[] { cols[i].Type, right[i].Type });
                string op = b.BinaryQueryExpressionType switch
                {
                    BinaryQueryExpressionType.Union => b.All ? "UNION ALL" : "UNION",
                    BinaryQueryExpressionType.Except => "EXCEPT",
                    _ => "INTERSECT"
                };
                string sql = l + " " + op + " " + r;
                if (b.OrderByClause != null)
                    sql += " ORDER BY " + string.Join(", ", b.OrderByClause.OrderByElements.Select(o =>
                        (o.Expression is ColumnReferenceExpression c && cols.Find(x => TableInfo.Eq(x.Name, c.MultiPartIdentifier.Identifiers[^1].Value)) is { } oc
                            ? $"[{oc.Alias}]" : throw NotSupported(o)) + (o.SortOrder == SortOrder.Descending ? " DESC" : "")));
                return sql + Limit(null, b.OffsetClause, new Scope(outer));
            }
            default:
                throw NotSupported(q);
        }
    }

    private string Spec(QuerySpecification qs, Scope outer, List<OutCol> cols, bool aliasAll)
    {
        var scope = new Scope(outer);
        string from = qs.FromClause == null ? null : From(qs.FromClause, scope);
        var items = new List<string>();
        foreach (var el in qs.SelectElements)
        {
            switch (el)
            {
                case SelectScalarExpression se:
                {
                    var (x, t) = Expr(se.Expression, scope);
                    string name = se.ColumnName?.Value ?? (se.Expression is ColumnReferenceExpression c ? c.MultiPartIdentifier.Identifiers[^1].Value : "");
                    Add(x, t, name);
                    break;
                }
                case SelectStarExpression star:
                {
                    string qual = star.Qualifier?.Identifiers[^1].Value;
                    var srcs = scope.Sources.Where(s => qual == null || TableInfo.Eq(s.Alias, qual)).ToList();
                    if (srcs.Count == 0) throw Err(107, $"The column prefix '{qual}' does not match with a table name or alias name used in the query.");
                    foreach (var s in srcs)
                        foreach (var c in s.Columns) Add($"[{s.Alias}].[{c.Name}]", c.Type, c.Name);
                    break;
                }
                case SelectSetVariable sv:
                {
                    var (x, t) = Expr(Compound(sv.Variable, sv.AssignmentKind, sv.Expression), scope);
                    Add(x, t, sv.Variable.Name);
                    break;
                }
                default:
                    throw NotSupported(el);
            }
        }

        void Add(string x, SqlType t, string name)
        {
            string alias = aliasAll || string.IsNullOrEmpty(name) || name.StartsWith('@') || cols.Any(c => TableInfo.Eq(c.Alias, name)) ? "c" + cols.Count : name;
            cols.Add(new OutCol { Name = name, Alias = alias, Type = t });
            items.Add($"{x} AS [{alias}]");
        }

        string sql = "SELECT " + (qs.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + string.Join(", ", items);
        if (from != null) sql += " FROM " + from;
        if (qs.WhereClause != null) sql += " WHERE " + Bool(qs.WhereClause.SearchCondition, scope);
        if (qs.GroupByClause != null)
            sql += " GROUP BY " + string.Join(", ", qs.GroupByClause.GroupingSpecifications.Select(g =>
                g is ExpressionGroupingSpecification eg ? Expr(eg.Expression, scope).Sql : throw NotSupported(g)));
        if (qs.HavingClause != null) sql += " HAVING " + Bool(qs.HavingClause.SearchCondition, scope);
        if (qs.OrderByClause != null)
        {
            sql += " ORDER BY " + string.Join(", ", qs.OrderByClause.OrderByElements.Select(o =>
            {
                // A bare name that is a select-list alias sorts by that column, as in SQL Server.
                string x = o.Expression is ColumnReferenceExpression c && c.MultiPartIdentifier?.Identifiers.Count == 1
                           && cols.Find(oc => TableInfo.Eq(oc.Name, c.MultiPartIdentifier.Identifiers[0].Value)) is { } hit
                    ? $"[{hit.Alias}]"
                    : Expr(o.Expression, scope).Sql;
                return x + (o.SortOrder == SortOrder.Descending ? " DESC" : "");
            }));
        }
        return sql + Limit(qs.TopRowFilter, qs.OffsetClause, scope);
    }

    private string Limit(TopRowFilter top, OffsetClause offset, Scope scope)
    {
        if (top != null)
        {
            // TOP ... PERCENT and WITH TIES are rejected, though SQL Server supports both.
            if (top.Percent || top.WithTies) throw NotSupported(top);
            return " LIMIT " + Expr(top.Expression, scope).Sql;
        }
        if (offset != null)
            return " LIMIT " + (offset.FetchExpression == null ? "-1" : Expr(offset.FetchExpression, scope).Sql) + " OFFSET " + Expr(offset.OffsetExpression, scope).Sql;
        return "";
    }

    public string From(FromClause from, Scope scope) => string.Join(", ", from.TableReferences.Select(t => TableRef(t, scope)));

    private string TableRef(TableReference tr, Scope scope)
    {
        switch (tr)
        {
            case NamedTableReference n:
            {
                var t = _s.ResolveTable(n.SchemaObject);
                string alias = n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value;
                scope.Sources.Add(new Source { Alias = alias, Table = t, Columns = t.Columns });
                return $"[{t.StoreName}] AS [{alias}]";
            }
            case QualifiedJoin j:
            {
                string a = TableRef(j.FirstTableReference, scope), b = TableRef(j.SecondTableReference, scope);
                string kind = j.QualifiedJoinType switch
                {
                    QualifiedJoinType.Inner => "INNER JOIN", QualifiedJoinType.LeftOuter => "LEFT JOIN",
                    QualifiedJoinType.RightOuter => "RIGHT JOIN", _ => "FULL JOIN"
                };
                return $"{a} {kind} {b} ON {Bool(j.SearchCondition, scope)}";
            }
            // Only CROSS JOIN is handled among unqualified joins. CROSS APPLY and OUTER APPLY,
            // which SQL Server supports, fall to the default and throw.
            case UnqualifiedJoin u when u.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin:
                return $"{TableRef(u.FirstTableReference, scope)} CROSS JOIN {TableRef(u.SecondTableReference, scope)}";
            case JoinParenthesisTableReference p:
                return "(" + TableRef(p.Join, scope) + ")";
            case QueryDerivedTable d:
            {
                var cols = new List<OutCol>();
                string sql = Query(d.QueryExpression, scope.Parent, cols, aliasAll: true);
                var names = d.Columns.Count > 0 ? d.Columns.Select(c => c.Value).ToList() : cols.Select(c => c.Name).ToList();
                string alias = d.Alias.Value;
                scope.Sources.Add(new Source
                {
                    Alias = alias,
                    Columns = cols.Select((c, i) => new ColumnInfo { Name = names[i], Type = c.Type }).ToList()
                });
                return $"(SELECT {string.Join(", ", cols.Select((c, i) => $"[{c.Alias}] AS [{names[i]}]"))} FROM ({sql})) AS [{alias}]";
            }
            default:
                throw NotSupported(tr);
        }
    }

    // ---------------------------------------------------------------- conditions

    public string Bool(BooleanExpression b, Scope s)
    {
        switch (b)
        {
            case BooleanComparisonExpression c:
            {
                var l = Expr(c.FirstExpression, s);
                var r = Expr(c.SecondExpression, s);
                string op = c.ComparisonType switch
                {
                    BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                    BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
                    BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=",
                    BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => "<>",
                    _ => throw NotSupported(c)
                };
                return $"{Align(l, r.Type)} {op} {Align(r, l.Type)}";
            }
            case BooleanBinaryExpression bb:
                return $"({Bool(bb.FirstExpression, s)} {(bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR")} {Bool(bb.SecondExpression, s)})";
            case BooleanNotExpression n:
                return $"NOT ({Bool(n.Expression, s)})";
            case BooleanParenthesisExpression p:
                return "(" + Bool(p.Expression, s) + ")";
            case BooleanIsNullExpression n:
                return $"{Expr(n.Expression, s).Sql} IS {(n.IsNot ? "NOT " : "")}NULL";
            case InPredicate i:
            {
                var x = Expr(i.Expression, s);
                string list = i.Subquery != null
                    ? Query(i.Subquery.QueryExpression, s, new List<OutCol>())
                    : string.Join(", ", i.Values.Select(v => Align(Expr(v, s), x.Type)));
                return $"{x.Sql} {(i.NotDefined ? "NOT " : "")}IN ({list})";
            }
            // SQLite LIKE knows only % and _, so SQL Server's [a-z] and [^a] character classes are
            // matched as literal text here.
            case LikePredicate l:
                return $"{Expr(l.FirstExpression, s).Sql} {(l.NotDefined ? "NOT " : "")}LIKE {Expr(l.SecondExpression, s).Sql}" +
                       (l.EscapeExpression != null ? " ESCAPE " + Expr(l.EscapeExpression, s).Sql : "");
            case ExistsPredicate e:
                return $"EXISTS ({Query(e.Subquery.QueryExpression, s, new List<OutCol>())})";
            case BooleanTernaryExpression t:
            {
                var a = Expr(t.FirstExpression, s);
                return $"{a.Sql} {(t.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? "NOT " : "")}BETWEEN " +
                       $"{Align(Expr(t.SecondExpression, s), a.Type)} AND {Align(Expr(t.ThirdExpression, s), a.Type)}";
            }
            default:
                throw NotSupported(b);
        }
    }

    /// <summary>A string compared with a datetime is read as a datetime, as SQL Server converts it.</summary>
    private static string Align((string Sql, SqlType Type) x, SqlType other) =>
        other.IsDateTime && (x.Type.IsString) ? $"ss_dt({x.Sql})" : x.Sql;

    // ---------------------------------------------------------------- expressions

    private static ScalarExpression Compound(VariableReference v, AssignmentKind kind, ScalarExpression e)
    {
        if (kind == AssignmentKind.Equals) return e;
        var op = kind switch
        {
            AssignmentKind.AddEquals => BinaryExpressionType.Add, AssignmentKind.SubtractEquals => BinaryExpressionType.Subtract,
            AssignmentKind.MultiplyEquals => BinaryExpressionType.Multiply, AssignmentKind.DivideEquals => BinaryExpressionType.Divide,
            AssignmentKind.ModEquals => BinaryExpressionType.Modulo, AssignmentKind.BitwiseAndEquals => BinaryExpressionType.BitwiseAnd,
            AssignmentKind.BitwiseOrEquals => BinaryExpressionType.BitwiseOr, _ => BinaryExpressionType.BitwiseXor
        };
        return new BinaryExpression { FirstExpression = new VariableReference { Name = v.Name }, SecondExpression = e, BinaryExpressionType = op };
    }

    public static ScalarExpression CompoundFor(string var, AssignmentKind kind, ScalarExpression e) =>
        Compound(new VariableReference { Name = var }, kind, e);

    public (string Sql, SqlType Type) Expr(ScalarExpression e, Scope s)
    {
        switch (e)
        {
            case IntegerLiteral i:
            {
                // long.Parse throws OverflowException for an integer literal beyond the long
                // range, whereas SQL Server accepts it as numeric up to 38 digits.
                long v = long.Parse(i.Value, CultureInfo.InvariantCulture);
                return (i.Value, v is >= int.MinValue and <= int.MaxValue ? SqlType.Int : SqlType.Decimal(i.Value.Length, 0));
            }
            case NumericLiteral n:
            {
                string digits = n.Value.TrimStart('0', '-', '+');
                int dot = digits.IndexOf('.');
                int scale = dot < 0 ? 0 : digits.Length - dot - 1;
                return (n.Value, SqlType.Decimal(Math.Max(digits.Replace(".", "").Length, scale + 1), scale));
            }
            case RealLiteral r: return (r.Value, SqlType.Float);
            case MoneyLiteral m: return (m.Value.TrimStart('$'), new SqlType("money"));
            case StringLiteral str: return (Quote(str.Value), new SqlType(str.IsNational ? "nvarchar" : "varchar", Math.Max(1, str.Value.Length)));
            case NullLiteral: return ("NULL", SqlType.Null);
            case DefaultLiteral: throw NotSupported(e);
            case VariableReference v:
            {
                var var = _s.Var(v.Name);
                if (Live != null && Live.Contains(v.Name)) return ($"ss_getvar({Quote(v.Name)})", var.Type);
                return (Bind(var.Value), var.Type);
            }
            case GlobalVariableExpression g:
                return g.Name.ToUpperInvariant() switch
                {
                    "@@ROWCOUNT" => (Bind((int)_s.RowCount), SqlType.Int),
                    "@@IDENTITY" => (Bind(_s.LastIdentity), SqlType.Decimal(38, 0)),
                    "@@TRANCOUNT" => (Bind(_s.TranCount), SqlType.Int),
                    "@@ERROR" => (Bind(_s.LastError), SqlType.Int),
                    "@@SPID" => (Bind(_s.Spid), SqlType.SmallInt),
                    "@@VERSION" => (Quote("Microsoft SQL Server stand-in (SQLite)"), SqlType.NVarChar(300)),
                    _ => throw NotSupported(e)
                };
            case ColumnReferenceExpression c:
                return Column(c, s);
            case ParenthesisExpression p:
            {
                var (x, t) = Expr(p.Expression, s);
                return ("(" + x + ")", t);
            }
            case UnaryExpression u:
            {
                var (x, t) = Expr(u.Expression, s);
                return (u.UnaryExpressionType switch { UnaryExpressionType.Negative => "-", UnaryExpressionType.Positive => "+", _ => "~" } + (x.StartsWith('-') ? $"({x})" : x), t);
            }
            case BinaryExpression b:
                return Binary(b, s);
            case ScalarSubquery sq:
            {
                var cols = new List<OutCol>();
                string sql = Query(sq.QueryExpression, s, cols);
                return ("(" + sql + ")", cols.Count > 0 ? cols[0].Type : SqlType.Null);
            }
            case CastCall cc:
            {
                var to = SqlType.From(cc.DataType, 30);
                return (CastSql(Expr(cc.Parameter, s), to, null), to);
            }
            case TryCastCall tc:
            {
                var to = SqlType.From(tc.DataType, 30);
                // TRY_CAST produces the same text as CAST, so a failed conversion doesn't become
                // NULL as it does in SQL Server. For example, TRY_CAST('abc' AS int) becomes
                // CAST('abc' AS INTEGER), which SQLite evaluates to 0.
                return (CastSql(Expr(tc.Parameter, s), to, null), to);
            }
            case ConvertCall cv:
            {
                var to = SqlType.From(cv.DataType, 30);
                int? style = cv.Style is IntegerLiteral il ? int.Parse(il.Value, CultureInfo.InvariantCulture) : null;
                return (CastSql(Expr(cv.Parameter, s), to, style), to);
            }
            case SearchedCaseExpression sc:
            {
                var thens = sc.WhenClauses.Select(w => (When: Bool(w.WhenExpression, s), Then: Expr(w.ThenExpression, s))).ToList();
                var els = sc.ElseExpression == null ? ("NULL", SqlType.Null) : Expr(sc.ElseExpression, s);
                var type = SqlType.Common(thens.Select(t => t.Then.Type).Append(els.Item2));
                return ("CASE " + string.Concat(thens.Select(t => $"WHEN {t.When} THEN {t.Then.Sql} ")) + $"ELSE {els.Item1} END", type);
            }
            case SimpleCaseExpression sc:
            {
                var input = Expr(sc.InputExpression, s);
                var thens = sc.WhenClauses.Select(w => (When: Align(Expr(w.WhenExpression, s), input.Type), Then: Expr(w.ThenExpression, s))).ToList();
                var els = sc.ElseExpression == null ? ("NULL", SqlType.Null) : Expr(sc.ElseExpression, s);
                var type = SqlType.Common(thens.Select(t => t.Then.Type).Append(els.Item2));
                return ($"CASE {input.Sql} " + string.Concat(thens.Select(t => $"WHEN {t.When} THEN {t.Then.Sql} ")) + $"ELSE {els.Item1} END", type);
            }
            case IIfCall iif:
            {
                var a = Expr(iif.ThenExpression, s);
                var b = Expr(iif.ElseExpression, s);
                return ($"CASE WHEN {Bool(iif.Predicate, s)} THEN {a.Sql} ELSE {b.Sql} END", SqlType.Common(new[] { a.Type, b.Type }));
            }
            case CoalesceExpression co:
            {
                var xs = co.Expressions.Select(x => Expr(x, s)).ToList();
                return ("coalesce(" + string.Join(", ", xs.Select(x => x.Sql)) + ")", SqlType.Common(xs.Select(x => x.Type)));
            }
            case NullIfExpression ni:
            {
                var a = Expr(ni.FirstExpression, s);
                return ($"nullif({a.Sql}, {Expr(ni.SecondExpression, s).Sql})", a.Type);
            }
            case LeftFunctionCall lf:
            {
                var a = Expr(lf.Parameters[0], s);
                return ($"substr({a.Sql}, 1, {Expr(lf.Parameters[1], s).Sql})", StringOf(a.Type));
            }
            case RightFunctionCall rf:
            {
                var a = Expr(rf.Parameters[0], s);
                string n = Expr(rf.Parameters[1], s).Sql;
                // A zero or negative length gives an empty string here, whereas SQL Server raises
                // an error for a negative length.
                return ($"CASE WHEN {n} <= 0 THEN '' ELSE substr({a.Sql}, -({n})) END", StringOf(a.Type));
            }
            case ParameterlessCall pc when pc.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp:
                return (Now, SqlType.DateTime);
            case FunctionCall f:
                return Function(f, s);
            default:
                throw NotSupported(e);
        }
    }

    private static SqlType StringOf(SqlType t) => t.IsString ? t : SqlType.NVarChar(-1);

    private (string, SqlType) Column(ColumnReferenceExpression c, Scope scope)
    {
        if (c.ColumnType == ColumnType.Wildcard) return ("*", SqlType.Int);
        if (c.MultiPartIdentifier == null) throw NotSupported(c);
        var ids = c.MultiPartIdentifier.Identifiers.Select(i => i.Value).ToList();
        string col = ids[^1], qual = ids.Count >= 2 ? ids[^2] : null;
        for (var sc = scope; sc != null; sc = sc.Parent)
        {
            Source found = null;
            ColumnInfo hit = null;
            foreach (var src in sc.Sources)
            {
                if (qual != null && !TableInfo.Eq(src.Alias, qual)) continue;
                var ci = src.Columns.Find(x => TableInfo.Eq(x.Name, col));
                if (ci == null) continue;
                if (found != null) throw Err(209, $"Ambiguous column name '{col}'.");
                found = src;
                hit = ci;
            }
            if (found != null) return (found.Alias == null ? $"[{hit.Name}]" : $"[{found.Alias}].[{hit.Name}]", hit.Type);
            if (qual != null && sc.Sources.Any(x => TableInfo.Eq(x.Alias, qual))) throw Err(207, $"Invalid column name '{col}'.");
        }
        if (qual != null) throw Err(4104, $"The multi-part identifier \"{string.Join(".", ids)}\" could not be bound.");
        throw Err(207, $"Invalid column name '{col}'.");
    }

    private (string, SqlType) Binary(BinaryExpression b, Scope s)
    {
        var (l, lt) = Expr(b.FirstExpression, s);
        var (r, rt) = Expr(b.SecondExpression, s);
        var type = b.BinaryExpressionType;
        bool ls = lt.IsString || lt.IsNull, rs = rt.IsString || rt.IsNull;
        if (type == BinaryExpressionType.Add && ls && rs && !(lt.IsNull && rt.IsNull))
        {
            int len = lt.Length < 0 || rt.Length < 0 || lt.Length + rt.Length > 8000 ? -1 : lt.Length + rt.Length;
            return ($"({l} || {r})", new SqlType(lt.IsUnicode || rt.IsUnicode ? "nvarchar" : "varchar", len));
        }
        if (type is BinaryExpressionType.Add or BinaryExpressionType.Subtract && (lt.IsDateTime || rt.IsDateTime))
        {
            // datetime +/- number adds days.
            var (d, n) = lt.IsDateTime ? (l, r) : (r, l);
            return ($"ss_dateadd('day', {(type == BinaryExpressionType.Subtract ? "-" : "")}({n}), {d})", lt.IsDateTime ? lt : rt);
        }
        // Bitwise XOR (^, and ^= through Compound) falls to the default and throws, though SQL
        // Server supports it.
        string op = type switch
        {
            BinaryExpressionType.Add => "+", BinaryExpressionType.Subtract => "-", BinaryExpressionType.Multiply => "*",
            BinaryExpressionType.Divide => "/", BinaryExpressionType.Modulo => "%", BinaryExpressionType.BitwiseAnd => "&",
            BinaryExpressionType.BitwiseOr => "|", _ => throw NotSupported(b)
        };
        return ($"({l} {op} {r})", Arithmetic(lt, rt, type));
    }

    /// <summary>Result type of arithmetic, roughly by SQL Server's rules.</summary>
    private static SqlType Arithmetic(SqlType a, SqlType b, BinaryExpressionType op)
    {
        if (a.IsNull) return b.IsNull ? SqlType.Int : b;
        if (b.IsNull) return a;
        var hi = a.Precedence >= b.Precedence ? a : b;
        if (hi.IsString) hi = SqlType.Decimal(38, 10);   // a string in arithmetic is read as a number
        if (hi.Name == "bit") return SqlType.Int;
        if (!hi.IsDecimal) return hi.Name == "tinyint" || hi.Name == "smallint" ? SqlType.Int : hi;
        var (p1, s1) = a.DecimalShape;
        var (p2, s2) = b.DecimalShape;
        int p, sc;
        switch (op)
        {
            case BinaryExpressionType.Multiply: p = p1 + p2 + 1; sc = s1 + s2; break;
            case BinaryExpressionType.Divide: sc = Math.Max(6, s1 + p2 + 1); p = p1 - s1 + s2 + sc; break;
            default: sc = Math.Max(s1, s2); p = Math.Max(p1 - s1, p2 - s2) + sc + 1; break;
        }
        if (p > 38) { sc = Math.Max(Math.Min(sc, 6), sc - (p - 38)); p = 38; }
        return SqlType.Decimal(p, sc);
    }

    /// <summary>CAST / CONVERT to a SQL Server type; style only matters for datetime to string.</summary>
    public static string CastSql((string Sql, SqlType Type) x, SqlType to, int? style)
    {
        var from = x.Type;
        string v = x.Sql;
        if (to.IsInteger) return from.IsInteger || from.Name == "bit" ? v : $"CAST({v} AS INTEGER)";
        if (to.Name == "bit") return from.Name == "bit" ? v : $"ss_bit({v})";
        // The value passes through a REAL (a double), so decimals beyond about 15 significant
        // digits lose precision, unlike SQL Server's exact decimal conversion.
        if (to.IsDecimal) return $"round(CAST({v} AS REAL), {to.DecimalShape.S})";
        if (to.IsFloat) return $"CAST({v} AS REAL)";
        if (to.Name == "date") return from.IsDateTime ? $"(substr({v}, 1, 10) || ' 00:00:00.000')" : $"ss_date({v})";
        if (to.IsDateTime) return from.IsDateTime ? v : $"ss_dt({v})";
        if (to.IsString)
        {
            string text = from.IsString || from.IsNull ? v
                : from.IsDecimal ? $"CASE WHEN {v} IS NULL THEN NULL ELSE printf('%.{from.DecimalShape.S}f', {v}) END"
                : from.IsDateTime ? style switch { 23 or 102 or 111 or 112 => $"substr({v}, 1, 10)", 108 => $"substr({v}, 12, 8)", 120 or 20 => $"substr({v}, 1, 19)", _ => v }
                : $"CAST({v} AS TEXT)";
            if (from.IsDateTime && style is 112) text = $"replace({text}, '-', '')";
            if (from.IsDateTime && style is 111 or 102) text = $"replace({text}, '-', '{(style == 111 ? "/" : ".")}')";
            return to.Length > 0 ? $"substr({text}, 1, {to.Length})" : text;
        }
        return v;
    }

    /// <summary>Converts a value written to a column the way SQL Server's implicit conversion would.</summary>
    public static string ToColumn((string Sql, SqlType Type) x, SqlType to)
    {
        var from = x.Type;
        if (from.IsNull) return x.Sql;
        if (to.Name == "date") return CastSql(x, to, null);
        if (to.IsDateTime) return from.IsDateTime ? x.Sql : $"ss_dt({x.Sql})";
        if (to.Name == "bit") return from.Name == "bit" ? x.Sql : $"ss_bit({x.Sql})";
        if (to.IsInteger) return from.IsDecimal || from.IsFloat ? $"CAST({x.Sql} AS INTEGER)" : x.Sql;
        if (to.IsDecimal) return from.IsInteger || from.Name == "bit" ? x.Sql : $"round({x.Sql}, {to.DecimalShape.S})";
        if (to.IsString && from.IsDecimal) return CastSql(x, SqlType.NVarChar(-1), null);
        return x.Sql;
    }

    private static string DatePartName(ScalarExpression e) => e switch
    {
        ColumnReferenceExpression c => Values.DatePart(c.MultiPartIdentifier.Identifiers[^1].Value),
        IdentifierLiteral i => Values.DatePart(i.Value),
        StringLiteral s => Values.DatePart(s.Value),
        _ => throw new SqlErrorException(155, "Invalid datepart.")
    };

    private (string, SqlType) Function(FunctionCall f, Scope s)
    {
        // Window functions with OVER are rejected, though SQL Server supports them.
        if (f.OverClause != null) throw NotSupported(f);
        string name = f.FunctionName.Value.ToUpperInvariant();
        var ps = f.Parameters;
        (string Sql, SqlType Type) P(int i) => Expr(ps[i], s);
        string Arg(int i) => i < ps.Count ? P(i).Sql : "NULL";
        string distinct = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
        void Need(int min, int max)
        {
            if (ps.Count < min || ps.Count > max)
                throw Err(174, $"The {name.ToLowerInvariant()} function requires {min} argument(s).");
        }
        switch (name)
        {
            // SYSDATETIME is typed datetime here, whereas SQL Server returns datetime2(7).
            case "GETDATE": case "SYSDATETIME": Need(0, 0); return (Now, SqlType.DateTime);
            case "GETUTCDATE": case "SYSUTCDATETIME": Need(0, 0); return ("strftime('%Y-%m-%d %H:%M:%f','now')", SqlType.DateTime);
            case "ISNULL":
            {
                Need(2, 2);
                var a = P(0);
                var b = P(1);
                var t = a.Type.IsNull ? b.Type : a.Type;
                return ($"coalesce({a.Sql}, {(a.Type.IsNull ? b.Sql : ToColumn(b, a.Type))})", t);
            }
            case "COUNT": case "COUNT_BIG":
                Need(1, 1);
                return ($"count({distinct}{P(0).Sql})", name == "COUNT" ? SqlType.Int : SqlType.BigInt);
            case "SUM": case "AVG": case "MIN": case "MAX":
            {
                Need(1, 1);
                var a = P(0);
                var t = a.Type;
                if (name is "MIN" or "MAX") return ($"{name.ToLowerInvariant()}({distinct}{a.Sql})", t);
                if (t.IsInteger || t.Name == "bit")
                {
                    var it = t.Name == "bigint" ? SqlType.BigInt : SqlType.Int;
                    return (name == "SUM" ? $"sum({distinct}{a.Sql})" : $"CAST(avg({distinct}{a.Sql}) AS INTEGER)", it);
                }
                if (t.IsDecimal)
                    return ($"{name.ToLowerInvariant()}({distinct}{a.Sql})", SqlType.Decimal(38, name == "SUM" ? t.DecimalShape.S : Math.Max(6, (int)t.DecimalShape.S)));
                return ($"{name.ToLowerInvariant()}({distinct}{a.Sql})", SqlType.Float);
            }
            case "LEN": Need(1, 1); return ($"length(rtrim({P(0).Sql}))", SqlType.Int);
            case "DATALENGTH":
            {
                Need(1, 1);
                var a = P(0);
                return (a.Type.IsUnicode ? $"(2 * length({a.Sql}))" : $"length(CAST({a.Sql} AS BLOB))", SqlType.Int);
            }
            case "LTRIM": case "RTRIM": case "TRIM": case "UPPER": case "LOWER":
            {
                Need(1, 1);
                var a = P(0);
                return ($"{name.ToLowerInvariant()}({a.Sql})", StringOf(a.Type));
            }
            case "SUBSTRING":
            {
                Need(3, 3);
                var a = P(0);
                return ($"substr({a.Sql}, {P(1).Sql}, {P(2).Sql})", StringOf(a.Type));
            }
            case "REPLACE":
            {
                Need(3, 3);
                var a = P(0);
                // SQLite's replace matches case-sensitively, whereas under the case-insensitive
                // default collation SQL Server's REPLACE ignores case.
                return ($"replace({a.Sql}, {P(1).Sql}, {P(2).Sql})", StringOf(a.Type));
            }
            case "CHARINDEX":
                Need(2, 3);
                if (ps.Count == 3) return ($"ss_charindex({P(0).Sql}, {P(1).Sql}, {P(2).Sql})", SqlType.Int);
                // SQLite's instr is case-sensitive, whereas CHARINDEX under the case-insensitive
                // default collation ignores case.
                return ($"instr({P(1).Sql}, {P(0).Sql})", SqlType.Int);
            case "CONCAT":
                return ("(" + string.Join(" || ", ps.Select(p => $"coalesce({CastSql(Expr(p, s), SqlType.NVarChar(-1), null)}, '')")) + ")", SqlType.NVarChar(-1));
            case "ABS": Need(1, 1); { var a = P(0); return ($"abs({a.Sql})", a.Type); }
            case "ROUND":
            {
                Need(2, 3);
                var a = P(0);
                // The optional third argument of ROUND, which in SQL Server truncates instead of
                // rounding, is accepted but ignored.
                string r = $"ss_round({a.Sql}, {P(1).Sql})";
                return (a.Type.IsInteger ? $"CAST({r} AS INTEGER)" : r, a.Type);
            }
            case "FLOOR": case "CEILING":
            {
                Need(1, 1);
                var a = P(0);
                return ($"ss_{name.ToLowerInvariant()}({a.Sql})", a.Type.IsDecimal ? SqlType.Decimal(a.Type.DecimalShape.P, 0) : a.Type);
            }
            case "DATEADD":
            {
                Need(3, 3);
                var d = P(2);
                return ($"ss_dateadd('{DatePartName(ps[0])}', {P(1).Sql}, {d.Sql})", d.Type.IsDateTime ? d.Type : SqlType.DateTime);
            }
            case "DATEDIFF": Need(3, 3); return ($"ss_datediff('{DatePartName(ps[0])}', {P(1).Sql}, {P(2).Sql})", SqlType.Int);
            case "DATEPART": Need(2, 2); return ($"ss_datepart('{DatePartName(ps[0])}', {P(1).Sql})", SqlType.Int);
            case "YEAR": case "MONTH": case "DAY": Need(1, 1); return ($"ss_datepart('{name.ToLowerInvariant()}', {P(0).Sql})", SqlType.Int);
            case "SCOPE_IDENTITY": Need(0, 0); return (Bind(_s.ScopeIdentity), SqlType.Decimal(38, 0));
            case "COL_LENGTH": Need(2, 2); return ($"ss_col_length({P(0).Sql}, {P(1).Sql})", SqlType.SmallInt);
            case "OBJECT_ID": Need(1, 2); return ($"ss_object_id({P(0).Sql}, {Arg(1)})", SqlType.Int);
            case "QUOTENAME": Need(1, 2); return ($"ss_quotename({P(0).Sql}, {Arg(1)})", SqlType.NVarChar(258));
            case "NEWID": Need(0, 0); return ("ss_newid()", SqlType.Guid);
            case "ERROR_MESSAGE": return (Bind(_s.CurrentError?.Message), SqlType.NVarChar(4000));
            case "ERROR_NUMBER": return (Bind(_s.CurrentError?.Number), SqlType.Int);
            case "ERROR_SEVERITY": return (Bind(_s.CurrentError?.Severity), SqlType.Int);
            case "ERROR_STATE": return (Bind(_s.CurrentError?.State), SqlType.Int);
            // ERROR_LINE is always 1 and ERROR_PROCEDURE always NULL, whereas SQL Server reports
            // where the caught error was raised.
            case "ERROR_LINE": return (Bind(_s.CurrentError == null ? null : 1), SqlType.Int);
            case "ERROR_PROCEDURE": return ("NULL", SqlType.NVarChar(128));
            // XACT_STATE never returns -1, so an uncommittable transaction isn't reported the way
            // SQL Server reports it.
            case "XACT_STATE": return (Bind(_s.TranCount > 0 ? 1 : 0), SqlType.SmallInt);
            default:
                throw Err(195, $"'{f.FunctionName.Value}' is not a recognized built-in function name.");
        }
    }
}
