/*
 * Holds the summary fields of one character for a selection list, read and written through plain
 * settable properties.
 */
using System;

namespace Library;

public sealed class SelectInfo
{
    public int CharacterIndex { get; set; }

    public string CharacterName { get; set; }

    public string Caption { get; set; }

    public int Level { get; set; }

    public MirGender Gender { get; set; }

    public MirClass Class { get; set; }

    public int Location { get; set; }

    public DateTime LastLogin { get; set; }
}
