// Stand-in for SQL Server for local runs and tests, not the real product: runs T-SQL batches on a
// SQLite file. ScriptDom parses each batch; queries and DML become SQLite SQL (Translator.cs);
// variables, IF/WHILE, TRY/CATCH, transactions, EXEC and DDL are interpreted here.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Engine
{
    internal readonly object Sync = new();
    internal readonly string FilePath, DbName;
    private readonly Dictionary<string, TSqlScript> _parsed = new();
    private int _spid = 50;

    /// <summary>Opens the database file; a new file gets the catalogue and then runs the init scripts.</summary>
    public Engine(string databaseFile, IEnumerable<string> initSqlFiles)
    {
        FilePath = Path.GetFullPath(databaseFile);
        DbName = Path.GetFileNameWithoutExtension(FilePath);
        bool fresh = !File.Exists(FilePath);
        try
        {
            using (var c = Open())
            {
                if (fresh)
                {
                    Run(c, "PRAGMA journal_mode=WAL");
                    CreateCatalogTables(c);
                }
                else LoadCatalog(c);
            }
            if (fresh) RunInitFiles(initSqlFiles ?? Array.Empty<string>());
        }
        catch
        {
            if (fresh)
                foreach (var f in new[] { FilePath, FilePath + "-wal", FilePath + "-shm" })
                    File.Delete(f);
            throw;
        }
    }

    public IBatchSession OpenSession() => new Session(this, Interlocked.Increment(ref _spid));

    internal SqliteConnection Open()
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = FilePath, Pooling = false, ForeignKeys = true, DefaultTimeout = 5
        }.ToString());
        c.Open();
        return c;
    }

    /// <summary>Each file is split into batches on lines holding only GO; the first error stops it all.</summary>
    private void RunInitFiles(IEnumerable<string> files)
    {
        using var s = new Session(this, 0);
        foreach (var file in files)
        {
            var batches = Regex.Split(File.ReadAllText(file), @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            for (int i = 0; i < batches.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(batches[i])) continue;
                var err = s.Execute(batches[i], new List<SqlParam>()).OfType<ErrorItem>().FirstOrDefault();
                if (err != null) throw new InvalidOperationException($"{file}, batch {i + 1}: Msg {err.Number}: {err.Message}");
            }
        }
    }

    /// <summary>Parses a batch (cached: the DAL sends the same texts again and again).</summary>
    internal TSqlScript Parse(string sql)
    {
        if (_parsed.TryGetValue(sql, out var script)) return script;
        var fragment = new TSql170Parser(true).Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
            throw new SqlErrorException(102, $"{errors[0].Message} (line {errors[0].Line})") { StatementLevel = true };
        if (_parsed.Count > 2000) _parsed.Clear();
        return _parsed[sql] = (TSqlScript)fragment;
    }
}

internal sealed class Variable
{
    public SqlType Type;
    public object Value = DBNull.Value;
}

/// <summary>One batch, procedure or sp_executesql call: its own variables.</summary>
internal sealed class Frame
{
    public readonly Dictionary<string, Variable> Vars = new(StringComparer.OrdinalIgnoreCase);
    public string Text;
}

internal enum Flow { Next, Return, Break, Continue }

internal sealed class BatchAbortException : Exception { }

internal sealed class Session : IBatchSession
{
    private readonly Engine _e;
    private readonly SqliteConnection _c;
    private readonly Dictionary<string, TableInfo> _temp = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stack<SqlErrorException> _caught = new();
    private readonly HashSet<string> _identityInsert = new(StringComparer.OrdinalIgnoreCase);
    private List<BatchItem> _items = new();
    private Frame _frame = new();
    private int _tryDepth, _tempIds = -1000000;

    public readonly int Spid;
    public int TranCount, LastError;
    public long RowCount;
    public object ScopeIdentity = DBNull.Value, LastIdentity = DBNull.Value;
    public bool XactAbort, NoCount;
    public SqlErrorException CurrentError => _caught.Count > 0 ? _caught.Peek() : null;

    public Session(Engine e, int spid)
    {
        _e = e;
        Spid = spid;
        lock (e.Sync) _c = e.Open();
        RegisterFunctions();
    }

    public void Dispose()
    {
        lock (_e.Sync)
        {
            if (TranCount > 0) RollbackAll();
            _c.Dispose();
        }
    }

    public List<BatchItem> Execute(string sql, IList<SqlParam> parameters)
    {
        lock (_e.Sync)
        {
            _items = new List<BatchItem>();
            var frame = new Frame { Text = sql };
            foreach (var p in parameters ?? Array.Empty<SqlParam>())
            {
                var type = SqlType.Parse(p.TypeName);
                if (type.IsDecimal) type = SqlType.Decimal(38, p.Value is decimal m ? m.Scale : 10);
                if (type.IsString || type.IsBinary) type = new SqlType(type.Name, -1);
                frame.Vars[p.Name.StartsWith('@') ? p.Name : "@" + p.Name] = new Variable { Type = type, Value = Values.Coerce(p.Value, type) };
            }
            try
            {
                RunText(sql, frame);
            }
            catch (BatchAbortException) { }
            catch (SqlErrorException ex) { Report(ex); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("stand-in engine: " + ex);
                Report(new SqlErrorException(50000, "SQL Server stand-in internal error: " + ex.Message));
            }
            finally
            {
                _tryDepth = 0;
                _caught.Clear();
            }
            return _items;
        }
    }

    private void Report(SqlErrorException ex)
    {
        _items.Add(ex.ToItem());
        LastError = ex.Number;
    }

    // ---------------------------------------------------------------- statements

    private void RunText(string sql, Frame frame)
    {
        var script = _e.Parse(sql);
        RunStatements(script.Batches.SelectMany(b => b.Statements).ToList(), frame);
    }

    private void RunStatements(IList<TSqlStatement> statements, Frame frame)
    {
        var saved = _frame;
        _frame = frame;
        try { ExecList(statements); }
        finally { _frame = saved; }
    }

    /// <summary>Outside TRY an error is reported and, unless it ends the batch, the next statement runs.</summary>
    private Flow ExecList(IList<TSqlStatement> statements)
    {
        if (statements == null) return Flow.Next;
        foreach (var st in statements)
        {
            Flow f;
            try
            {
                f = Exec(st);
            }
            catch (SqlErrorException ex) when (_tryDepth == 0)
            {
                Report(ex);
                if (XactAbort && !ex.Raiserror)
                {
                    RollbackAll();
                    throw new BatchAbortException();
                }
                if (!ex.StatementLevel) throw new BatchAbortException();
                continue;
            }
            if (f != Flow.Next) return f;
        }
        return Flow.Next;
    }

