using System.Collections.Generic;

namespace Galdanix.ApplicationAudio
{
    /// <summary>
    /// Immutable snapshot of mix parameters.
    /// </summary>
    internal sealed record MixConfig(MixMode Mode, IReadOnlySet<string> Names, uint? WindowProcessId);
}
