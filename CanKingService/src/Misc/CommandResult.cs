/*
 * Success-or-failure results for commands. A failure always carries a non-empty error text and a
 * success an empty one. The generic form adds a value that is present only on success. Match lets
 * callers branch on the outcome without checking the flags first.
 */
namespace CanKingService.Misc;

/// <summary>
/// A command result containing no value. This class uses the Result Pattern.
/// </summary>
public class CommandResult
{
    protected CommandResult(bool isSuccess, string error)
    {
        // Rejects mismatched pairs, such as success with "x" or failure with an empty string, so
        // IsFailure and Error never disagree.
        if ((isSuccess && error != string.Empty) || (!isSuccess && error == string.Empty))
        {
            throw new ArgumentException("Invalid error", nameof(error));
        }

        IsSuccess = isSuccess;
        Error = error;
    }

    public bool IsSuccess { get; }

    public bool IsFailure => !IsSuccess;

    public string Error { get; }

    public static CommandResult Success() => new(true, string.Empty);

    public static CommandResult Failure(string error) => new(false, error);

    public T Match<T>(
        Func<T> onSuccess,
        Func<string, T> onFailure) => IsSuccess ? onSuccess() : onFailure(Error);
}

/// <summary>
/// A command result containing a value.
/// </summary>
/// <typeparam name="TValue">The type of the result value.</typeparam>
public class CommandResult<TValue> : CommandResult
{
    private readonly TValue? _value;

    protected CommandResult(TValue? value, bool isSuccess, string error)
        : base(isSuccess, error)
    {
        // A success must hold a non-null value, while a failure stores the default.
        if (isSuccess && value is null)
        {
            throw new ArgumentException("Invalid value", nameof(value));
        }

        _value = value;
    }

    /// <summary>
    /// Reading the value of a failure throws; Match reads it only on success.
    /// </summary>
    public TValue Value => _value ?? throw new InvalidOperationException("No value exists when the command has failed!");

    public static CommandResult<TValue> Success(TValue value) => new(value, true, string.Empty);

    /// <summary>
    /// Hides the base Failure, so this call returns the typed result.
    /// </summary>
    public new static CommandResult<TValue> Failure(string error) => new(default, false, error);

    public T Match<T>(
        Func<TValue, T> onSuccess,
        Func<string, T> onFailure) => IsSuccess ? onSuccess(Value) : onFailure(Error);
}
