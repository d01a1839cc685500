namespace Melreto.Studio.Navigation;

/// <summary>
/// Key/value routing argument.
/// </summary>
public readonly record struct RouteArgument(string Key, string Value);
