namespace BingoApp.Services.Licensing;

/// <summary>Eine Quelle, aus der ein Lizenzschlüssel bezogen werden kann.</summary>
public interface ILicenseSource
{
    string SourceName { get; }
    string SourceId { get; }
    Task<bool> IsAvailableAsync();
    Task<AcquireResult> AcquireAsync();
}
