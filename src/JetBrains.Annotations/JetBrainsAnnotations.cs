using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace JetBrains.Annotations
{
    /// <summary>
    /// [Conditional] on an attribute class removes every use of it from compiled metadata unless
    /// JETBRAINS_ANNOTATIONS is defined where it is applied. These attributes therefore have no
    /// effect at run time and serve only static analysis.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
                    AttributeTargets.Delegate | AttributeTargets.Event | AttributeTargets.Field)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Internal, so it can be used only inside this assembly, unlike CanBeNull and NotNull, which
    /// are public.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
                    AttributeTargets.Delegate | AttributeTargets.Field)]
    internal sealed class ItemNotNullAttribute : Attribute
    {
    }

    /// <summary>
    /// The counterpart of ItemNotNull, and internal as well.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
                    AttributeTargets.Delegate | AttributeTargets.Field)]
    internal sealed class ItemCanBeNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the marked method builds a string from a format pattern and optional arguments.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property |
                    AttributeTargets.Delegate)]
    public sealed class StringFormatMethodAttribute : Attribute
    {
        /// <summary>
        /// formatParameterName names the parameter that holds the format string. [NotNull] here is
        /// the NotNullAttribute declared in this file.
        /// </summary>
        public StringFormatMethodAttribute([NotNull] string formatParameterName)
        {
            FormatParameterName = formatParameterName;
        }

        public string FormatParameterName { get; }
    }

    /// <summary>
    /// When applied to a target attribute, specifies a requirement for any type which is marked with
    /// the target attribute to implement or inherit specific type or types.
    /// </summary>
    /// <example>
    /// <code>
    /// [BaseTypeRequired(typeof(INotifyPropertyChanged])]
    /// class ComponentAttribute : Attribute..
    /// 
    /// [Component] // ComponentAttribute requires implementing INotifyPropertyChanged
    /// class MyComponent : IComponent // Warning: Type 'MyComponent' does not inherit from 'INotifyPropertyChanged' 
    /// </code>
    /// </example>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [BaseTypeRequired(typeof(Attribute))]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    internal sealed class BaseTypeRequiredAttribute : Attribute
    {
        /// <summary>
        /// The class carries BaseTypeRequired(typeof(Attribute)) itself, so it may only be applied
        /// to attribute types. AllowMultiple lets one attribute require several base types.
        /// </summary>
        public BaseTypeRequiredAttribute(Type baseType)
        {
            BaseType = baseType;
        }

        public Type BaseType { get; }
    }

    /// <summary>
    /// Indicates that the marked symbol is used implicitly
    /// (e.g. via reflection, in external library), so this symbol
    /// will not be marked as unused (as well as by other usage inspections)
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class UsedImplicitlyAttribute : Attribute
    {
        /// <summary>
        /// The shorter constructors fill the missing argument with Default. For the kind, Default
        /// is Instantiated | Access (0x84).
        /// </summary>
        public UsedImplicitlyAttribute()
            : this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default)
        {
        }

        public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags)
            : this(useKindFlags, ImplicitUseTargetFlags.Default)
        {
        }

        public UsedImplicitlyAttribute(ImplicitUseTargetFlags targetFlags)
            : this(ImplicitUseKindFlags.Default, targetFlags)
        {
        }

        /// <summary>
        /// Every constructor ends here, so both properties are set once and never change
        /// afterwards.
        /// </summary>
        public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags)
        {
            UseKindFlags = useKindFlags;
            TargetFlags = targetFlags;
        }

        public ImplicitUseKindFlags UseKindFlags { get; }

        public ImplicitUseTargetFlags TargetFlags { get; }
    }

    /// <summary>
    /// Should be used on attributes and causes ReSharper
    /// to not mark symbols marked with such attributes as unused
    /// (as well as by other usage inspections)
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.GenericParameter)]
    internal sealed class MeansImplicitUseAttribute : Attribute
    {
        /// <summary>
        /// Chained the same way as UsedImplicitlyAttribute: a missing argument becomes Default.
        /// </summary>
        public MeansImplicitUseAttribute()
            : this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default)
        {
        }

        public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags)
            : this(useKindFlags, ImplicitUseTargetFlags.Default)
        {
        }

        public MeansImplicitUseAttribute(ImplicitUseTargetFlags targetFlags)
            : this(ImplicitUseKindFlags.Default, targetFlags)
        {
        }

        public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags)
        {
            UseKindFlags = useKindFlags;
            TargetFlags = targetFlags;
        }

        /// <summary>
        /// Set only through the constructors and marked UsedImplicitly, so the private setters are
        /// not reported as unused.
        /// </summary>
        [UsedImplicitly]
        public ImplicitUseKindFlags UseKindFlags { get; private set; }

        [UsedImplicitly]
        public ImplicitUseTargetFlags TargetFlags { get; private set; }
    }

    /// <summary>
    /// Specify what is considered to be used implicitly when marked
    /// with <see cref="MeansImplicitUseAttribute"/> or <see cref="UsedImplicitlyAttribute"/>
    /// </summary>
    [Flags]
    internal enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Bit flags meant to be combined with |. Default below equals 0x84 (Instantiated 0x04 |
        /// Access 0x80).
        /// </summary>
        None = 0,

        /// <summary>Only entity marked with attribute considered used</summary>
        Access = 0x80,

        /// <summary>Indicates implicit assignment or call</summary>
        Assign = 0x02,

        /// <summary>Indicates implicit instantiation</summary>
        Instantiated = 0x04,

        /// <summary>Indicates implicit instantiation of a type with fixed constructor signature.
        /// That means any unused constructor parameters won't be reported as such.</summary>
        InstantiatedWithFixedConstructorSignature = 0x10,

        /// <summary>Indicates implicit instantiation of a type</summary>
        InstantiatedNoFixedConstructorSignature = 0x20,

        /// <summary>Default behavior of [UsedImplicitly] attribute</summary>
        Default = Instantiated | Access,
    }

    /// <summary>
    /// Specify what is considered used implicitly when marked with <see cref="MeansImplicitUseAttribute"/> or <see cref="UsedImplicitlyAttribute"/>
    /// </summary>
    [Flags]
    internal enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default is 0 and adds no targets. WithMembers is 3, the union of Members and
        /// WithInheritors.
        /// </summary>
        Default = 0,

        /// <summary>Members of entity marked with attribute are considered used</summary>
        Members = 1,

        /// <summary>Inherited entities are considered used</summary>
        WithInheritors = 2,

        /// <summary>Entity marked with attribute and all its members considered used</summary>
        WithMembers = Members | WithInheritors
    }

    /// <summary>
    /// This attribute is intended to mark publicly available API which should not be removed and so is treated as used
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [MeansImplicitUse(ImplicitUseTargetFlags.WithMembers)]
    public sealed class PublicAPIAttribute : Attribute
    {
        /// <summary>
        /// PublicAPI carries MeansImplicitUse(WithMembers), so a marked type and its members count
        /// as used. The parameterless form leaves Comment null.
        /// </summary>
        public PublicAPIAttribute()
        {
        }

        public PublicAPIAttribute(string comment)
        {
            Comment = comment;
        }

        public string Comment { get; }
    }

    /// <summary>
    /// Indicates that method is contained in a type that implements
    ///  <see cref="System.ComponentModel.INotifyPropertyChanged"/> interface and this method
    ///  is used to notify that some property value changed
    ///  <para>
    /// The method should be non-static and conform to one of the supported signatures:
    /// <list>
    ///
    /// <item><c>NotifyChanged(string)</c></item>
    /// <item><c>NotifyChanged(params string[])</c></item>
    /// <item><c>NotifyChanged{T}(Expression{Func{T}})</c></item>
    /// <item><c>NotifyChanged{T,U}(Expression{Func{T,U}})</c></item>
    /// <item><c>SetProperty{T}(ref T, T, string)</c></item>
    /// </list>
    /// </para>
    /// </summary>
    /// <example>
    /// <code>
    /// [NotifyPropertyChangedInvocator]
    /// protected virtual void NotifyChanged(string propertyName) { ... }
    /// 
    /// string _name;
    /// 
    /// public string Name 
    /// {
    ///   get { return _name; }
    ///   set { _name = value; NotifyChanged("LastName"); /* Warning */ }
    /// }
    /// </code>
    /// Examples of generated notifications:
    /// <list>
    /// <item><c>NotifyChanged("Property")</c></item>
    /// <item><c>NotifyChanged(() =&gt; Property)</c></item>
    /// <item><c>NotifyChanged((VM x) =&gt; x.Property)</c></item>
    /// <item><c>SetProperty(ref myField, value, "Property")</c></item>
    /// </list>
    /// </example>
    [AttributeUsage(AttributeTargets.Method)]
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    internal sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
        /// <summary>
        /// The parameterless form leaves ParameterName null. The other form names the parameter
        /// that carries the property name.
        /// </summary>
        public NotifyPropertyChangedInvocatorAttribute()
        {
        }

        public NotifyPropertyChangedInvocatorAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; }
    }

    /// <summary>
    /// Describes dependency between method input and output
    /// <para>
    /// <syntax>
    /// <p>Function Definition Table syntax:</p>
    /// <list>
    ///   <item><description>FDT      ::= FDTRow [;FDTRow]*</description></item>
    ///   <item><description>FDTRow   ::= Input =&gt; Output | Output &lt;= Input</description></item>
    ///   <item><description>Input    ::= ParameterName: Value [, Input]*</description></item>
    ///   <item><description>Output   ::= [ParameterName: Value]* {halt|stop|void|nothing|Value}</description></item>
    ///   <item><description>Value    ::= true | false | null | notnull | canbenull</description></item>
    ///   </list>
    /// If method has single input parameter, it's name could be omitted.<br/> 
    /// Using <c>halt</c> (or <c>void</c>/<c>nothing</c>, which is the same) 
    /// for method output means that the methos doesn't return normally, 
    /// or just terminates the program<br/>
    /// Value <c>canbenull</c> is only applicable for output parameters.<br/>
    /// You can use multiple <c>[ContractAnnotation]</c> for each FDT row, or use single attribute with rows separated by semicolon.<br/>
    /// </syntax>
    /// </para>
    /// </summary>
    /// <examples><list>
    /// <item><code>
    /// [ContractAnnotation("=> halt")]
    /// public void TerminationMethod()
    /// </code></item>
    /// <item><code>
    /// [ContractAnnotation("halt &lt;= condition: false")]
    /// public void Assert(bool condition, string text) // Regular Assertion method
    /// </code></item>
    /// <item><code>
    /// [ContractAnnotation("s:null => true")]
    /// public bool IsNullOrEmpty(string s) // String.IsNullOrEmpty
    /// </code></item>
    /// <item><code>
    /// // A method that returns null if the parameter is null, and not null if the parameter is not null
    /// [ContractAnnotation("null => null; notnull => notnull")]
    /// public object Transform(object data) 
    /// </code></item>
    /// <item><code>
    /// [ContractAnnotation("s:null=>false; =>true,result:notnull; =>false, result:null")]
    /// public bool TryParse(string s, out Person result)
    /// </code></item>
    /// </list></examples>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    public sealed class ContractAnnotationAttribute : Attribute
    {
        /// <summary>
        /// Shorthand that passes forceFullStates as false. AllowMultiple permits one attribute per
        /// FDT row.
        /// </summary>
        public ContractAnnotationAttribute([NotNull] string contract)
            : this(contract, false)
        {
        }

        public ContractAnnotationAttribute([NotNull] string contract, bool forceFullStates)
        {
            Contract = contract;
            ForceFullStates = forceFullStates;
        }

        public string Contract { get; }

        public bool ForceFullStates { get; }
    }

    /// <summary>
    /// Indicates that marked element implements .NET methods invoker by parameter name
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    internal sealed class InvokerParameterNameAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that marked element should be localized or not
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class LocalizationRequiredAttribute : Attribute
    {
        /// <summary>
        /// The parameterless form sets Required to true.
        /// </summary>
        public LocalizationRequiredAttribute()
            : this(true)
        {
        }

        public LocalizationRequiredAttribute(bool required)
        {
            Required = required;
        }

        public bool Required { get; }
    }

    /// <summary>
    /// Specifies that an output is not null even if the corresponding type allows it. Specifies that an input argument was not null when the call returns.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
                    AttributeTargets.Delegate | AttributeTargets.Event | AttributeTargets.Field)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that a type has no equality operator even though it is a class or a structure
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    internal sealed class CannotApplyEqualityOperatorAttribute : Attribute
    {
    }

    /// <summary>
    /// Specifies the name of the parameter that a value is provided for
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter)]
    internal sealed class ValueProviderAttribute : Attribute
    {
        /// <summary>
        /// name is marked NotNull and stored unchanged. Name carries the same annotation.
        /// </summary>
        public ValueProviderAttribute([NotNull] string name)
        {
            Name = name;
        }

        [NotNull]
        public string Name { get; }
    }

    /// <summary>
    /// Marks the method as not having any observable effects
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class PureAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks the parameter of the marked method as instant handle
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Parameter)]
    internal sealed class InstantHandleAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a method as a source template.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class SourceTemplateAttribute : Attribute
    {
    }

    /// <summary>
    /// Specifies a macro for a source template.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    [AttributeUsage((AttributeTargets.Method | AttributeTargets.Parameter), AllowMultiple = true)]
    internal sealed class MacroAttribute : Attribute
    {
        /// <summary>
        /// These settable properties are given as named arguments where the attribute is applied.
        /// AllowMultiple lets one method or parameter carry several macros.
        /// </summary>
        public string Expression { get; set; }

        public int Editable { get; set; }

        /// <summary>
        /// Allows to specify a template for insertion
        /// <list>
        /// <item><term>
        /// target="item1"
        /// </term>
        /// <description>
        /// puts text at the caret position
        /// </description>
        /// </item>
        /// <item><term>
        /// target="item2"
        /// </term>
        /// <description>
        /// puts text to the file name place
        /// </description>
        /// </item>
        /// </list>
        /// </summary>
        public string Target { get; set; }
    }
}
