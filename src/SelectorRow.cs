/*
 * Holds one immutable row of data, with scalar fields alongside read-only lists of mutes, slots,
 * clips and string IDs, all set once through the positional constructor.
 */
using System.Collections.Generic;

namespace Interchanger.Windows
{
    /// <summary>
    /// Record equality calls each list property's own Equals, which for common list types compares
    /// references, so two rows built from separate lists with equal contents may compare unequal.
    /// </summary>
    internal sealed record SelectorRow(
        string Id,
        string Name,
        string Kind,
        string Format,
        string Output,
        string Color,
        bool Active,
        bool Hidden,
        bool Solo,
        bool SoloSafe,
        IReadOnlyList<SelectorMute> Mute,
        IReadOnlyList<string> Required,
        IReadOnlyList<string> Feeders,
        IReadOnlyList<string> Children,
        int Depth,
        IReadOnlyList<SelectorSlot> Inserts,
        IReadOnlyList<SelectorSlot> Sends,
        IReadOnlyList<SelectorClip> Clips,
        IReadOnlyList<string> MediaIDs);
}