    private static SqlErrorException NotSupported(TSqlFragment f) =>
        new(40000, $"The SQL Server stand-in does not support {f.GetType().Name} (line {f.StartLine}).");

    private Flow Exec(TSqlStatement st)
    {
        switch (st)
        {
            case SelectStatement s: ExecSelect(s); break;
            case InsertStatement i: ExecInsert(i); break;
            case UpdateStatement u: ExecUpdate(u); break;
            case DeleteStatement d: ExecDelete(d); break;
            case DeclareVariableStatement d:
                foreach (var el in d.Declarations)
                {
                    var type = SqlType.From(el.DataType);
                    if (!_frame.Vars.TryGetValue(el.VariableName.Value, out var v))
                        _frame.Vars[el.VariableName.Value] = v = new Variable { Type = type };
                    if (el.Value != null) { v.Value = Values.Coerce(Eval(el.Value).Value, type); RowCount = 1; }
                }
                break;
            case SetVariableStatement sv:
            {
                if (sv.Expression == null) throw NotSupported(sv);
                var v = Var(sv.Variable.Name);
                v.Value = Values.Coerce(Eval(Translator.CompoundFor(sv.Variable.Name, sv.AssignmentKind, sv.Expression)).Value, v.Type);
                RowCount = 1;
                break;
            }
            case IfStatement i:
                if (Test(i.Predicate)) return Exec(i.ThenStatement);
                return i.ElseStatement == null ? Flow.Next : Exec(i.ElseStatement);
            case WhileStatement w:
                while (Test(w.Predicate))
                {
                    var f = Exec(w.Statement);
                    if (f == Flow.Break) break;
                    if (f == Flow.Return) return f;
                }
                break;
            case BeginEndBlockStatement b: return ExecList(b.StatementList.Statements);
            case TryCatchStatement tc: return ExecTry(tc);
            // The value after RETURN is never evaluated and is dropped. SQL Server passes that
            // integer back as the procedure's return status, which a caller reads with EXEC @rc =
            // proc.
            case ReturnStatement: return Flow.Return;
            case BreakStatement: return Flow.Break;
            case ContinueStatement: return Flow.Continue;
            case BeginTransactionStatement:
                if (TranCount++ == 0) Run("BEGIN");
                RowCount = 0;
                break;
            case CommitTransactionStatement:
                if (TranCount == 0) throw new SqlErrorException(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.") { StatementLevel = true };
                if (--TranCount == 0) Run("COMMIT");
                RowCount = 0;
                break;
            case RollbackTransactionStatement r:
                // A named ROLLBACK is rejected as unsupported. SQL Server rolls back to the
                // savepoint or named transaction.
                if (r.Name != null) throw NotSupported(r);
                if (TranCount == 0) throw new SqlErrorException(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.") { StatementLevel = true };
                RollbackAll();
                RowCount = 0;
                break;
            case PredicateSetStatement ps:
                if ((ps.Options & SetOptions.XactAbort) != 0) XactAbort = ps.IsOn;
                if ((ps.Options & SetOptions.NoCount) != 0) NoCount = ps.IsOn;
                break;
            case SetIdentityInsertStatement si:
            {
                var t = ResolveTable(si.Table);
                // The set lets IDENTITY_INSERT be ON for several tables at once. SQL Server allows
                // it for only one table per session and raises error 8107 if a second table is
                // switched on.
                if (si.IsOn) _identityInsert.Add(t.Name); else _identityInsert.Remove(t.Name);
                break;
            }
            case SetTransactionIsolationLevelStatement: case SetCommandStatement: case SetTextSizeStatement:
            case SetStatisticsStatement: case SetErrorLevelStatement: case SetOffsetsStatement: case PrintStatement: case UseStatement:
                break;   // these change nothing the stand-in models
            case RaiseErrorStatement r: ExecRaiserror(r); break;
            case ThrowStatement t:
            {
                if (t.ErrorNumber == null)
                {
                    var cur = CurrentError ?? throw new SqlErrorException(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
                    throw new SqlErrorException(cur.Number, cur.Message, cur.Severity, cur.State);
                }
                throw new SqlErrorException((int)Values.ToLong(Eval(t.ErrorNumber).Value), Values.ToText(Eval(t.Message).Value), 16,
                    (byte)Values.ToLong(Eval(t.State).Value));
            }
            case ExecuteStatement e: ExecExecute(e); break;
            case CreateTableStatement ct: ExecCreateTable(ct); break;
            case DropTableStatement dt: ExecDropTable(dt); break;
            case CreateIndexStatement ci: ExecCreateIndex(ci); break;
            case ProcedureStatementBody p: ExecCreateProc(p); break;
            case DropProcedureStatement dp:
                foreach (var o in dp.Objects)
                {
                    if (!_e.Procs.ContainsKey(o.BaseIdentifier.Value))
                    {
                        if (dp.IsIfExists) continue;
                        throw new SqlErrorException(3701, $"Cannot drop the procedure '{o.BaseIdentifier.Value}', because it does not exist or you do not have permission.");
                    }
                    Ddl(() => _e.DropObject(_c, o.BaseIdentifier.Value));
                }
                break;
            default:
                throw NotSupported(st);
        }
        return Flow.Next;
    }

    private Flow ExecTry(TryCatchStatement tc)
    {
        int saved = _tryDepth;
        _tryDepth++;
        try
        {
            return ExecList(tc.TryStatements.Statements);
        }
        catch (SqlErrorException ex)
        {
            _tryDepth = saved;
            LastError = ex.Number;
            _caught.Push(ex);
            try { return ExecList(tc.CatchStatements?.Statements); }
            finally { _caught.Pop(); }
        }
        finally
        {
            _tryDepth = saved;
        }
    }

    private void ExecRaiserror(RaiseErrorStatement r)
    {
        var (first, type) = Eval(r.FirstParameter);
        int severity = (int)Values.ToLong(Eval(r.SecondParameter).Value), state = (int)Values.ToLong(Eval(r.ThirdParameter).Value);
        var args = r.OptionalParameters.Select(p => Eval(p).Value).ToList();
        int number = 50000;
        string message;
        if (type.IsString) message = Printf(Values.ToText(first), args);
        else
        {
            // A numeric message id is never looked up. Every such id gets the not-found text
            // below, whereas SQL Server first looks in sys.messages, where messages added with
            // sp_addmessage live.
            number = (int)Values.ToLong(first);
            message = $"Error {number}, severity {severity}, state {state} was raised, but no message with that error number was found in sys.messages.";
        }
        if (severity <= 10) return;   // informational: nothing the client would raise
        throw new SqlErrorException(number, message, (byte)Math.Min(severity, 25), (byte)state) { StatementLevel = true, Raiserror = true };
    }

    private static string Printf(string format, List<object> args)
    {
        int k = 0;
        // The flags, width, precision and type letter are matched but not applied. Each
        // placeholder becomes the argument's plain text, so %x with 255 gives "255" where SQL
        // Server gives "ff", and %5d adds no padding.
        return Regex.Replace(format, @"%%|%[-+ 0#]*(\d+|\*)?(\.\d+)?(h|l|I64)?[sdiuoxX]",
            m => m.Value == "%%" ? "%" : k < args.Count ? (args[k++] is DBNull ? "(null)" : Values.ToText(args[k - 1])) : "(null)");
    }

    private void ExecExecute(ExecuteStatement st)
    {
        var spec = st.ExecuteSpecification;
        switch (spec.ExecutableEntity)
        {
            case ExecutableStringList list:
                RunNested(string.Concat(list.Strings.Select(s => Values.ToText(Eval(s).Value))), new Frame(), null);
                break;
            case ExecutableProcedureReference pr when pr.ProcedureReference?.ProcedureReference != null:
            {
                string name = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
                var args = pr.Parameters;
                if (TableInfo.Eq(name, "sp_executesql"))
                {
                    if (args.Count == 0) throw new SqlErrorException(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
                    if (Eval(args[0].ParameterValue).Value is not string text) break;
                    IList<ProcedureParameter> decls = Array.Empty<ProcedureParameter>();
                    if (args.Count > 1 && Eval(args[1].ParameterValue).Value is string declText && declText.Trim().Length > 0)
                        decls = ((ProcedureStatementBody)_e.Parse($"CREATE PROCEDURE p {declText} AS SELECT 1").Batches[0].Statements[0]).Parameters;
                    RunNested(text, BindArguments("sp_executesql", decls, args.Skip(2).ToList()), null);
                    break;
                }
                if (!_e.Procs.TryGetValue(name, out var proc))
                    throw new SqlErrorException(2812, $"Could not find stored procedure '{string.Join(".", pr.ProcedureReference.ProcedureReference.Name.Identifiers.Select(i => i.Value))}'.");
                var body = proc.Body ??= (ProcedureStatementBody)_e.Parse(proc.Text).Batches[0].Statements[0];
                // The frame is thrown away after the call, so OUTPUT parameters never copy their
                // values back into the caller's variables, unlike SQL Server.
                var frame = BindArguments(proc.Name, body.Parameters, args);
                frame.Text = proc.Text;
                bool noCount = NoCount, xactAbort = XactAbort;
                try { RunNested(null, frame, body.StatementList?.Statements); }
                finally { NoCount = noCount; XactAbort = xactAbort; }
                break;
            }
            default:
                throw NotSupported(st);
        }
    }

    /// <summary>Arguments by name (@p = value) or by position; missing ones take the declared default.</summary>
    private Frame BindArguments(string procName, IList<ProcedureParameter> decls, IList<ExecuteParameter> args)
    {
        // Arguments that match no declared parameter are ignored. This covers extra positional
        // values and unknown @names. SQL Server raises error 8144 for too many arguments and error
        // 8145 for a name that is not a parameter.
        var frame = new Frame();
        for (int i = 0; i < decls.Count; i++)
        {
            var p = decls[i];
            var type = SqlType.From(p.DataType);
            var arg = args.FirstOrDefault(a => a.Variable != null && TableInfo.Eq(a.Variable.Name, p.VariableName.Value))
                      ?? (i < args.Count && args[i].Variable == null ? args[i] : null);
            object value;
            if (arg != null && arg.ParameterValue is not DefaultLiteral) value = Eval(arg.ParameterValue).Value;
            else if (p.Value != null) value = Eval(p.Value).Value;
            else throw new SqlErrorException(201, $"Procedure or function '{procName}' expects parameter '{p.VariableName.Value}', which was not supplied.");
            frame.Vars[p.VariableName.Value] = new Variable { Type = type, Value = Values.Coerce(value, type) };
        }
        return frame;
    }

    /// <summary>Dynamic SQL and procedures run in their own scope (variables, SCOPE_IDENTITY).</summary>
    private void RunNested(string text, Frame frame, IList<TSqlStatement> statements)
    {
        var scopeIdentity = ScopeIdentity;
        ScopeIdentity = DBNull.Value;
        try
        {
            frame.Text ??= text;
            RunStatements(statements ?? _e.Parse(text).Batches.SelectMany(b => b.Statements).ToList(), frame);
        }
        finally { ScopeIdentity = scopeIdentity; }
    }

    // ---------------------------------------------------------------- expressions and queries

    public Variable Var(string name) => _frame.Vars.TryGetValue(name, out var v) ? v
        : throw new SqlErrorException(137, $"Must declare the scalar variable \"{name}\".");

    public (object Value, SqlType Type) Eval(ScalarExpression e)
    {
        var t = new Translator(this);
        var (sql, type) = t.Expr(e, null);
        using var cmd = Command("SELECT " + sql, t);
        return (Values.Coerce(Guard(() => cmd.ExecuteScalar(), "SELECT", null), type), type);
    }

    private bool Test(BooleanExpression b)
    {
        var t = new Translator(this);
        using var cmd = Command($"SELECT CASE WHEN {t.Bool(b, null)} THEN 1 ELSE 0 END", t);
        return Values.ToLong(Guard(() => cmd.ExecuteScalar(), "SELECT", null)) == 1;
    }

    private SqliteCommand Command(string sql, Translator t)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in t.Params) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    private void Run(string sql)
    {
        using var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        Guard(() => cmd.ExecuteNonQuery(), "ALTER", null);
    }

    private T Guard<T>(Func<T> f, string verb, TableInfo target)
    {
        try { return f(); }
        catch (SqliteException ex) { throw MapError(ex, verb, target); }
    }

    public TableInfo ResolveTable(SchemaObjectName n)
    {
        string name = n.BaseIdentifier.Value, schema = n.SchemaIdentifier?.Value;
        TableInfo t = null;
        if (schema != null && TableInfo.Eq(schema, "sys"))
        {
            if (Engine.SysViews.TryGetValue(name, out t) && _e.SysStale)
            {
                // Rebuilt on first use after DDL, not after every DDL statement (init scripts run many).
                Run("SAVEPOINT ss_sys");
                _e.RefreshSys(_c);
                Run("RELEASE ss_sys");
                _e.SysStale = false;
            }
        }
        else if (name.StartsWith('#')) _temp.TryGetValue(name, out t);
        else if (schema == null || TableInfo.Eq(schema, "dbo")) _e.Tables.TryGetValue(name, out t);
        return t ?? throw new SqlErrorException(208, $"Invalid object name '{string.Join(".", n.Identifiers.Select(i => i.Value))}'.");
    }

    private void ExecSelect(SelectStatement st)
    {
        if (st.Into != null || st.WithCtesAndXmlNamespaces != null) throw NotSupported(st);
        var t = new Translator(this);
        var assigned = (st.QueryExpression as QuerySpecification)?.SelectElements.OfType<SelectSetVariable>().Select(v => v.Variable.Name).ToList();
        bool assigns = assigned is { Count: > 0 };
        if (assigns)
        {
            // Read per row, so "SELECT @v = @v + x FROM ..." accumulates as in SQL Server.
            foreach (var name in assigned) Var(name);
            t.Live = new HashSet<string>(assigned, StringComparer.OrdinalIgnoreCase);
        }
        var cols = new List<OutCol>();
        string sql = t.Query(st.QueryExpression, null, cols);
        using var cmd = Command(sql, t);
        using var r = Guard(() => cmd.ExecuteReader(), "SELECT", null);
        var rs = new ResultSetItem { Columns = cols.Select(c => c.Type.ToColumn(c.Name)).ToList() };
        long n = 0;
        while (Guard(() => r.Read(), "SELECT", null))
        {
            n++;
            if (assigns)
            {
                for (int i = 0; i < cols.Count; i++)
                {
                    var v = Var(cols[i].Name);
                    v.Value = Values.Coerce(Values.Coerce(r.GetValue(i), cols[i].Type), v.Type);
                }
                continue;
            }
            var row = new object[cols.Count];
            for (int i = 0; i < cols.Count; i++) row[i] = Values.Coerce(r.GetValue(i), cols[i].Type);
            rs.Rows.Add(row);
        }
        RowCount = n;
        if (!assigns) _items.Add(rs);
    }

    private TableInfo Target(TableReference tr)
    {
        if (tr is not NamedTableReference n) throw NotSupported(tr);
        var t = ResolveTable(n.SchemaObject);
        if (t.Store != null) throw new SqlErrorException(259, "Ad hoc updates to system catalogs are not allowed.");
        return t;
    }

    private static string ColumnName(ColumnReferenceExpression c) => c.MultiPartIdentifier.Identifiers[^1].Value;

    private static ColumnInfo TargetColumn(TableInfo t, ColumnReferenceExpression c) =>
        t.Column(ColumnName(c)) ?? throw new SqlErrorException(207, $"Invalid column name '{ColumnName(c)}'.");

    private void ExecInsert(InsertStatement st)
    {
        var spec = st.InsertSpecification;
        if (spec.OutputClause != null || spec.OutputIntoClause != null || st.WithCtesAndXmlNamespaces != null) throw NotSupported(st);
        var target = Target(spec.Target);
        var cols = spec.Columns.Count > 0 ? spec.Columns.Select(c => TargetColumn(target, c)).ToList() : target.Columns.Where(c => !c.Identity).ToList();
        if (cols.Any(c => c.Identity) && !_identityInsert.Contains(target.Name))
            throw new SqlErrorException(544, $"Cannot insert explicit value for identity column in table '{target.Name}' when IDENTITY_INSERT is set to OFF.") { StatementLevel = true };
        var t = new Translator(this);
        string head = $"INSERT INTO [{target.StoreName}] ({string.Join(", ", cols.Select(c => $"[{c.Name}]"))}) ";
        string sql;
        switch (spec.InsertSource)
        {
            case ValuesInsertSource v when v.IsDefaultValues:
                sql = $"INSERT INTO [{target.StoreName}] DEFAULT VALUES";
                break;
            case ValuesInsertSource v:
                sql = head + "VALUES " + string.Join(", ", v.RowValues.Select(row =>
                {
                    if (row.ColumnValues.Count != cols.Count)
                        throw new SqlErrorException(109, "There are more columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                    return "(" + string.Join(", ", row.ColumnValues.Select((x, i) => Translator.ToColumn(t.Expr(x, null), cols[i].Type))) + ")";
                }));
                break;
            case SelectInsertSource s:
            {
                var oc = new List<OutCol>();
                string q = t.Query(s.Select, null, oc, aliasAll: true);
                if (oc.Count != cols.Count)
                    throw new SqlErrorException(120, "The select list for the INSERT statement contains fewer items than the insert list. The number of SELECT values must match the number of INSERT columns.");
                sql = head + "SELECT " + string.Join(", ", oc.Select((c, i) => Translator.ToColumn(($"[{c.Alias}]", c.Type), cols[i].Type))) + $" FROM ({q})";
                break;
            }
            default:
                throw NotSupported(spec.InsertSource);
        }
        long n = Dml(sql, t, "INSERT", target);
        if (n > 0 && target.IdentityColumn != null)
        {
            using var cmd = _c.CreateCommand();
            cmd.CommandText = "SELECT last_insert_rowid()";
            ScopeIdentity = LastIdentity = (decimal)(long)cmd.ExecuteScalar();
        }
    }

    /// <summary>UPDATE/DELETE with FROM: the target is the FROM source with that alias (or table name).</summary>
    private static Source FromTarget(TableReference target, Scope scope)
    {
        if (target is not NamedTableReference n) throw NotSupported(target);
        string name = n.SchemaObject.BaseIdentifier.Value;
        var src = n.SchemaObject.SchemaIdentifier == null ? scope.Sources.Find(s => TableInfo.Eq(s.Alias, name)) : null;
        src ??= scope.Sources.Find(s => s.Table != null && TableInfo.Eq(s.Table.Name, name));
        if (src?.Table == null || src.Table.Store != null) throw new SqlErrorException(208, $"Invalid object name '{name}'.");
        return src;
    }

    private void ExecUpdate(UpdateStatement st)
    {
        var u = st.UpdateSpecification;
        if (u.OutputClause != null || u.OutputIntoClause != null || u.TopRowFilter != null || st.WithCtesAndXmlNamespaces != null) throw NotSupported(st);
        var t = new Translator(this);
        var scope = new Scope(null);
        string from = null;
        TableInfo target;
        string alias;
        if (u.FromClause != null)
        {
            from = t.From(u.FromClause, scope);
            var src = FromTarget(u.Target, scope);
            target = src.Table;
            alias = src.Alias;
        }
        else
        {
            target = Target(u.Target);
            alias = ((NamedTableReference)u.Target).SchemaObject.BaseIdentifier.Value;
            scope.Sources.Add(new Source { Alias = alias, Table = target, Columns = target.Columns });
        }
        var sets = u.SetClauses.Select(sc =>
        {
            if (sc is not AssignmentSetClause a || a.Variable != null || a.Column == null) throw NotSupported(sc);
            var col = TargetColumn(target, a.Column);
            var value = a.AssignmentKind == AssignmentKind.Equals ? a.NewValue
                : new BinaryExpression
                {
                    FirstExpression = a.Column, SecondExpression = a.NewValue,
                    BinaryExpressionType = a.AssignmentKind == AssignmentKind.AddEquals ? BinaryExpressionType.Add : BinaryExpressionType.Subtract
                };
            return $"[{col.Name}] = {Translator.ToColumn(t.Expr(value, scope), col.Type)}";
        }).ToList();
        string where = u.WhereClause?.SearchCondition == null ? null : t.Bool(u.WhereClause.SearchCondition, scope);
        string sql = from == null
            ? $"UPDATE [{target.StoreName}] AS [{alias}] SET {string.Join(", ", sets)}" + (where == null ? "" : " WHERE " + where)
            : $"UPDATE [{target.StoreName}] AS [__target] SET {string.Join(", ", sets)} FROM {from} WHERE [{alias}].rowid = [__target].rowid" + (where == null ? "" : $" AND ({where})");
        Dml(sql, t, "UPDATE", target);
    }

    private void ExecDelete(DeleteStatement st)
    {
        var d = st.DeleteSpecification;
        if (d.OutputClause != null || d.OutputIntoClause != null || d.TopRowFilter != null || st.WithCtesAndXmlNamespaces != null) throw NotSupported(st);
        var t = new Translator(this);
        var scope = new Scope(null);
        string sql;
        if (d.FromClause != null)
        {
            string from = t.From(d.FromClause, scope);
            var src = FromTarget(d.Target, scope);
            string where = d.WhereClause?.SearchCondition == null ? "" : " WHERE " + t.Bool(d.WhereClause.SearchCondition, scope);
            sql = $"DELETE FROM [{src.Table.StoreName}] WHERE rowid IN (SELECT [{src.Alias}].rowid FROM {from}{where})";
            Dml(sql, t, "DELETE", src.Table);
            return;
        }
        var target = Target(d.Target);
        string alias = ((NamedTableReference)d.Target).SchemaObject.BaseIdentifier.Value;
        scope.Sources.Add(new Source { Alias = alias, Table = target, Columns = target.Columns });
        sql = $"DELETE FROM [{target.StoreName}] AS [{alias}]" + (d.WhereClause?.SearchCondition == null ? "" : " WHERE " + t.Bool(d.WhereClause.SearchCondition, scope));
        Dml(sql, t, "DELETE", target);
    }

    private long Dml(string sql, Translator t, string verb, TableInfo target)
    {
        using var cmd = Command(sql, t);
        long n = Guard(() => cmd.ExecuteNonQuery(), verb, target);
        RowCount = n;
        if (!NoCount) _items.Add(new RowCountItem { Count = n });
        return n;
    }

    // ---------------------------------------------------------------- transactions and errors

    private void RollbackAll()
    {
        if (TranCount == 0) return;
        TranCount = 0;
        using (var cmd = _c.CreateCommand())
        {
            cmd.CommandText = "ROLLBACK";
            try { cmd.ExecuteNonQuery(); } catch (SqliteException) { }
        }
        _e.LoadCatalog(_c);   // DDL inside the transaction is undone too
        var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = _c.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM temp.sqlite_master WHERE type = 'table'";
            using var r = cmd.ExecuteReader();
            while (r.Read()) live.Add(r.GetString(0));
        }
        foreach (var name in _temp.Keys.Where(k => !live.Contains(k)).ToList()) _temp.Remove(name);
    }

    /// <summary>Turns a SQLite error into the SQL Server error the client would see.</summary>
    private SqlErrorException MapError(SqliteException ex, string verb, TableInfo target)
    {
        var own = SqlErrorException.Decode(ex.Message);
        if (own != null) return own;
        string m = ex.Message;
        int q = m.IndexOf('\'');
        string inner = q >= 0 && m.EndsWith("'.") ? m[(q + 1)..^2] : m;
        string detail = inner[(inner.IndexOf(':') + 1)..].Trim();
        string db = _e.DbName;
        TableInfo Table(string name) => (name.StartsWith('#') ? _temp.GetValueOrDefault(name) : _e.Tables.GetValueOrDefault(name)) ?? target;
        SqlErrorException Stmt(int n, string msg) => new(n, msg) { StatementLevel = true };
        switch (ex.SqliteExtendedErrorCode)
        {
            case 1555: case 2067:   // SQLITE_CONSTRAINT_PRIMARYKEY, _UNIQUE: "T.a, T.b"
            {
                var cols = detail.Split(',').Select(c => c.Trim()).ToList();
                var t = Table(cols[0].Split('.')[0]);
                if (t == null) break;
                var (kind, name) = t.FindUnique(cols.Select(c => c[(c.IndexOf('.') + 1)..]));
                return kind == "INDEX"
                    ? Stmt(2601, $"Cannot insert duplicate key row in object '{t.QualifiedName}' with unique index '{name}'.")
                    : Stmt(2627, $"Violation of {kind} constraint '{name}'. Cannot insert duplicate key in object '{t.QualifiedName}'.");
            }
            // Because the violated key is not known, the message names the first matching foreign
            // key found. SQL Server names the constraint that was actually violated.
            case 787:               // SQLITE_CONSTRAINT_FOREIGNKEY (SQLite does not say which one)
            {
                if (target == null) break;
                if (verb == "DELETE" || (verb == "UPDATE" && target.ForeignKeys.Count == 0))
                {
                    var (child, fk) = _e.Tables.Values.SelectMany(x => x.ForeignKeys.Select(f => (x, f))).FirstOrDefault(x => TableInfo.Eq(x.f.RefTable, target.Name));
                    return Stmt(547, $"The {verb} statement conflicted with the REFERENCE constraint \"{fk?.Name}\". The conflict occurred in database \"{db}\", table \"dbo.{child?.Name}\", column '{fk?.Columns[0]}'.");
                }
                var own2 = target.ForeignKeys.FirstOrDefault();
                return Stmt(547, $"The {verb} statement conflicted with the FOREIGN KEY constraint \"{own2?.Name}\". The conflict occurred in database \"{db}\", table \"dbo.{own2?.RefTable}\", column '{own2?.RefColumns[0]}'.");
            }
            case 1299:              // SQLITE_CONSTRAINT_NOTNULL: "T.col"
            {
                int dot = detail.IndexOf('.');
                var t = Table(detail[..dot]);
                string where = t != null && t.IsTemp ? "tempdb.dbo." + t.Name : $"{db}.dbo.{t?.Name ?? detail[..dot]}";
                return Stmt(515, $"Cannot insert the value NULL into column '{detail[(dot + 1)..]}', table '{where}'; column does not allow nulls. {(verb == "UPDATE" ? "UPDATE" : "INSERT")} fails.");
            }
            case 275:               // SQLITE_CONSTRAINT_CHECK: constraint name
            {
                if (detail.StartsWith("__len__")) return Stmt(8152, "String or binary data would be truncated.");
                if (detail.StartsWith("__range__"))
                    return Stmt(8115, $"Arithmetic overflow error converting expression to data type {target?.Column(detail[9..])?.Type.Name ?? "numeric"}.");
                var ck = target?.Checks.Find(c => TableInfo.Eq(c.Name, detail));
                return Stmt(547, $"The {verb} statement conflicted with the CHECK constraint \"{detail}\". The conflict occurred in database \"{db}\", table \"{target?.QualifiedName}\"" +
                                 (ck?.Column != null ? $", column '{ck.Column}'." : "."));
            }
        }
        if (inner.StartsWith("no such table: ")) return new SqlErrorException(208, $"Invalid object name '{inner[15..]}'.");
        if (inner.StartsWith("no such column: ")) return new SqlErrorException(207, $"Invalid column name '{inner[16..]}'.");
        if (ex.SqliteErrorCode == 5 || ex.SqliteErrorCode == 6) return new SqlErrorException(1222, "Lock request time out period exceeded.");
        return new SqlErrorException(50000, "SQLite: " + inner);
    }

    // ---------------------------------------------------------------- DDL

    /// <summary>DDL runs under a savepoint with the catalogue update and the sys.* refresh.</summary>
    private void Ddl(Action action)
    {
        Run("SAVEPOINT ss_ddl");
        try
        {
            action();
            _e.SysStale = true;
            Run("RELEASE ss_ddl");
        }
        catch
        {
            Run("ROLLBACK TO ss_ddl");
            Run("RELEASE ss_ddl");
            _e.LoadCatalog(_c);
            throw;
        }
    }

    private void ExecCreateTable(CreateTableStatement ct)
    {
        string name = ct.SchemaObjectName.BaseIdentifier.Value;
        bool temp = name.StartsWith('#');
        if (temp ? _temp.ContainsKey(name) : _e.Tables.ContainsKey(name) || _e.Procs.ContainsKey(name))
            throw new SqlErrorException(2714, $"There is already an object named '{name}' in the database.");
        var t = new TableInfo { Name = name, IsTemp = temp };
        AddElements(t, ct.Definition);
        if (temp)
        {
            t.ObjectId = _tempIds--;
            Run(t.CreateSql(name));
            foreach (var ix in t.Indexes) Run(t.IndexSql(ix));
            _temp[name] = t;
            return;
        }
        Ddl(() =>
        {
            t.ObjectId = _e.NextObjectId();
            Run(t.CreateSql(name));
            foreach (var ix in t.Indexes) Run(t.IndexSql(ix));
            if (t.IdentityColumn is { Seed: not 1 } id) Run($"INSERT INTO sqlite_sequence (name, seq) VALUES ('{name.Replace("'", "''")}', {id.Seed - 1})");
            _e.SaveTable(_c, t);
        });
    }

    private void AddElements(TableInfo t, TableDefinition def)
    {
        var checks = new List<(string Name, BooleanExpression Condition, string Column)>();
        foreach (var cd in def.ColumnDefinitions)
        {
            if (cd.ComputedColumnExpression != null) throw NotSupported(cd);
            if (t.Column(cd.ColumnIdentifier.Value) != null)
                throw new SqlErrorException(2705, $"Column names in each table must be unique. Column name '{cd.ColumnIdentifier.Value}' in table '{t.Name}' is specified more than once.");
            var c = new ColumnInfo { Name = cd.ColumnIdentifier.Value, Type = SqlType.From(cd.DataType) };
            c.CaseSensitive = cd.Collation?.Value.Contains("_CS", StringComparison.OrdinalIgnoreCase) == true;
            if (cd.IdentityOptions != null)
            {
                c.Identity = true;
                c.Nullable = false;
                if (cd.IdentityOptions.IdentitySeed != null) c.Seed = Values.ToLong(Eval(cd.IdentityOptions.IdentitySeed).Value);
            }
            if (cd.DefaultConstraint != null) c.Default = ConstantSql(cd.DefaultConstraint.Expression, c.Type);
            t.Columns.Add(c);
            foreach (var k in cd.Constraints) AddConstraint(t, k, c.Name, checks);
            if (cd.Index != null) throw NotSupported(cd.Index);
        }
        foreach (var k in def.TableConstraints) AddConstraint(t, k, null, checks);
        foreach (var ix in def.Indexes)
            t.Indexes.Add(Key(t, ix.Name.Value, ix.Unique, ix.Columns, ix.FilterPredicate));
        foreach (var (name, condition, column) in checks)
            t.Checks.Add(new CheckInfo { Name = name, Column = column, Sql = ConstantTranslator().Bool(condition, OwnColumns(t)) });
    }

    private Translator ConstantTranslator() => new(this) { ConstantOnly = true };

    private static Scope OwnColumns(TableInfo t)
    {
        var scope = new Scope(null);
        scope.Sources.Add(new Source { Alias = null, Table = t, Columns = t.Columns });
        return scope;
    }

    private string ConstantSql(ScalarExpression e, SqlType type) => Translator.ToColumn(ConstantTranslator().Expr(e, null), type);

    private KeyInfo Key(TableInfo t, string name, bool unique, IList<ColumnWithSortOrder> cols, BooleanExpression filter)
    {
        var key = new KeyInfo { Name = name, Unique = unique };
        foreach (var c in cols)
        {
            key.Columns.Add(t.Column(ColumnName(c.Column))?.Name ?? throw new SqlErrorException(1911, $"Column name '{ColumnName(c.Column)}' does not exist in the target table or view."));
            key.Descending.Add(c.SortOrder == SortOrder.Descending);
        }
        if (filter != null) key.Where = ConstantTranslator().Bool(filter, OwnColumns(t));
        return key;
    }

    private void AddConstraint(TableInfo t, ConstraintDefinition k, string column, List<(string, BooleanExpression, string)> checks)
    {
        string name = k.ConstraintIdentifier?.Value;
        switch (k)
        {
            case NullableConstraintDefinition n:
                t.Column(column).Nullable = n.Nullable;
                break;
            case UniqueConstraintDefinition u:
            {
                var key = u.Columns.Count > 0 ? Key(t, name, true, u.Columns, null) : new KeyInfo { Name = name, Unique = true, Columns = { column }, Descending = { false } };
                if (u.IsPrimaryKey)
                {
                    if (t.PrimaryKey != null) throw new SqlErrorException(8110, $"Cannot add multiple PRIMARY KEY constraints to table '{t.Name}'.");
                    // The generated name is fixed and readable. SQL Server adds a generated
                    // hexadecimal suffix to the names it makes up for unnamed PRIMARY KEY and
                    // UNIQUE constraints.
                    key.Name ??= "PK__" + t.Name;
                    t.PrimaryKey = key;
                    foreach (var c in key.Columns) t.Column(c).Nullable = false;
                }
                else
                {
                    key.Name ??= $"UQ__{t.Name}__{string.Join("_", key.Columns)}";
                    t.Uniques.Add(key);
                }
                break;
            }
            case ForeignKeyConstraintDefinition f:
            {
                string refName = f.ReferenceTableName.BaseIdentifier.Value;
                var rt = TableInfo.Eq(refName, t.Name) ? t : _e.Tables.GetValueOrDefault(refName)
                         ?? throw new SqlErrorException(1767, $"Foreign key '{name}' references invalid table '{refName}'.");
                var fk = new ForeignKeyInfo
                {
                    Name = name ?? $"FK__{t.Name}__{rt.Name}", RefTable = rt.Name,
                    Columns = f.Columns.Count > 0 ? f.Columns.Select(i => t.Column(i.Value)?.Name ?? throw new SqlErrorException(1769, $"Foreign key '{name}' references invalid column '{i.Value}' in referencing table '{t.Name}'.")).ToList() : new List<string> { column },
                    OnDelete = Action(f.DeleteAction), OnUpdate = Action(f.UpdateAction)
                };
                // When no referenced columns are given, a table without a primary key falls back
                // to its identity column. SQL Server uses only the primary key and rejects the
                // foreign key if there is none.
                fk.RefColumns = f.ReferencedTableColumns.Count > 0
                    ? f.ReferencedTableColumns.Select(i => rt.Column(i.Value)?.Name ?? throw new SqlErrorException(1770, $"Foreign key '{fk.Name}' references invalid column '{i.Value}' in referenced table '{rt.Name}'.")).ToList()
                    : rt.PrimaryKey?.Columns.ToList() ?? (rt.IdentityColumn is { } id ? new List<string> { id.Name } : new List<string>());
                var (kind, _) = rt.FindUnique(fk.RefColumns);
                if (fk.RefColumns.Count == 0 || kind == "INDEX" && !rt.Indexes.Any(i => i.Unique && i.Where == null && i.Columns.Count == fk.RefColumns.Count && i.Columns.All(c => fk.RefColumns.Contains(c, StringComparer.OrdinalIgnoreCase))))
                    throw new SqlErrorException(1776, $"There are no primary or candidate keys in the referenced table 'dbo.{rt.Name}' that match the referencing column list in the foreign key '{fk.Name}'.");
                t.ForeignKeys.Add(fk);
                break;
            }
            case CheckConstraintDefinition ck:
                checks.Add((name ?? $"CK__{t.Name}__{t.Checks.Count + checks.Count + 1}", ck.CheckCondition, column));
                break;
            case DefaultConstraintDefinition d:
            {
                var col = t.Column(d.Column?.Value ?? column) ?? throw new SqlErrorException(1752, "Column for the DEFAULT constraint is not valid.");
                col.Default = ConstantSql(d.Expression, col.Type);
                break;
            }
            default:
                throw NotSupported(k);
        }
    }

    private static string Action(DeleteUpdateAction a) => a switch
    {
        DeleteUpdateAction.Cascade => "CASCADE", DeleteUpdateAction.SetNull => "SET NULL",
        DeleteUpdateAction.SetDefault => "SET DEFAULT", _ => "NO ACTION"
    };

    private void ExecDropTable(DropTableStatement d)
    {
        foreach (var o in d.Objects)
        {
            string name = o.BaseIdentifier.Value;
            if (name.StartsWith('#'))
            {
                if (_temp.Remove(name)) Run($"DROP TABLE temp.[{name}]");
                else if (!d.IsIfExists) throw new SqlErrorException(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.");
                continue;
            }
            if (!_e.Tables.TryGetValue(name, out var t))
            {
                if (d.IsIfExists) continue;
                throw new SqlErrorException(3701, $"Cannot drop the table '{string.Join(".", o.Identifiers.Select(i => i.Value))}', because it does not exist or you do not have permission.");
            }
            if (_e.Tables.Values.FirstOrDefault(x => x != t && x.ForeignKeys.Any(f => TableInfo.Eq(f.RefTable, t.Name))) is { } child)
                throw new SqlErrorException(3726, $"Could not drop object 'dbo.{t.Name}' because it is referenced by a FOREIGN KEY constraint ({child.Name}).");
            Ddl(() =>
            {
                Run($"DROP TABLE [{t.Name}]");
                _e.DropObject(_c, t.Name);
            });
        }
    }

    private void ExecCreateIndex(CreateIndexStatement ci)
    {
        var t = Target(new NamedTableReference { SchemaObject = ci.OnName });
        if (t.Indexes.Any(i => TableInfo.Eq(i.Name, ci.Name.Value)))
            throw new SqlErrorException(1913, $"The operation failed because an index or statistics with name '{ci.Name.Value}' already exists on table '{t.QualifiedName}'.");
        var key = Key(t, ci.Name.Value, ci.Unique, ci.Columns, ci.FilterPredicate);
        if (t.IsTemp)
        {
            Run(t.IndexSql(key));
            t.Indexes.Add(key);
            return;
        }
        var copy = t.Clone();
        copy.Indexes.Add(key);
        Ddl(() =>
        {
            Run(copy.IndexSql(key));
            _e.SaveTable(_c, copy);
        });
    }

    private void ExecCreateProc(ProcedureStatementBody p)
    {
        string name = p.ProcedureReference.Name.BaseIdentifier.Value;
        bool exists = _e.Procs.TryGetValue(name, out var old);
        if (p is CreateProcedureStatement && exists || !exists && _e.Tables.ContainsKey(name))
            throw new SqlErrorException(2714, $"There is already an object named '{name}' in the database.");
        if (p is AlterProcedureStatement && !exists) throw new SqlErrorException(208, $"Invalid object name '{name}'.");
        var info = new ProcInfo { Name = name, ObjectId = old?.ObjectId ?? _e.NextObjectId(), Text = _frame.Text.Substring(p.StartOffset, p.FragmentLength) };
        Ddl(() => _e.SaveProc(_c, info));
    }

    // ---------------------------------------------------------------- SQLite functions

    private static object Guarded(Func<object> f)
    {
        try { return f(); }
        catch (SqlErrorException e) { throw new InvalidOperationException(e.Encode()); }
    }

    private static object Num(decimal d, object like) => like is long ? (object)(long)d : (double)d;

    private void RegisterFunctions()
    {
        var c = _c;
        c.CreateFunction("ss_dt", (object x) => Guarded(() => x == null ? null : Values.Dt(Values.ParseDate(x))), true);
        c.CreateFunction("ss_date", (object x) => Guarded(() => x == null ? null : Values.Dt(Values.ParseDate(x).Date)), true);
        c.CreateFunction("ss_bit", (object x) => Guarded(() => x == null ? null : Values.ToBool(x) ? 1L : 0L), true);
        c.CreateFunction("ss_dateadd", (string p, object n, object d) =>
            Guarded(() => n == null || d == null ? null : Values.Dt(Values.DateAdd(p, Values.ToLong(n), Values.ParseDate(d)))), true);
        c.CreateFunction("ss_datediff", (string p, object a, object b) =>
            Guarded(() => a == null || b == null ? null : Values.DateDiff(p, Values.ParseDate(a), Values.ParseDate(b))), true);
        c.CreateFunction("ss_datepart", (string p, object d) => Guarded(() => d == null ? null : Values.DatePartOf(p, Values.ParseDate(d))), true);
        c.CreateFunction("ss_round", (object x, object n) => Guarded(() =>
        {
            if (x == null || n == null) return null;
            decimal v = Values.ToDecimal(x), f = (decimal)Math.Pow(10, -Values.ToLong(n));
            return Num(Math.Round(v / f, MidpointRounding.AwayFromZero) * f, x);
        }), true);
        c.CreateFunction("ss_floor", (object x) => x == null ? null : Num(Math.Floor(Values.ToDecimal(x)), x), true);
        c.CreateFunction("ss_ceiling", (object x) => x == null ? null : Num(Math.Ceiling(Values.ToDecimal(x)), x), true);
        c.CreateFunction("ss_charindex", (object find, object s, object start) =>
        {
            if (find == null || s == null) return null;
            int from = Math.Max(1, (int)Values.ToLong(start ?? 1L)) - 1;
            string text = Values.ToText(s);
            // The search is always case-insensitive. SQL Server follows the collation of the
            // inputs, so under a case-sensitive collation CHARINDEX('A', 'a') gives 0.
            return from > text.Length ? 0L : (object)(long)(text.IndexOf(Values.ToText(find), from, StringComparison.OrdinalIgnoreCase) + 1);
        }, true);
        c.CreateFunction("ss_quotename", (object s, object q) =>
        {
            if (s == null) return null;
            string quote = q == null ? "[" : Values.ToText(q);
            string text = Values.ToText(s);
            // Any quote character other than ' or " gives brackets, and the input length is not
            // limited. SQL Server also accepts characters such as ( or {. It returns NULL for
            // characters it does not accept and for input longer than 128 characters.
            return quote switch
            {
                "'" => "'" + text.Replace("'", "''") + "'",
                "\"" => "\"" + text.Replace("\"", "\"\"") + "\"",
                _ => "[" + text.Replace("]", "]]") + "]"
            };
        }, true);
        c.CreateFunction("ss_newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
        c.CreateFunction("ss_getvar", (string name) => Guarded(() => Values.ToSqlite(Var(name).Value)));
        c.CreateFunction("ss_col_length", (object table, object column) => Guarded(() =>
        {
            if (table == null || column == null) return null;
            var col = TableByName(Values.ToText(table))?.Column(Values.ToText(column));
            return col == null ? null : (long)col.Type.ByteLength;
        }));
        c.CreateFunction("ss_object_id", (object name, object type) => Guarded(() => name == null ? null : ObjectId(Values.ToText(name), type == null ? null : Values.ToText(type).Trim().ToUpperInvariant())));
    }

    /// <summary>Splits "[dbo].[T]", "dbo.T" or "tempdb..#T" into its parts.</summary>
    private static List<string> SplitName(string s)
    {
        var parts = new List<string>();
        var cur = new StringBuilder();
        char close = '\0';
        foreach (char ch in s.Trim())
        {
            if (close != '\0') { if (ch == close) close = '\0'; else cur.Append(ch); }
            else if (ch == '[') close = ']';
            else if (ch == '"') close = '"';
            else if (ch == '.') { parts.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        parts.Add(cur.ToString());
        return parts;
    }

    private TableInfo TableByName(string text)
    {
        var p = SplitName(text);
        string name = p[^1], schema = p.Count >= 2 ? p[^2] : "";
        if (name.StartsWith('#')) return _temp.GetValueOrDefault(name);
        if (TableInfo.Eq(schema, "sys")) return Engine.SysViews.GetValueOrDefault(name);
        return schema == "" || TableInfo.Eq(schema, "dbo") ? _e.Tables.GetValueOrDefault(name) : null;
    }

    private object ObjectId(string text, string type)
    {
        // Only the last two name parts count here, so a database part is ignored: 'otherdb.dbo.T'
        // finds this database's T. Only types U and P find anything, and sys names give null. SQL
        // Server looks in the named database and also finds other object types and system views.
        var p = SplitName(text);
        string name = p[^1], schema = p.Count >= 2 ? p[^2] : "";
        if (name.StartsWith('#')) return type is null or "U" && _temp.TryGetValue(name, out var tt) ? (long)tt.ObjectId : null;
        if (schema != "" && !TableInfo.Eq(schema, "dbo")) return null;
        if (type is null or "U" && _e.Tables.TryGetValue(name, out var t)) return (long)t.ObjectId;
        if (type is null or "P" && _e.Procs.TryGetValue(name, out var proc)) return (long)proc.ObjectId;
        return null;
    }
}
