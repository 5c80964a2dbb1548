/*
 * Carries one license acquisition outcome: Ok sets Success with a key, Fail clears Success and
 * stores an error code.
 */
namespace BingoApp.Services.Licensing;

public class AcquireResult
{
    public bool Success { get; init; }
    public string? Key { get; init; }
    public string? Error { get; init; }

    public static AcquireResult Ok(string key) => new() { Success = true, Key = key };
    public static AcquireResult Fail(string reason) => new() { Success = false, Error = reason };
}
