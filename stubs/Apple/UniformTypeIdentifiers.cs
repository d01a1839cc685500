// Stands in for Apple's UniformTypeIdentifiers: the type identifiers the Studio asks pickers for.
namespace UniformTypeIdentifiers;

public sealed class UTType(string identifier)
{
    public string Identifier { get; } = identifier;
}

public static class UTTypes
{
    public static UTType Folder { get; } = new("public.folder");
}
