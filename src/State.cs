/// <summary>
/// A game's install state, as Download.IsDownloaded finds it.
/// </summary>
public enum State
{
    NoNeed,
    NeedUpdate,
    NeedDownload
}
