/*
 * Pairs a procedure input's name, without the @, with its value.
 */
namespace CalteRel.Common.Types;

public class InputParameter
{
    public string ParameterName { get; set; } = string.Empty;

    public object ParameterValue { get; set; } = DBNull.Value;
}
