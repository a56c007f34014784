using System;

namespace FileContainer
{
    /// <summary>
    /// Kind of a file kept in a container; the importers do not tell kinds apart yet.
    /// </summary>
    [Serializable]
    public enum FileType
    {
        Unknown = 0
    }
}
