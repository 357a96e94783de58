// A stand-in for WMI (System.Management), compiled off Windows in place of the real assembly.
// It answers the WQL that the checker sends from a repository kept in a JSON file named by the
// WMI_REPOSITORY environment variable: { "<namespace>": { "<Class>": [ { "<Property>": value } ] } }.
using System.Collections;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException(string message) : SystemException(message);

public class ManagementScope(string path)
{
    public string Path { get; } = path;
}

public class ObjectQuery(string queryString)
{
    public string QueryString { get; } = queryString;
}

public class EnumerationOptions
{
    public bool ReturnImmediately { get; set; } = true;
    public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
}

public class ManagementObject(Dictionary<string, object?> properties) : IDisposable
{
    // A property that the row lacks, or that the query did not select, reads as null.
    public object? this[string propertyName] => properties.TryGetValue(propertyName, out var value) ? value : null;

    public void Dispose() { }
}

public class ManagementObjectCollection(List<ManagementObject> rows) : IEnumerable<ManagementObject>, IDisposable
{
    public IEnumerator<ManagementObject> GetEnumerator() => rows.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

public class ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : IDisposable
{
    private static readonly Regex Wql = new(
        @"^\s*SELECT\s+(?<columns>.+?)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<property>\w+)\s*=\s*'(?<value>[^']*)')?\s*$",
        RegexOptions.IgnoreCase);

    public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString)) { }

    // The repository is a local file that cannot stall, so the options have nothing to bound.
    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options) : this(scope, query) { }

    public ManagementObjectCollection Get()
    {
        var match = Wql.Match(query.QueryString);
        if (!match.Success) throw new ManagementException("Invalid query");
        var columns = match.Groups["columns"].Value.Split(',').Select(column => column.Trim()).ToArray();
        var rows = new List<ManagementObject>();
        foreach (var row in Instances(scope.Path, match.Groups["class"].Value))
        {
            var properties = row.EnumerateObject().ToDictionary(property => property.Name, property => Value(property.Value), StringComparer.OrdinalIgnoreCase);
            // WMI compares strings in a WHERE clause without regard to case.
            if (match.Groups["property"].Success &&
                !string.Equals(Convert.ToString(new ManagementObject(properties)[match.Groups["property"].Value]), match.Groups["value"].Value, StringComparison.OrdinalIgnoreCase))
                continue;
            rows.Add(new(columns is ["*"] ? properties : properties
                .Where(property => columns.Contains(property.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(property => property.Key, property => property.Value, StringComparer.OrdinalIgnoreCase)));
        }
        return new(rows);
    }

    public void Dispose() { }

    /// <summary>
    /// Reads the repository anew for every query, so a rescan sees the file as it is now. Each
    /// failure WMI itself would report, a missing service or provider, becomes ManagementException.
    /// </summary>
    private static JsonElement[] Instances(string path, string className)
    {
        var file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
        if (string.IsNullOrEmpty(file)) throw new ManagementException("WMI is unavailable: WMI_REPOSITORY is not set");
        JsonElement repository;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            repository = document.RootElement.Clone();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        { throw new ManagementException("WMI is unavailable: " + exception.Message); }
        var space = Member(repository, path) ?? throw new ManagementException("Invalid namespace");
        var table = Member(space, className) ?? throw new ManagementException("Invalid class");
        return table.EnumerateArray().ToArray();
    }

    private static JsonElement? Member(JsonElement parent, string name) => parent.ValueKind == JsonValueKind.Object
        ? parent.EnumerateObject().Where(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            .Select(property => (JsonElement?)property.Value).FirstOrDefault()
        : null;

    /// <summary>
    /// JSON values become the types WMI returns: whole numbers as unsigned integers, arrays of
    /// numbers as uint[].
    /// </summary>
    private static object? Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number when value.TryGetUInt32(out var small) => small,
        JsonValueKind.Number when value.TryGetUInt64(out var large) => large,
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.Array => value.EnumerateArray().Select(item => item.GetUInt32()).ToArray(),
        _ => null
    };
}
