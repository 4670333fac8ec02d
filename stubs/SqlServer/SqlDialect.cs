// The SQL Server dialect that Entity Framework 6 sends for the plug-in's model, rewritten for PostgreSQL.
using System.Text;

namespace SqlServerStandIn;

public static class SqlDialect
{
    private enum Kind { Space, Word, Quoted, String, Number, Binary, Parameter, Variable, Symbol }

    private sealed record Token(Kind Kind, string Text, string Value);

    public sealed record Statement(string Sql, List<string> Parameters);

    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["int"] = "integer", ["bigint"] = "bigint", ["smallint"] = "smallint", ["tinyint"] = "smallint",
        ["bit"] = "boolean", ["datetime"] = "timestamp", ["datetime2"] = "timestamp", ["smalldatetime"] = "timestamp",
        ["date"] = "date", ["time"] = "time", ["float"] = "double precision", ["real"] = "real",
        ["uniqueidentifier"] = "uuid", ["decimal"] = "numeric", ["numeric"] = "numeric", ["money"] = "numeric(19,4)",
        ["nvarchar"] = "varchar", ["varchar"] = "varchar", ["nchar"] = "char", ["char"] = "char",
        ["ntext"] = "text", ["text"] = "text", ["varbinary"] = "bytea", ["binary"] = "bytea", ["image"] = "bytea"
    };

    /// <summary>The answer to a server probe that PostgreSQL has no counterpart for, or null.</summary>
    public static int? Probe(string statement)
    {
        string text = statement.ToLowerInvariant();
        if (text.Contains("serverproperty") && text.Contains("engineedition"))
        {
            // Any statement that mentions both words gets 3 here; SQL Server's
            // SERVERPROPERTY('EngineEdition') reports the edition of the running instance.
            return 3; // an on-premises edition
        }
        if (text.Contains("db_id(") || text.Contains("sys.databases"))
        {
            // Every DB_ID or sys.databases probe gets 1 here, whatever database it names; in SQL
            // Server, DB_ID gives NULL for a database that does not exist.
            return 1; // the login's database exists
        }
        return null;
    }

    /// <summary>Splits a batch into statements: at top-level semicolons and where a new statement begins.</summary>
    public static IEnumerable<string> Split(string sql)
    {
        var current = new StringBuilder();
        string first = null, previous = null;
        int depth = 0;
        foreach (Token token in Tokenize(sql))
        {
            if (token.Kind == Kind.Symbol && depth == 0 && token.Text == ";")
            {
                if (first != null) { yield return current.ToString(); }
                current.Clear();
                first = previous = null;
                continue;
            }
            if (token.Kind == Kind.Word && depth == 0 && first != null && previous != "ON" && StartsStatement(token.Value, first))
            {
                yield return current.ToString();
                current.Clear();
                first = null;
            }
            if (token.Kind == Kind.Symbol)
            {
                depth += token.Text == "(" ? 1 : token.Text == ")" ? -1 : 0;
            }
            if (token.Kind != Kind.Space)
            {
                first ??= token.Value;
                previous = token.Value;
            }
            current.Append(Original(token));
        }
        if (first != null)
        {
            yield return current.ToString();
        }
    }

    private static bool StartsStatement(string word, string first)
    {
        return word is "INSERT" or "UPDATE" or "DELETE" or "CREATE" or "ALTER" or "DROP" or "DECLARE" ||
               word == "SELECT" && first is "INSERT" or "UPDATE" or "DELETE";
    }

    /// <summary>Rewrites one statement; @parameters become $1.. in the order of <see cref="Statement.Parameters"/>.</summary>
    public static Statement Rewrite(string statement, long lastRowCount)
    {
        List<Token> tokens = Tokenize(statement).ToList();
        var parameters = new List<string>();
        var before = new Dictionary<int, string>();
        var after = new Dictionary<int, string>();
        string firstWord = tokens.FirstOrDefault(x => x.Kind == Kind.Word)?.Value;
        bool ddl = firstWord is "CREATE" or "ALTER" && tokens.Any(x => x.Value == "TABLE");
        var output = new StringBuilder();

        for (int i = 0; i < tokens.Count; i++)
        {
            if (before.TryGetValue(i, out string prefix)) { output.Append(prefix); }
            Token token = tokens[i];
            Token previous = Neighbour(tokens, i, -1);
            Token next = Neighbour(tokens, i, 1);
            string text = token.Text;
            switch (token.Kind)
            {
                case Kind.Quoted when ddl && previous?.Kind == Kind.Quoted && Types.TryGetValue(token.Value, out string type):
                    text = type;
                    int open = NextIndex(tokens, i);
                    if (open >= 0 && tokens[open].Text == "(")
                    {
                        int close = Closing(tokens, open + 1);
                        string arguments = string.Concat(tokens.Skip(open + 1).Take(close - open - 1).Select(x => x.Text)).Trim();
                        text = type is "bytea" or "timestamp" or "time" ? type
                            : arguments.Equals("max", StringComparison.OrdinalIgnoreCase) ? "text"
                            : type + "(" + arguments + ")";
                        i = close;
                    }
                    break;
                case Kind.Word when token.Value == "INSERT" && next?.Value != "INTO":
                    text += " INTO";
                    break;
                case Kind.Word when token.Value == "DELETE" && next?.Value != "FROM" && previous?.Value != "ON":
                    text += " FROM";
                    break;
                case Kind.Word when token.Value == "TOP" && previous?.Value is "SELECT" or "DISTINCT":
                {
                    int limitAt = NextIndex(tokens, i);
                    string count = tokens[limitAt].Text;
                    int last = limitAt;
                    if (count == "(")
                    {
                        last = Closing(tokens, limitAt + 1);
                        count = string.Concat(tokens.Skip(limitAt + 1).Take(last - limitAt - 1).Select(x => x.Kind == Kind.Parameter ? Parameter(parameters, x.Value) : x.Text));
                    }
                    else if (tokens[limitAt].Kind == Kind.Parameter)
                    {
                        count = Parameter(parameters, tokens[limitAt].Value);
                    }
                    int end = Closing(tokens, i);
                    before[end] = (before.TryGetValue(end, out string existing) ? existing : "") + " LIMIT " + count;
                    text = "";
                    i = last;
                    break;
                }
                case Kind.Word when token.Value == "SCOPE_IDENTITY":
                    // PostgreSQL's lastval gives the value most recently taken from any sequence
                    // in the session, while SQL Server's SCOPE_IDENTITY is limited to identity
                    // values inserted in the current scope.
                    text = "lastval";
                    break;
                case Kind.Word when token.Value == "IDENTITY" && ddl:
                    text = "GENERATED BY DEFAULT AS IDENTITY";
                    break;
                case Kind.Word when token.Value is "COUNT" or "COUNT_BIG" && next?.Text == "(":
                {
                    int close = Closing(tokens, NextIndex(tokens, i) + 1);
                    text = "CAST(COUNT";
                    after[close] = " AS " + (token.Value == "COUNT" ? "integer" : "bigint") + ")";
                    break;
                }
                case Kind.Word when token.Value == "BIT" && previous?.Value == "AS":
                    text = "boolean";
                    break;
                case Kind.Variable when token.Value == "@@ROWCOUNT":
                    // The count is fixed as a literal when the statement is rewritten, from the
                    // row count passed in; in SQL Server, @@ROWCOUNT is read at run time from the
                    // statement just before it in the batch.
                    text = lastRowCount.ToString();
                    break;
                case Kind.Parameter:
                    text = Parameter(parameters, token.Value);
                    break;
                case Kind.Symbol when token.Text == "+" && (previous?.Kind == Kind.String || next?.Kind == Kind.String):
                    text = "||";
                    break;
            }
            output.Append(text);
            if (after.TryGetValue(i, out string suffix)) { output.Append(suffix); }
        }
        if (before.TryGetValue(tokens.Count, out string tail)) { output.Append(tail); }
        return new Statement(output.ToString(), parameters);
    }

    private static string Parameter(List<string> parameters, string name)
    {
        int index = parameters.FindIndex(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            parameters.Add(name);
            index = parameters.Count - 1;
        }
        return "$" + (index + 1);
    }

    private static Token Neighbour(List<Token> tokens, int i, int step)
    {
        for (int j = i + step; j >= 0 && j < tokens.Count; j += step)
        {
            if (tokens[j].Kind != Kind.Space) { return tokens[j]; }
        }
        return null;
    }

    private static int NextIndex(List<Token> tokens, int i)
    {
        for (int j = i + 1; j < tokens.Count; j++)
        {
            if (tokens[j].Kind != Kind.Space) { return j; }
        }
        return -1;
    }

    /// <summary>
    /// The first ")" from <paramref name="from"/> on that closes a parenthesis opened before it: for an
    /// opening parenthesis' next token its match, for a SELECT the end of its query; the end if none.
    /// </summary>
    private static int Closing(List<Token> tokens, int from)
    {
        int depth = 0;
        for (int j = from; j < tokens.Count; j++)
        {
            if (tokens[j].Kind != Kind.Symbol) { continue; }
            if (tokens[j].Text == "(") { depth++; }
            if (tokens[j].Text == ")" && --depth < 0) { return j; }
        }
        return tokens.Count;
    }

    private static string Original(Token token)
    {
        return token.Kind switch
        {
            Kind.Quoted => "[" + token.Value.Replace("]", "]]") + "]",
            Kind.String => "N" + token.Text,
            Kind.Binary => "0x" + token.Value,
            _ => token.Text
        };
    }

    private static IEnumerable<Token> Tokenize(string sql)
    {
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            int start = i;
            if (char.IsWhiteSpace(c))
            {
                while (i < sql.Length && char.IsWhiteSpace(sql[i])) { i++; }
                yield return new Token(Kind.Space, sql[start..i], "");
            }
            else if (c == '-' && At(sql, i + 1) == '-')
            {
                while (i < sql.Length && sql[i] != '\n') { i++; }
                yield return new Token(Kind.Space, " ", "");
            }
            else if (c == '/' && At(sql, i + 1) == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
                yield return new Token(Kind.Space, " ", "");
            }
            else if (c == '\'' || (c is 'N' or 'n' && At(sql, i + 1) == '\''))
            {
                i = c == '\'' ? i + 1 : i + 2;
                var value = new StringBuilder();
                while (i < sql.Length)
                {
                    if (sql[i] == '\'' && At(sql, i + 1) == '\'') { value.Append('\''); i += 2; }
                    else if (sql[i] == '\'') { i++; break; }
                    else { value.Append(sql[i++]); }
                }
                yield return new Token(Kind.String, "'" + value.ToString().Replace("'", "''") + "'", value.ToString());
            }
            else if (c == '[')
            {
                var value = new StringBuilder();
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == ']' && At(sql, i + 1) == ']') { value.Append(']'); i += 2; }
                    else if (sql[i] == ']') { i++; break; }
                    else { value.Append(sql[i++]); }
                }
                yield return new Token(Kind.Quoted, "\"" + value.ToString().Replace("\"", "\"\"") + "\"", value.ToString());
            }
            else if (c == '"')
            {
                int end = sql.IndexOf('"', i + 1);
                i = end < 0 ? sql.Length : end + 1;
                yield return new Token(Kind.Quoted, sql[start..i], sql[(start + 1)..Math.Max(start + 1, i - 1)]);
            }
            else if (c == '0' && At(sql, i + 1) is 'x' or 'X')
            {
                i += 2;
                while (i < sql.Length && Uri.IsHexDigit(sql[i])) { i++; }
                string hex = sql[(start + 2)..i];
                yield return new Token(Kind.Binary, "decode('" + hex + "', 'hex')", hex);
            }
            else if (char.IsDigit(c))
            {
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) { i++; }
                yield return new Token(Kind.Number, sql[start..i], sql[start..i]);
            }
            else if (c == '@')
            {
                bool variable = At(sql, i + 1) == '@';
                i += variable ? 2 : 1;
                while (i < sql.Length && IsWordChar(sql[i])) { i++; }
                yield return new Token(variable ? Kind.Variable : Kind.Parameter, sql[start..i], variable ? sql[start..i].ToUpperInvariant() : sql[start..i]);
            }
            else if (IsWordChar(c))
            {
                while (i < sql.Length && IsWordChar(sql[i])) { i++; }
                yield return new Token(Kind.Word, sql[start..i], sql[start..i].ToUpperInvariant());
            }
            else
            {
                i++;
                yield return new Token(Kind.Symbol, c.ToString(), c.ToString());
            }
        }
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '#' or '$';

    private static char At(string text, int i) => i < text.Length ? text[i] : '\0';
}
