namespace Fenlario.NET.Sdk.Properties;

/// <summary>
/// Used to distinguish between upload context variables and property-names while parsing upload payloads.
/// </summary>
internal class ContextVariablePath
{
    // Splits on: '.', '[' and ']'
    // Why?
    // Since the transfer-chunk may access context variables likes this: $.doSearch.foundPath_array[0],
    // we need to respectively match: the variable name, the array name, the array index.
    private static readonly char[] PathSplitters = { '.', '[', ']' };

    /// <summary>
    /// Construct a context variable path.
    /// </summary>
    /// <param name="fullPath">The path.</param>
    /// <param name="name">The name of the context variable - the entity that holds the property or variable.</param>
    /// <param name="jsonPath">The property-/array-/number path to the actual property value, e.g. "my_array", 0.</param>
    private ContextVariablePath(string fullPath, string name, string[] jsonPath)
    {
        // FullPath keeps the input unsplit, separators included. Index segments stay strings and
        // are not parsed.
        FullPath = fullPath;
        VariableName = name;
        JsonPath = jsonPath;
    }

    /// <summary>
    /// "deviceState.items[2]" gives VariableName "deviceState" and JsonPath ["items", "2"]. Empty
    /// segments are dropped, so "a..b" equals "a.b". An empty path, or one of separators only, has
    /// no first part and throws IndexOutOfRangeException.
    /// </summary>
    public static ContextVariablePath Parse(string path)
    {
        var pathParts = path.Split(PathSplitters, StringSplitOptions.RemoveEmptyEntries);

        var pathToContextObject = pathParts.Length == 1
                                      ? Array.Empty<string>()
                                      : pathParts.Skip(1).ToArray();

        return new ContextVariablePath(path, pathParts[0], pathToContextObject);
    }

    /// <summary>
    /// The full path of the variable as a string.
    /// </summary>
    public string FullPath { get; }

    /// <summary>
    /// The name of the variable.
    /// </summary>
    public string VariableName { get; }

    /// <summary>
    /// Segments of the path following the variable-name.
    ///
    /// For example, if the path is "deviceState.result", the variable-name is "deviceState" and "result" is the only element in this array.
    /// If the path is "deviceState.result.foo_bar_qux", "foo_bar_qux" will be the last element.
    /// </summary>
    public string[] JsonPath { get; }

    /// <summary>
    /// True, if the path contains json-path elements following the variable name.
    ///
    /// For example, if the path is "deviceState.result", the variable-name is "deviceState" and "result" is the only element in this array.
    /// If the path is "deviceState.result.foo_bar_qux", "foo_bar_qux" will be the last element.
    /// </summary>
    public bool HasJsonPath => JsonPath.Length != 0;
}
