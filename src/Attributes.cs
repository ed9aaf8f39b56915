namespace System.Diagnostics.IntelliTrace
{
    /// <summary>
    /// Declares an IntelliTrace category for the assembly's diagnostic events.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class CategoryAttribute : Attribute
    {
        public string Id { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// Declares a module specification that matches the assembly's file, optionally bounded by
    /// version; zero leaves a bound unset.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ModuleSpecificationAttribute : Attribute
    {
        public string Id { get; set; }

        public int MinVersion { get; set; }

        public int MaxVersion { get; set; }
    }

    /// <summary>
    /// Marks a method as a diagnostic event. With no CategoryId, the assembly's single category is used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticEventAttribute : Attribute
    {
        public string SettingsName { get; set; }

        public string SettingsDescription { get; set; }

        public string CategoryId { get; set; }

        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Binds a diagnostic event to its method, either with descriptions and data queries or with a
    /// programmable query type. With no ModuleSpecificationId, the assembly's single module
    /// specification is used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class BindingAttribute : Attribute
    {
        public string ModuleSpecificationId { get; set; }

        public string ShortDescription { get; set; }

        public string LongDescription { get; set; }

        public Type ProgrammableQueryType { get; set; }
    }

    /// <summary>
    /// Describes a value collected by a diagnostic event: a method-level query, a parameter or the
    /// return value. Strings need a MaxSize.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true)]
    public class DataQueryAttribute : Attribute
    {
        public string Name { get; set; }

        public string Query { get; set; }

        public Type Type { get; set; }

        public int MaxSize { get; set; }
    }
}
