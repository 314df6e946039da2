using System.Text.RegularExpressions;

namespace Emds.AddIn.Services;

/// <summary>
/// Names that datasets take in the workspace's file geodatabase: letters, digits and underscores,
/// starting with a letter, no reserved word, at most 160 characters, unique in the geodatabase.
/// </summary>
public static class WorkspaceNaming
{
    public const int MaxLength = 160;

    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "ADD", "ALTER", "AND", "AS", "ASC", "BETWEEN", "BY", "COLUMN", "CREATE", "DATE", "DELETE", "DESC",
        "DROP", "EXISTS", "FOR", "FROM", "GROUP", "HAVING", "IN", "INSERT", "INTO", "IS", "LIKE", "NOT",
        "NULL", "OBJECTID", "OR", "ORDER", "SELECT", "SET", "SHAPE", "TABLE", "UPDATE", "VALUES", "WHERE",
    };

    /// <summary>
    /// The dataset name for a layer: an enterprise layer drops its owner/database qualifiers
    /// ("db.owner.Roads" → "Roads"), other characters become underscores, a leading digit or
    /// underscore gets a "T" in front, and a reserved word (or one of <paramref name="extraKeywords"/>)
    /// gets "_1" behind.
    /// </summary>
    public static string DatasetBaseName(string layerName, bool isEnterprise, IReadOnlyCollection<string>? extraKeywords = null)
    {
        var name = (layerName ?? string.Empty).Trim();
        if (isEnterprise && name.LastIndexOf('.') is var dot and >= 0) name = name[(dot + 1)..];
        name = Regex.Replace(name, "[^A-Za-z0-9_]", "_").Trim('_');
        if (name.Length == 0) name = "Layer";
        if (!char.IsLetter(name[0])) name = "T" + name;
        if (name.Length > MaxLength) name = name[..MaxLength];
        if (Reserved.Contains(name) || extraKeywords?.Contains(name, StringComparer.OrdinalIgnoreCase) == true)
            name += "_1";
        return name;
    }

    /// <summary>The base name, or the base name with the first free "_2", "_3", … suffix; the result is added to <paramref name="taken"/>.</summary>
    public static string Unique(string baseName, ISet<string> taken)
    {
        var name = baseName;
        for (var n = 2; taken.Contains(name); n++)
        {
            var suffix = "_" + n;
            name = (baseName.Length + suffix.Length > MaxLength ? baseName[..(MaxLength - suffix.Length)] : baseName) + suffix;
        }
        taken.Add(name);
        return name;
    }
}
