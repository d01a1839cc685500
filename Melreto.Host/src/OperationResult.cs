namespace Melreto.Host;

/// <summary>
/// The outcome of an operation: whether it succeeded and a message for the user.
/// </summary>
public sealed record OperationResult(bool IsSuccess, string Message)
{
    public static OperationResult Success(string message = "") => new(true, message ?? string.Empty);

    public static OperationResult Failure(string message) => new(false, message ?? string.Empty);
}
