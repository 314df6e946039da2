/*
 * String names for the operators an if-else condition can use, written in lower snake_case.
 */
namespace Dralerex.Workflow.Steps;

public static class IfOperators
{
    /// <summary>
    /// Because these are const fields, their text is compiled into any code that uses them, so
    /// changing a value needs those callers rebuilt.
    /// </summary>
    public const string Equals = "equals";
    public const string NotEquals = "not_equals";
    public const string LessThan = "less_than";
    public const string GreaterThan = "greater_than";
    public const string LessThanOrEquals = "less_than_or_equals";
    public const string GreaterThanOrEquals = "greater_than_or_equals";
    public const string IsEmpty = "is_empty";
    public const string IsNotEmpty = "is_not_empty";
    public const string IsTruthy = "is_truthy";
    public const string IsFalsy = "is_falsy";
    public const string Contains = "contains";
    public const string InList = "in_list";
    public const string Between = "between";
}
