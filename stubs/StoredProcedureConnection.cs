// A stand-in for SQL Server's stored procedures, for the example and the tests; not part of the library.
// It is a SQLite connection on which "exec <name> @A,@B, @C OUT" runs the one SQLite statement registered
// under that name, and on which a SqlParameter (any DbParameter) binds by its name and value. Any other
// command text runs on SQLite unchanged.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class StoredProcedureConnection(string connectionString, IReadOnlyDictionary<string, string> procedures)
    : SqliteConnection(connectionString)
{
    // The same members the base command gets, or EF Core's own transactions fail.
    public override SqliteCommand CreateCommand()
        => new ProcedureCommand(procedures) { Connection = this, CommandTimeout = DefaultTimeout, Transaction = Transaction };
}

internal class ProcedureCommand : SqliteCommand
{
    private static readonly Regex Exec = new(@"^\s*exec\s+(?<name>\S+)(?<arguments>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Argument = new(@"^\s*@\w+(\s+OUT)?\s*$", RegexOptions.IgnoreCase);

    private readonly IReadOnlyDictionary<string, string> _procedures;
    private readonly List<DbParameter> _outputs = new();
    private readonly ProcedureParameters _parameters;

    public ProcedureCommand(IReadOnlyDictionary<string, string> procedures)
    {
        _procedures = procedures;
        _parameters = new ProcedureParameters(base.Parameters, _outputs);
    }

    public override SqliteParameterCollection Parameters => _parameters;

    [AllowNull]
    public override string CommandText
    {
        get => base.CommandText;
        set => base.CommandText = Translate(value);
    }

    private string Translate(string? text)
    {
        var exec = Exec.Match(text ?? "");
        if (!exec.Success)
            return text!;

        var name = Regex.Replace(exec.Groups["name"].Value, @"\[([^\]]*)\]", "$1");
        if (!_procedures.TryGetValue(name, out var statement))
            throw new InvalidOperationException($"Could not find stored procedure '{name}'.");

        var arguments = exec.Groups["arguments"].Value;
        if (arguments.Trim().Length > 0 && !arguments.Split(',').All(Argument.IsMatch))
            throw new InvalidOperationException($"Incorrect syntax in the arguments of '{name}': {arguments}");
        return statement;
    }

    // An output parameter takes its value from the same-named column of the statement's first row.
    public override int ExecuteNonQuery()
    {
        if (_outputs.Count == 0)
            return base.ExecuteNonQuery();

        using var reader = ExecuteReader();
        if (reader.Read())
            foreach (var output in _outputs)
                output.Value = reader[output.ParameterName.TrimStart('@')];
        return reader.RecordsAffected;
    }
}

// SQLite binds from the command's own collection, so the parameters are handed on to it.
internal class ProcedureParameters(SqliteParameterCollection bound, List<DbParameter> outputs)
    : SqliteParameterCollection
{
    public override int Add(object value)
    {
        var parameter = (DbParameter)value;
        if (parameter.Direction == ParameterDirection.Output)
        {
            outputs.Add(parameter);
            return outputs.Count - 1;
        }

        return bound.Add((object)(parameter as SqliteParameter
            ?? new SqliteParameter(parameter.ParameterName, parameter.Value ?? DBNull.Value)));
    }
}
