namespace Galdanix.ApplicationAudio;

/// <summary>
/// Selects whether the listed applications are excluded from the mix or are the only ones included.
/// </summary>
internal enum MixMode
{
    AllExcept,
    Only,
}
