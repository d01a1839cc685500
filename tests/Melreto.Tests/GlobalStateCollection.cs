namespace Melreto.Tests;

/// <summary>
/// Tests that set process-wide state (the static Resolver, Logger.Instance, MAUI's current
/// application or dispatcher) run one at a time in this collection.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class GlobalStateCollection
{
    public const string Name = "Global state";
}
