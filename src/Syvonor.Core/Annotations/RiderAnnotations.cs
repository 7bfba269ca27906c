/*
 * Internal enums used as flag and condition arguments for code-analysis annotations. The [Flags]
 * ones combine by bitwise OR, and the combined members are built from the single-bit members.
 */
using System;

// ReSharper disable All

namespace Syvonor.Core.Annotations
{
    internal enum AssertionConditionType
    {
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3
    }

    [Flags]
    internal enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Default is Access | Assign | InstantiatedWithFixedConstructorSignature, which is 1 | 2 |
        /// 4 = 7. Declaring it before those members is legal in C#.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        InstantiatedNoFixedConstructorSignature = 8,
    }

    [Flags]
    internal enum ImplicitUseTargetFlags
    {
        Default = Itself,
        Itself = 1,
        Members = 2,
        WithMembers = Itself | Members
    }

    [Flags]
    internal enum CollectionAccessType
    {
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        /// <summary>
        /// UpdatedContent is 2 | 4 = 6, so it also has the ModifyExistingContent bit set, and a
        /// test for that bit matches both members.
        /// </summary>
        UpdatedContent = ModifyExistingContent | 4
    }
}
