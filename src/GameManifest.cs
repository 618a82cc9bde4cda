/*
 * Settable package record, serialized by JsonContext; its string properties start empty rather
 * than null.
 */
namespace DrasaVio.Launcher;

public class GameManifest
{
    /// <summary>
    /// Empty strings are not null, so unset values are still written.
    /// </summary>
    public string Version { get; set; } = "";
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Executable { get; set; } = "";
}
