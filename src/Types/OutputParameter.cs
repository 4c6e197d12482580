using System.Data;

namespace CalteRel.Common.Types;

public class OutputParameter
{
    public string ParameterName { get; set; } = string.Empty;

    // A SqlDbType, so that new SqlParameter(name, ParamType) takes the type and not a value.
    public SqlDbType ParamType { get; set; }

    public int? ParamSize { get; set; }
}
