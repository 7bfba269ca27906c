using System;

namespace Syvonor.CPD.Annotations
{
    [System.CodeDom.Compiler.GeneratedCode("ReSharper", "Annotations")]
    internal enum AssertionConditionType
    {
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3
    }

    [Flags]
    [System.CodeDom.Compiler.GeneratedCode("ReSharper", "Annotations")]
    internal enum CollectionAccessType
    {
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        UpdatedContent = 6
    }

    [Flags]
    [System.CodeDom.Compiler.GeneratedCode("ReSharper", "Annotations")]
    internal enum ImplicitUseKindFlags
    {
        /// <summary>Only entity marked with attribute considered used.</summary>
        Access = 1,
        /// <summary>Indicates implicit assignment to a member.</summary>
        Assign = 2,
        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature.
        /// That means any unused constructor parameters won't be reported as such.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,
        /// <summary>Indicates implicit instantiation of a type.</summary>
        InstantiatedNoFixedConstructorSignature = 8,
        /// <summary>Includes <see cref="InstantiatedWithFixedConstructorSignature"/>.</summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature
    }

    [Flags]
    [System.CodeDom.Compiler.GeneratedCode("ReSharper", "Annotations")]
    internal enum ImplicitUseTargetFlags
    {
        Default = Itself,
        Itself = 1,
        /// <summary>Members of entity marked with attribute are considered used.</summary>
        Members = 2,
        /// <summary>Includes <see cref="Itself"/> and <see cref="Members"/>.</summary>
        WithMembers = Itself | Members,
    }
}
