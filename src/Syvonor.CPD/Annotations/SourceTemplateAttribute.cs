using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Syvonor.CPD.Annotations
{
    [AttributeUsage(AttributeTargets.Method)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [GeneratedCode("ReSharper", "Annotations")]
    [DebuggerNonUserCode]
    sealed class SourceTemplateAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, AllowMultiple = true)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [GeneratedCode("ReSharper", "Annotations")]
    [DebuggerNonUserCode]
    sealed class MacroAttribute : Attribute
    {
        public string Expression { get; set; }

        public int Editable { get; set; }
        public string Target { get; set; }
    }

#pragma warning disable 1591

    [AttributeUsage(AttributeTargets.Method)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [GeneratedCode("ReSharper", "Annotations")]
    [DebuggerNonUserCode]
    sealed class CollectionAccessAttribute : Attribute
    {
        public CollectionAccessAttribute(CollectionAccessType collectionAccessType)
        {
            CollectionAccessType = collectionAccessType;
        }

        public CollectionAccessType CollectionAccessType { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [GeneratedCode("ReSharper", "Annotations")]
    [DebuggerNonUserCode]
    sealed class AssertionMethodAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [GeneratedCode("ReSharper", "Annotations")]
    [DebuggerNonUserCode]
    sealed class AssertionConditionAttribute : Attribute
    {
        public AssertionConditionAttribute(AssertionConditionType conditionType)
        {
            ConditionType = conditionType;
        }

        public AssertionConditionType ConditionType { get; }
    }

    [Obsolete("Use [ContractAnnotation('=> halt')] instead")]
    [AttributeUsage(AttributeTargets.Method)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [GeneratedCode("ReSharper", "Annotations")]
    [DebuggerNonUserCode]
    sealed class TerminatesProgramAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [GeneratedCode("ReSharper", "Annotations")]
    [DebuggerNonUserCode]
    sealed class LinqTunnelAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [GeneratedCode("ReSharper", "Annotations")]
    [DebuggerNonUserCode]
    sealed class NoEnumerationAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the marked parameter is a regular expression pattern.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [GeneratedCode("ReSharper", "Annotations")]
    [DebuggerNonUserCode]
    sealed class RegexPatternAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [GeneratedCode("ReSharper", "Annotations")]
    [DebuggerNonUserCode]
    sealed class XamlItemsControlAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [GeneratedCode("ReSharper", "Annotations")]
    [DebuggerNonUserCode]
    sealed class NoReorder : Attribute
    {
    }
}
