using System;

// ReSharper disable CheckNamespace

namespace IxvaNo.Annotations
{
    /// <summary>
    /// Specifies types of value of collection element received by enumerating a value marked with this attribute.
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        UpdatedContent = ModifyExistingContent | 4
    };
}
