namespace Gizmo.SmsProviders;

/// <summary>
/// Represents result of flashcall.
/// Base type for all sms providers flashcall results.
/// </summary>
public sealed class FlashCallResult :ProviderResult
{
    /// <summary>
    /// Initializes new instance of type <see cref="FlashCallResult"/>.
    /// </summary>
    /// <param name="code">Code sent via flashcall.</param>
    public FlashCallResult(string code)
    {
        // The length is taken from the code at construction; a null code throws here.
        NumberOfCharacters = code.Length;
        Code = code;
    }

    /// <summary>
    /// Gets count of characters in code.
    /// </summary>
    public int NumberOfCharacters { get; }

    /// <summary>
    /// Gets flashcall code.
    /// </summary>
    public string Code { get; init; }
}
