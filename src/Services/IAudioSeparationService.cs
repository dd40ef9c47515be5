namespace ToSing.Services;

/// <summary>
/// Separa un brano in traccia strumentale e traccia vocale
/// </summary>
public interface IAudioSeparationService
{
    Task<AudioSeparationResult> SeparateAsync(
        string inputPath,
        string outputFolder,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Esito della separazione
/// </summary>
public class AudioSeparationResult
{
    public bool Success { get; set; }
    public string? InstrumentalPath { get; set; }
    public string? VocalsPath { get; set; }
    public string? ErrorMessage { get; set; }
}
