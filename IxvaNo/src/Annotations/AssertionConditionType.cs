// ReSharper disable CheckNamespace

namespace IxvaNo.Annotations
{
    /// <summary>
    /// Specifies what needs to happen when a value is <see langword="true" /> or <see langword="false" />.
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>Indicates that the marked value is asserted to be true.</summary>
        IS_TRUE = 0,
        /// <summary>Indicates that the marked value is asserted to be false.</summary>
        IS_FALSE = 1,
        /// <summary>Indicates that the marked value is asserted to be null.</summary>
        IS_NULL = 2,
        /// <summary>Indicates that the marked value is asserted to be not null.</summary>
        IS_NOT_NULL = 3
    }
}
