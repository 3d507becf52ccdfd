// Stand-in for SQL Server: runs the T-SQL that the program sends, as it is written, on SQLite.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer;

/// <summary>
/// Runs T-SQL batches on SQLite. Execute strips comments, Split cuts the batch into statements, and
/// Run evaluates each IF condition as a SELECT and skips BEGIN and END. Every other statement is
/// rewritten by Translate and run, and its rows are gathered as ResultSets, with SQLite's type
/// names, for Tds to send. T-SQL that SQLite cannot read fails here, where SQL Server would run it,
/// unless it is one of the forms that Translate rewrites.
/// </summary>
class ResultSet
{
    public List<string> Names = new();
    public List<string> Types = new();
    public List<object[]> Rows = new();
}

/// <summary>
/// Runs one batch on the client's own SQLite connection: splits it into statements, evaluates
/// IF conditions and rewrites the T-SQL forms that SQLite lacks.
/// </summary>
class TSql
{
    static readonly HashSet<string> StatementStarts = new(StringComparer.OrdinalIgnoreCase)
        { "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "ALTER", "DROP", "CREATE", "BEGIN", "END" };

    // Each pattern's first alternative matches a string literal, which is passed over unchanged.
    const string Literal = @"'(?:[^']|'')*'";
    static readonly Regex Comment = new(Literal + @"|--[^\n]*");
    static readonly Regex Word = new(Literal + @"|\[[^\]]*\]|""[^""]*""|(?<!\w)[A-Za-z_]\w*|[();]");
    static readonly Regex TempName = new(Literal + @"|(?<![\w""])(#\w+)");
    static readonly Regex ObjectId = new(@"OBJECT_ID\(\s*'(?:tempdb\.\.)?([^']*)'\s*\)", RegexOptions.IgnoreCase);
    static readonly Regex InformationSchemaColumns = new(@"INFORMATION_SCHEMA\.COLUMNS", RegexOptions.IgnoreCase);
    static readonly Regex SelectInto = new(@"^SELECT\s+(.*?)\s+INTO\s+(#?\w+)\s+(FROM\b.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex UpdateFrom = new(@"^UPDATE\s+(\w+)\s+SET\s+(.*?)\s+FROM\s+(.*?)\s+WHERE\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    readonly SqliteConnection db;
    public List<ResultSet> Results = new();
    public int RowsAffected;

    public TSql(SqliteConnection db) => this.db = db;

    public void Execute(string batch, Dictionary<string, object> parameters)
    {
        var statements = Split(Comment.Replace(batch, m => m.Value.StartsWith("'") ? m.Value : ""));
        Run(statements, 0, statements.Count, parameters);
    }

    /// <summary>Statements follow one another with or without semicolons: each starts at a keyword outside brackets.</summary>
    static List<string> Split(string batch)
    {
        var statements = new List<string>();
        int depth = 0, start = 0;
        bool insertWaitsForSelect = false;
        foreach (Match m in Word.Matches(batch))
        {
            string word = m.Value;
            if (word == "(") depth++;
            else if (word == ")") depth--;
            else if (depth > 0) continue;
            else if (word == ";" || StatementStarts.Contains(word))
            {
                if (insertWaitsForSelect && word.Equals("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    insertWaitsForSelect = false;
                    continue;
                }
                statements.Add(batch[start..m.Index]);
                start = word == ";" ? m.Index + 1 : m.Index;
                insertWaitsForSelect = word.Equals("INSERT", StringComparison.OrdinalIgnoreCase);
            }
            else if (word.Equals("VALUES", StringComparison.OrdinalIgnoreCase)) insertWaitsForSelect = false;
        }
        statements.Add(batch[start..]);
        return statements.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }

    static string FirstWord(string statement) => Regex.Match(statement, @"^\w+").Value.ToUpperInvariant();

    void Run(List<string> statements, int from, int to, Dictionary<string, object> parameters)
    {
        for (int i = from; i < to; i++)
        {
            switch (FirstWord(statements[i]))
            {
                case "IF":
                    int end = EndOfUnit(statements, i + 1);
                    if (Convert.ToInt64(Command("SELECT " + statements[i][2..], parameters).ExecuteScalar()) != 0)
                        Run(statements, i + 1, end, parameters);
                    i = end - 1;
                    break;
                case "BEGIN":
                // A BEGIN TRANSACTION also starts with BEGIN, so it is passed over and no
                // transaction is opened, unlike SQL Server.
                case "END":
                    break;
                default:
                    Statement(statements[i], parameters);
                    break;
            }
        }
    }

    /// <summary>The index after the statement, or BEGIN ... END block, that an IF governs.</summary>
    static int EndOfUnit(List<string> statements, int i)
    {
        if (FirstWord(statements[i]) == "IF") return EndOfUnit(statements, i + 1);
        if (FirstWord(statements[i]) != "BEGIN") return i + 1;
        for (int depth = 0; ; i++)
        {
            if (FirstWord(statements[i]) == "BEGIN") depth++;
            else if (FirstWord(statements[i]) == "END" && --depth == 0) return i + 1;
        }
    }

    void Statement(string statement, Dictionary<string, object> parameters)
    {
        using var reader = Command(statement, parameters).ExecuteReader();
        if (reader.FieldCount == 0)
        {
            RowsAffected += Math.Max(reader.RecordsAffected, 0);
            return;
        }
        var result = new ResultSet();
        for (int i = 0; i < reader.FieldCount; i++) result.Names.Add(reader.GetName(i));
        while (reader.Read())
        {
            if (result.Rows.Count == 0)
                for (int i = 0; i < reader.FieldCount; i++) result.Types.Add(reader.GetDataTypeName(i).ToUpperInvariant());
            var row = new object[reader.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            result.Rows.Add(row);
        }
        if (result.Rows.Count == 0) result.Types.AddRange(result.Names.Select(_ => ""));
        RowsAffected += result.Rows.Count;
        Results.Add(result);
    }

    SqliteCommand Command(string statement, Dictionary<string, object> parameters)
    {
        var command = db.CreateCommand();
        command.CommandText = Translate(statement);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    static string Translate(string sql)
    {
        sql = ObjectId.Replace(sql, "(SELECT name FROM sqlite_temp_master WHERE name = '$1' UNION ALL SELECT name FROM sqlite_master WHERE name = '$1')");
        sql = InformationSchemaColumns.Replace(sql, "(SELECT t.name AS TABLE_NAME, c.name AS COLUMN_NAME FROM sqlite_master t JOIN pragma_table_info(t.name) c WHERE t.type = 'table')");
        sql = SelectInto.Replace(sql, "CREATE TEMP TABLE $2 AS SELECT $1 $3");
        var update = UpdateFrom.Match(sql);
        var target = update.Success ? Regex.Match(update.Groups[3].Value, @"(\[?\w+\]?)\s+(?:AS\s+)?" + update.Groups[1].Value + @"\b", RegexOptions.IgnoreCase) : null;
        if (target is { Success: true })
        {
            // UPDATE alias SET ... FROM Table alias JOIN ... becomes an update of the table's rows that the join finds.
            string alias = update.Groups[1].Value;
            string assignments = Regex.Replace(update.Groups[2].Value, @"(^|,)\s*" + alias + @"\.", "$1 ", RegexOptions.IgnoreCase);
            sql = $"UPDATE {target.Groups[1].Value} SET {assignments} WHERE rowid IN (SELECT {alias}.rowid FROM {update.Groups[3].Value} WHERE {update.Groups[4].Value}\n)";
        }
        return TempName.Replace(sql, m => m.Groups[1].Success ? "\"" + m.Groups[1].Value + "\"" : m.Value);
    }
}
