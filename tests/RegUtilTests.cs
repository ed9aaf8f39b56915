/*
 * Tests for the RegUtil tool, which writes IntelliTrace markers from Example.dll into a collection
 * plan XML file and removes them again. Each test works on its own temp folder holding a copy of
 * the CollectionPlan.xml that sits beside the tests, and Dispose deletes that folder. Most tests
 * drive the program through Run, which invokes the entry point with command-line arguments and
 * reads back the exit code. Some tests call RegUtil.Register directly. The refusal cases emit
 * throwaway assemblies with chosen attributes, then check the exception message and that the plan
 * text did not change.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml.Linq;
using Xunit;

// Main sets Environment.ExitCode and writes to the console, and the lookup reads environment
// variables and the UI culture: all global to the test process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Diagnostics.IntelliTrace.Tests
{
    public class RegUtilTests : IDisposable
    {
        /// <summary>
        /// Every element lookup below qualifies its name with this namespace; an unqualified name
        /// would match nothing in the plan.
        /// </summary>
        private static readonly XNamespace Plan = "urn:schemas-microsoft-com:visualstudio:tracelog";
        private static readonly string Example = Path.Combine(AppContext.BaseDirectory, "Example.dll");
        /// <summary>
        /// xUnit makes a new instance for each test, so this initializer gives every test a fresh
        /// folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly string _plan;

        public RegUtilTests()
        {
            _plan = Path.Combine(_folder, "CollectionPlan.xml");
            // Tests modify this scratch copy, never the shipped plan.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "CollectionPlan.xml"), _plan);
        }

        public void Dispose()
        {
            // The recursive delete also removes the fake Program Files trees built by the lookup
            // test.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Runs the program's entry point and returns its exit code, which is put back to 0.
        /// </summary>
        private static int Run(params string[] args)
        {
            // Main takes one string[] parameter, so the whole args array is passed as the single
            // element of the object array.
            typeof(RegUtil).Assembly.EntryPoint.Invoke(null, new object[] { args });
            int exitCode = Environment.ExitCode;
            // Resetting stops a failure code from leaking into the next run or into the test
            // host's own exit code.
            Environment.ExitCode = 0;
            return exitCode;
        }

        [Fact]
        public void RegisterWritesTheExampleMarkersIntoThePlan()
        {
            Assert.Equal(0, Run("/plan:" + _plan, Example));

            XElement root = XDocument.Load(_plan).Root;
            XElement category = root.Descendants(Plan + "Category").Single();
            Assert.Equal("example", (string)category.Attribute("Id"));
            Assert.Equal("Example events", category.Value);
            XElement module = root.Descendants(Plan + "ModuleSpecification").Single();
            Assert.Equal("Example.dll", module.Value);
            Assert.Equal("1", (string)module.Attribute("minVersion"));
            // Neither event sets CategoryId, so both fall back to the one declared category,
            // giving two entries.
            Assert.Equal(new[] { "example", "example" }, root.Descendants(Plan + "CategoryId").Select(e => e.Value));
            // The method id has the form Namespace.Type.Method(parameter types):return type, using
            // full type names.
            Assert.Equal("Example.Orders.Place(System.String,System.Int32):System.Decimal", root.Descendants(Plan + "MethodId").First().Value);
            // Index -1 is the return value, and 0 and 1 are the parameters in order; maxSize is 0
            // where none is set and 256 for the string customer.
            Assert.Equal(
                new[] { "-1 0 Decimal total", "0 256 String customer", "1 0 Int32 count" },
                root.Descendants(Plan + "DataQuery").Select(q => $"{q.Attribute("index").Value} {q.Attribute("maxSize").Value} {q.Attribute("type").Value} {q.Attribute("name").Value}"));
            // Cancel's binding gives a query type instead of descriptions, so it yields a
            // ProgrammableDataQuery that names the module file and the type's full name.
            XElement programmable = root.Descendants(Plan + "ProgrammableDataQuery").Single();
            Assert.Equal("Example.dll", programmable.Element(Plan + "ModuleName").Value);
            Assert.Equal("Example.CancelQuery", programmable.Element(Plan + "TypeName").Value);
        }

        [Fact]
        public void UnregisterRemovesTheEntriesAndKeepsTheContainers()
        {
            // Register first so the unregister run has entries to remove.
            Run("/plan:" + _plan, Example);

            // The assembly path comes before /plan: here, unlike the first test, so argument order
            // does not matter.
            Assert.Equal(0, Run(Example, "/plan:" + _plan, "/u"));

            XElement provider = XDocument.Load(_plan).Root.Element(Plan + "TracePointProvider");
            // The three containers survive in this order, and the next assertion shows they are
            // left empty.
            Assert.Equal(new[] { "Categories", "ModuleSpecifications", "DiagnosticEventSpecifications" }, provider.Elements().Select(e => e.Name.LocalName));
            Assert.Empty(provider.Elements().Elements());
        }

        [Fact]
        public void WithoutPlanArgumentTheInstalledPlanIsCopiedForTheLanguageAndRegistered()
        {
            const string Folder = @"\Microsoft Visual Studio 10.0\Team Tools\TraceDebugger Tools\";
            // The English plan lives under ProgramFiles and the French target under
            // ProgramFiles(x86).
            string english = Path.Combine(_folder, "pf") + Folder + @"en\CollectionPlan.xml";
            string french = Path.Combine(_folder, "pf86") + Folder + @"fr\CollectionPlan.xml";
            CultureInfo culture = CultureInfo.CurrentUICulture;
            TextWriter error = Console.Error;
            try
            {
                Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(_folder, "pf"));
                Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(_folder, "pf86"));
                CultureInfo.CurrentUICulture = new CultureInfo("fr");
                var errorText = new StringWriter();
                Console.SetError(errorText);

                // Neither tree exists yet, so the run fails with exit code 1 and the message on
                // standard error.
                Assert.Equal(1, Run(Example));
                Assert.Equal("Could not find VisualStudio 10 CollectionPlan.xml file", errorText.ToString().Trim());

                Directory.CreateDirectory(Path.GetDirectoryName(english));
                File.Copy(_plan, english);
                // Only the English plan exists now, yet the run succeeds: the French-culture file
                // under ProgramFiles(x86) is chosen, it receives the registration, and the English
                // source stays without categories.
                Assert.Equal(0, Run(Example));

                Assert.Equal(french, RegUtil.VisualStudioCollectionPlanFile);
                Assert.Single(XDocument.Load(french).Root.Descendants(Plan + "Category"));
                Assert.Empty(XDocument.Load(english).Root.Descendants(Plan + "Category"));
            }
            finally
            {
                // Setting a variable to null removes it from the process environment.
                Environment.SetEnvironmentVariable("ProgramFiles", null);
                Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);
                CultureInfo.CurrentUICulture = culture;
                Console.SetError(error);
            }
        }

        [Fact]
        public void RegisteringAgainLeavesTheUnchangedPlanUnwritten()
        {
            Assembly example = Assembly.LoadFrom(Example);
            RegUtil.Register(example, _plan);
            Assert.Contains("Order placed", File.ReadAllText(_plan));
            var written = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // An old timestamp means any rewrite would change it, so the later equality shows the
            // second Register did not write the unchanged plan.
            File.SetLastWriteTimeUtc(_plan, written);

            RegUtil.Register(example, _plan);

            Assert.Equal(written, File.GetLastWriteTimeUtc(_plan));
        }

        [Fact]
        public void MissingDefaultsAndStringSizesAreRefusedWithThePlanUnsaved()
        {
            CustomAttributeBuilder category = Marker<CategoryAttribute>(("Id", "c"), ("Description", "c"));
            CustomAttributeBuilder diagnosticEvent = Marker<DiagnosticEventAttribute>(("SettingsName", "e"), ("SettingsDescription", "e"));

            // The event declares no CategoryId and the assembly declares no category.
            AssertRefused("At least a [assembly:Category] attribute should be specified",
                Marked(new CustomAttributeBuilder[0], new[] { diagnosticEvent }));
            // With two categories and no CategoryId on the event, no single default category
            // exists.
            AssertRefused("When no CategoryId is set on a [DiagnosticEvent] attribute, only one [assembly:Category] must be specified",
                Marked(new[] { category, Marker<CategoryAttribute>(("Id", "d"), ("Description", "d")) }, new[] { diagnosticEvent }));
            // The binding names no module specification and the assembly declares none.
            AssertRefused("At least a [assembly:ModuleSpecification] attribute should be specified",
                Marked(new[] { category }, new[] { diagnosticEvent, Marker<BindingAttribute>() }));
            // The binding names module specification m, and the test expects the string
            // parameter's DataQuery without MaxSize to be the refusal here, not the absent module
            // specification.
            AssertRefused("[DataQuery]: MaxSize must be specified when Type==typeof(string)",
                Marked(new[] { category }, new[] { diagnosticEvent, Marker<BindingAttribute>(("ModuleSpecificationId", "m"), ("ShortDescription", "s"), ("LongDescription", "l")) }, Marker<DataQueryAttribute>()));
        }

        private void AssertRefused(string message, Assembly assembly)
        {
            string before = File.ReadAllText(_plan);
            Assert.Equal(message, Assert.Throws<NotSupportedException>(() => RegUtil.Register(assembly, _plan)).Message);
            // The unchanged text shows that a refusal saves nothing.
            Assert.Equal(before, File.ReadAllText(_plan));
        }

        private static CustomAttributeBuilder Marker<TAttribute>(params (string Name, object Value)[] properties)
        {
            // Each marker uses the attribute's parameterless constructor and sets the listed
            // properties by name.
            return new CustomAttributeBuilder(typeof(TAttribute).GetConstructor(Type.EmptyTypes), new object[0],
                properties.Select(p => typeof(TAttribute).GetProperty(p.Name)).ToArray(), properties.Select(p => p.Value).ToArray());
        }

        /// <summary>
        /// Emits an assembly with the given markers and one type holding a static method M(string s),
        /// whose parameter carries parameterMarker when one is given.
        /// </summary>
        private static Assembly Marked(CustomAttributeBuilder[] assemblyMarkers, CustomAttributeBuilder[] methodMarkers, CustomAttributeBuilder parameterMarker = null)
        {
            // A fresh name on each call keeps emitted assemblies from clashing; Run access keeps
            // them in memory only.
            AssemblyBuilder assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Marked" + Guid.NewGuid().ToString("N")), AssemblyBuilderAccess.Run, assemblyMarkers);
            TypeBuilder type = assembly.DefineDynamicModule("Marked").DefineType("T", TypeAttributes.Public);
            MethodBuilder method = type.DefineMethod("M", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(string) });
            foreach (CustomAttributeBuilder marker in methodMarkers)
                method.SetCustomAttribute(marker);
            ParameterBuilder parameter = method.DefineParameter(1, ParameterAttributes.None, "s");
            if (parameterMarker != null)
                parameter.SetCustomAttribute(parameterMarker);
            // The body only returns, since only the method's attributes are examined.
            method.GetILGenerator().Emit(OpCodes.Ret);
            // The type must be created before the assembly's types can be reflected over.
            type.CreateType();
            return assembly;
        }
    }
}
