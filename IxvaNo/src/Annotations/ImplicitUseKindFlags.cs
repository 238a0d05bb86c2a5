using System;

namespace IxvaNo.Annotations
{

    /// <summary>
    /// Specify what is considered to be used implicitly when marking
    /// some symbol as 'Implicitly Used'.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Only entity marked with attribute considered used.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>
        /// Indicates implicit access to a member.
        /// </summary>
        Access = 1,

        /// <summary>
        /// Indicates implicit assignment to a member.
        /// </summary>
        Assign = 2,

        /// <summary>
        /// Indicates that attributed type is instantiated by Dependency Injection Container (or framework)
        /// without any additional explicit configuration.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>
        /// Indicates that attributed type is instantiated by Dependency Injection Container (or framework)
        /// with additional explicit configuration.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }

    /// <summary>
    /// Specify what is considered to be used implicitly when marking
    /// some symbol as 'Implicitly Used'.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default = Itself,

        Itself = 1,

        /// <summary>
        /// Members of entity marked with attribute are considered used.
        /// </summary>
        Members = 2,

        /// <summary>
        /// Entity marked with attribute and all its members considered used.
        /// </summary>
        WithMembers = Itself | Members
    }
}
