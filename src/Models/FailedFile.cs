namespace DorroRen.Models
{
    // A file that couldn't be downloaded. Surfaced in the warning section of the completion card
    // so the pilot knows exactly which charts are missing.
    public sealed record FailedFile(
        string Filename,
        string Reason,
        string Url);
}
