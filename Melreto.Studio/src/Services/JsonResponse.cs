/*
 * Pairs a success flag with a parsed value or an error message. Failure sets Value to its default
 * and swaps a blank message for a generic invalid-response text.
 */
namespace Melreto.Studio.Services;

internal readonly record struct JsonResponse<T>(bool IsSuccess, string Message, T? Value)
{
    public static JsonResponse<T> Success(T value)
    {
        return new JsonResponse<T>(true, string.Empty, value);
    }

    public static JsonResponse<T> Failure(string message)
    {
        return new JsonResponse<T>(
            false,
            string.IsNullOrWhiteSpace(message) ? "Supabase returned an invalid response." : message.Trim(),
            default);
    }
}
