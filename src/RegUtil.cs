/*
 * Synchronizes a collection plan XML document with custom attributes read by reflection from one
 * assembly. Register or Unregister loads the document into a new RegUtil instance. It walks the
 * assembly-level category and module attributes and every public method that carries a
 * DiagnosticEventAttribute, adding, refreshing or removing the matching elements. While walking,
 * the current type, method, parameters and method id sit in instance fields that the match and
 * update callbacks read. Each helper that really changes the tree sets a modified flag, and the
 * file is written back only when that flag is set and no exception escaped.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace System.Diagnostics.IntelliTrace
{
    /// <summary>
    /// Every element looked up or created uses this single XML namespace, so elements in any other
    /// namespace are neither matched nor reused.
    /// </summary>
    internal static class CollectionPlanSchema
    {
        private const string Namespace = "urn:schemas-microsoft-com:visualstudio:tracelog";
        internal static readonly XName
            TracePointProvider = XName.Get("TracePointProvider", Namespace),
            Categories = XName.Get("Categories", Namespace),
            Category = XName.Get("Category", Namespace),
            ModuleSpecifications = XName.Get("ModuleSpecifications", Namespace),
            ModuleSpecification = XName.Get("ModuleSpecification", Namespace),
            DiagnosticEventSpecifications = XName.Get("DiagnosticEventSpecifications", Namespace),
            DiagnosticEventSpecification = XName.Get("DiagnosticEventSpecification", Namespace),
            CategoryId = XName.Get("CategoryId", Namespace),
            SettingsName = XName.Get("SettingsName", Namespace),
            SettingsDescription = XName.Get("SettingsDescription", Namespace),
            Bindings = XName.Get("Bindings", Namespace),
            Binding = XName.Get("Binding", Namespace),
            ModuleSpecificationId = XName.Get("ModuleSpecificationId", Namespace),
            TypeName = XName.Get("TypeName", Namespace),
            MethodName = XName.Get("MethodName", Namespace),
            MethodId = XName.Get("MethodId", Namespace),
            ProgrammableDataQuery = XName.Get("ProgrammableDataQuery", Namespace),
            ShortDescription = XName.Get("ShortDescription", Namespace),
            LongDescription = XName.Get("LongDescription", Namespace),
            DataQueries = XName.Get("DataQueries", Namespace),
            DataQuery = XName.Get("DataQuery", Namespace),
            ModuleName = XName.Get("ModuleName", Namespace);

    }

    /// <summary>
    /// Registration helper class used to register a debuggee application to be recognized by IntelliTrace collection plan.
    /// </summary>
    public class RegUtil
    {
        /// <summary>
        /// Looks for the collection plan (%ProgramFiles%\Microsoft Visual Studio 10.0\Team Tools\TraceDebugger Tools\{culture}\CollectionPlan.xml),
        /// also trying the %ProgramFiles(x86)% location.
        /// </summary> 
        /// <returns>true when the collection plan file exists</returns>
        private static bool TryGetCollectionPlanFile(string cultureName, out FileInfo file)
        {
            file = null;
            // Tries the ProgramFiles location first, then ProgramFiles(x86). When neither exists,
            // file still holds the last candidate, the (x86) path, and the caller uses it as a
            // copy destination.
            foreach (var suffix in new[] { "", "(x86)" })
            {
                file = new FileInfo(Environment.ExpandEnvironmentVariables(
@"%ProgramFiles" + suffix + @"%\Microsoft Visual Studio 10.0\Team Tools\TraceDebugger Tools\" + cultureName + @"\CollectionPlan.xml"));
                if (file.Exists)
                    return true;
            }
            return false;
        }

        public static string VisualStudioCollectionPlanFile
        {
            get
            {
                string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                // A plan for the UI language is preferred. For example, with a German UI the code
                // looks in a de folder, and when none exists the English plan is copied there.
                if (!TryGetCollectionPlanFile(language, out FileInfo file))
                {
                    if (!TryGetCollectionPlanFile(@"en", out FileInfo english))
                        throw new NotSupportedException(@"Could not find VisualStudio 10 CollectionPlan.xml file");

                    // Here file is the (x86) candidate left by the failed search, so the copy
                    // lands in that culture folder even when the English plan was found under the
                    // other root.
                    DirectoryInfo directory = file.Directory;
                    if (!directory.Exists)
                        directory.Create();
                    // CopyTo does not overwrite, and the target is known to be absent from the
                    // failed existence check.
                    file = english.CopyTo(file.FullName);
                }
                return file.FullName;
            }
        }

        /// <summary>
        /// The parsed plan, edited in memory and saved by the static Update only when _modified is
        /// set.
        /// </summary>
        private XDocument _document;
        private Assembly _assembly;
        /// <summary>
        /// Filled by Update before any method is processed, because UpdateEvent and UpdateBinding
        /// read them to pick a default id.
        /// </summary>
        private CategoryAttribute[] _categories;
        private ModuleSpecificationAttribute[] _modules;
        /// <summary>
        /// The fields from here to _params describe the method being processed; Update's method
        /// loop sets them, and IsBinding, UpdateBinding and UpdateDataQuery read them.
        /// </summary>
        private string _typeName;
        private MethodInfo _method;
        private string _methodName;
        private string _methodId;
        private DataQueryAttribute[] _dqa;
        private ParameterInfo[] _params;
        /// <summary>
        /// Set only by helpers that really change the tree, so an up-to-date plan is not rewritten.
        /// </summary>
        private bool _modified;
        /// <summary>
        /// true adds or refreshes elements; false removes the matching ones.
        /// </summary>
        private bool _register;

        /// <summary>
        /// The cast relies on the reflection call returning an array whose runtime element type is
        /// the requested attribute type.
        /// </summary>
        private static TAttribute[] Instanciate<TAttribute>(object[] data) where TAttribute : Attribute
        {
            return (TAttribute[])data;
        }

        private TAttribute[] GetAttributes<TAttribute>() where TAttribute : Attribute
        {
            return Instanciate<TAttribute>(_assembly.GetCustomAttributes(typeof(TAttribute), true));
        }

        private static TAttribute[] GetAttributes<TAttribute>(MemberInfo member) where TAttribute : Attribute
        {
            return Instanciate<TAttribute>(member.GetCustomAttributes(typeof(TAttribute), true));
        }

        private static TAttribute[] GetAttributes<TAttribute>(ParameterInfo parameterInfo) where TAttribute : Attribute
        {
            return (TAttribute[])parameterInfo.GetCustomAttributes(typeof(TAttribute), true);
        }

        /// <summary>
        /// Looks for the first child named elementName that match accepts for obj. When
        /// registering, a missing element is appended and then filled by init, whose setters flag
        /// the change. When unregistering, only that first match is removed.
        /// </summary>
        private void Update<T>(T obj, XElement collection, XName elementName, Func<XElement, T, bool> match, Action<XElement, T> init)
        {
            XElement found = collection.Elements(elementName).FirstOrDefault(x => match(x, obj));
            if (_register)
            {
                if (found == null)
                {
                    found = new XElement(elementName);
                    collection.Add(found);
                }
                init(found, obj);
            }
            else if (found != null)
            {
                found.Remove();
                _modified = true;
            }
        }

        /// <summary>
        /// Writes and flags only when the value differs. XElement.SetAttributeValue removes the
        /// attribute when value is null.
        /// </summary>
        private void SetAttributeValue(XElement element, string name, string value)
        {
            string old = (string)element.Attribute(name);
            if (!string.Equals(value, old))
            {
                element.SetAttributeValue(name, value);
                _modified = true;
            }            
        }

        /// <summary>
        /// Compares against the element's concatenated text, so identical content is left
        /// untouched.
        /// </summary>
        private void SetValue(XElement element, string value)
        {
            string old = element.Value;
            if (!string.Equals(value, old))
            {
                element.Value = value;
                _modified = true;
            }            
        }

        /// <summary>
        /// Returns the first existing child, or appends a new empty child at the end of parent and
        /// flags the change.
        /// </summary>
        private XElement EnsureChild(XElement parent, XName childName)
        {
            XElement child = parent.Element(childName);
            if (child == null)
            {
                child = new XElement(childName);
                parent.Add(child);
                _modified = true;
            }
            return child;
        }

        private void RemoveChild(XElement parent, XName childName)
        {
            XElement child = parent.Element(childName);
            if (child != null)
            {
                child.Remove();
                _modified = true;
            }            
        }

        /// <summary>
        /// Categories and modules are handled first, because the event and binding callbacks read
        /// _categories and _modules to choose default ids.
        /// </summary>
        private void Update()
        {
            XElement root = _document.Root;
            // The container skeleton is created even when unregistering, so unregistering from a
            // plan that lacks these containers still marks it modified.
            XElement tracePointProvider = EnsureChild(root, CollectionPlanSchema.TracePointProvider);
            XElement categories = EnsureChild(tracePointProvider, CollectionPlanSchema.Categories);
            XElement modules = EnsureChild(tracePointProvider, CollectionPlanSchema.ModuleSpecifications);
            XElement events = EnsureChild(tracePointProvider, CollectionPlanSchema.DiagnosticEventSpecifications);

            _categories = GetAttributes<CategoryAttribute>();
            foreach (var category in _categories)
            {
                Update(category, categories, CollectionPlanSchema.Category, IsCategory, UpdateCategory);
            }
            
            _modules = GetAttributes<ModuleSpecificationAttribute>();
            foreach (var module in _modules)
            {
                Update(module, modules, CollectionPlanSchema.ModuleSpecification, IsModule, UpdateModule);
            }

            foreach (var type in _assembly.GetTypes())
            {
                _typeName = type.FullName;

                // GetMethods returns public instance and static methods, including inherited ones.
                // An attributed inherited method is therefore recorded under the type being
                // walked.
                foreach (var method in type.GetMethods())
                {
                    // Only the first DiagnosticEventAttribute on a method is used.
                    DiagnosticEventAttribute diagEv = GetAttributes<DiagnosticEventAttribute>(method).FirstOrDefault();
                    if (diagEv == null)
                        continue;

                    _method = method;
                    _methodName = method.Name;
                    _params = method.GetParameters();
                    _dqa = GetAttributes<DataQueryAttribute>(method);

                    // For method M on type N.T that takes int and string and returns void, the id
                    // is N.T.M(System.Int32,System.String):System.Void, with no spaces.
                    StringBuilder signature = new StringBuilder();
                    signature.Append(_typeName);
                    signature.Append('.');
                    signature.Append(_methodName);
                    signature.Append('(');
                    bool comma = false;
                    foreach (var par in _params)
                    {
                        if (comma)
                            signature.Append(',');
                        else
                            comma = true;
                        signature.Append(par.ParameterType.FullName);
                    }
                    signature.Append("):");
                    signature.Append(method.ReturnType.FullName);
                    _methodId = signature.ToString();
             
                    // Must follow the context assignments above, because IsEvent's callbacks and
                    // UpdateEvent read those fields.
                    Update(diagEv, events, CollectionPlanSchema.DiagnosticEventSpecification, IsEvent, UpdateEvent);
                }
            }
        }

        private static bool IsCategory(XElement e, CategoryAttribute c)
        {
            return c.Id == (string)e.Attribute(@"Id");
        }

        private void UpdateCategory(XElement e, CategoryAttribute c)
        {
            SetAttributeValue(e, "Id", c.Id);
            SetAttributeValue(e, "_locID", @"category." + c.Id);
            SetValue(e, c.Description);
        }

        private static bool IsModule(XElement e, ModuleSpecificationAttribute m)
        {
            return m.Id == (string)e.Attribute(@"Id");
        }

        private void UpdateModule(XElement e, ModuleSpecificationAttribute m)
        {
            SetAttributeValue(e, "Id", m.Id);
            SetValue(e, Path.GetFileName(_assembly.Location));
            if (m.MinVersion != 0)
                SetAttributeValue(e, "minVersion", m.MinVersion.ToString());
            if (m.MaxVersion != 0)
                SetAttributeValue(e, "maxVersion", m.MaxVersion.ToString());
        }

        /// <summary>
        /// Events are matched only by the text of their SettingsName child, so two methods with the
        /// same settings name share one element. Each existing event element is expected to have
        /// that child.
        /// </summary>
        private static bool IsEvent(XElement e, DiagnosticEventAttribute a)
        {
            return e.Element(CollectionPlanSchema.SettingsName).Value == a.SettingsName;
        }

        /// <summary>
        /// Called only when registering. When unregistering, the whole event element, bindings
        /// included, is removed instead.
        /// </summary>
        private void UpdateEvent(XElement e, DiagnosticEventAttribute a)
        {
            SetAttributeValue(e, "enabled", a.Enabled ? "true" : "false");
            
            string categoryId = a.CategoryId;
            // With no CategoryId the assembly must declare exactly one category. One category with
            // Id X yields X; zero or two categories throw, and the plan is not saved because Save
            // runs only after Update returns.
            if (categoryId == null)
            {
                switch (_categories.Length)
                {
                    case 0:
                        throw new NotSupportedException("At least a [assembly:Category] attribute should be specified");
                    case 1:
                        categoryId = _categories[0].Id;
                        break;
                    default:
                        throw new NotSupportedException("When no CategoryId is set on a [DiagnosticEvent] attribute, only one [assembly:Category] must be specified");
                }
            }

            SetValue(EnsureChild(e, CollectionPlanSchema.CategoryId), categoryId);

            XElement settingsName = EnsureChild(e, CollectionPlanSchema.SettingsName);
            SetValue(settingsName, a.SettingsName);
            // The localization id is derived from the value, so settings name Foo gives
            // settingsName.Foo.
            SetAttributeValue(settingsName, "_locID", "settingsName." + a.SettingsName);

            XElement description = EnsureChild(e, CollectionPlanSchema.SettingsDescription);
            SetValue(description, a.SettingsDescription);
            SetAttributeValue(description, "_locID", "settingsDescription." + a.SettingsDescription);


            XElement bindings = EnsureChild(e, CollectionPlanSchema.Bindings);
            // Each BindingAttribute on the method goes through the same find-or-create step inside
            // this event's Bindings element.
            foreach (var binding in GetAttributes<BindingAttribute>(_method))
            {
                Update(binding, bindings, CollectionPlanSchema.Binding, IsBinding, UpdateBinding);
            }
        }

        /// <summary>
        /// Matches on the current method's type name, method name and method id only, and does not
        /// consult the attribute argument. Each existing binding is expected to have all three
        /// children.
        /// </summary>
        private bool IsBinding(XElement e, BindingAttribute a)
        {
            return e.Element(CollectionPlanSchema.TypeName).Value == _typeName &&
                e.Element(CollectionPlanSchema.MethodName).Value == _methodName &&
                e.Element(CollectionPlanSchema.MethodId).Value == _methodId;
        }

        private void UpdateBinding(XElement bindingElement, BindingAttribute bindingAttr)
        {
            // ensure ModuleSpecificationId
            string modSpecId = bindingAttr.ModuleSpecificationId;
            // The same default rule as for categories: the assembly must declare exactly one
            // module specification, or this throws.
            if (modSpecId == null)
                switch (_modules.Length)
                {
                    case 0:
                        throw new NotSupportedException("At least a [assembly:ModuleSpecification] attribute should be specified");
                    case 1:
                        modSpecId = _modules[0].Id;
                        break;
                    default:
                        throw new NotSupportedException("When no ModuleSpecificationId is set on a [Binding] attribute, only one [assembly:ModuleSpecification] must be specified");
                }
            SetValue(EnsureChild(bindingElement, CollectionPlanSchema.ModuleSpecificationId), modSpecId);
            SetValue(EnsureChild(bindingElement, CollectionPlanSchema.TypeName), _typeName);
            SetValue(EnsureChild(bindingElement, CollectionPlanSchema.MethodName), _methodName);
            SetValue(EnsureChild(bindingElement, CollectionPlanSchema.MethodId), _methodId);
            // Without a programmable query type, the binding carries descriptions and data query
            // elements, and any ProgrammableDataQuery left from an earlier run is removed. With
            // one, the descriptions are removed instead.
            if (bindingAttr.ProgrammableQueryType == null)
            {
                RemoveChild(bindingElement, CollectionPlanSchema.ProgrammableDataQuery);

                XElement shortDescription = EnsureChild(bindingElement, CollectionPlanSchema.ShortDescription);
                SetValue(shortDescription, bindingAttr.ShortDescription);
                SetAttributeValue(shortDescription, "_locID", "shortDescription." + _typeName + "." + _methodName);
                XElement longDescription = EnsureChild(bindingElement, CollectionPlanSchema.LongDescription);
                SetValue(longDescription, bindingAttr.LongDescription);
                SetAttributeValue(longDescription, "_locID", "longDescription." + _typeName + "." + _methodName);

                // now populate DataQueries
                XElement dataQueries = EnsureChild(bindingElement, CollectionPlanSchema.DataQueries);

                // currentIndex is the position among the existing DataQuery elements to overwrite
                // next. It is shared, in order, by the return value, the method-level queries and
                // the parameter queries.
                int currentIndex = 0;
                if (_method.ReturnType != typeof(void))
                {
                    DataQueryAttribute attr = GetAttributes<DataQueryAttribute>(_method.ReturnParameter).FirstOrDefault();
                    if (attr != null)
                    {
                        if (attr.Query == null && attr.Type == null)
                            attr.Type = _method.ReturnType;
                        // Index -1 marks the return value. Its type defaults to the method's
                        // return type when neither Query nor Type is given.
                        UpdateDataQuery(dataQueries, ref currentIndex, attr, -1);
                    }
                }

                foreach (DataQueryAttribute attr in _dqa)
                {
                    // Method-level queries are written with index 0.
                    UpdateDataQuery(dataQueries, ref currentIndex, attr, 0);
                }

                // index is the parameter's zero-based position. For M(int a, string b) with only b
                // attributed, b's query gets index 1, and its name defaults to b.
                int index = 0;
                foreach (ParameterInfo par in _params)
                {
                    DataQueryAttribute attr = GetAttributes<DataQueryAttribute>(par).FirstOrDefault();
                    if (attr != null)
                    {
                        // Fills the defaults on the attribute instance itself before writing it.
                        if (string.IsNullOrEmpty(attr.Name))
                            attr.Name = par.Name;
                        if (attr.Query == null && attr.Type == null)
                            attr.Type = par.ParameterType;
                        UpdateDataQuery(dataQueries, ref currentIndex, attr, index);
                    }
                    ++index;
                }
            }
            else
            {
                RemoveChild(bindingElement, CollectionPlanSchema.ShortDescription);
                RemoveChild(bindingElement, CollectionPlanSchema.LongDescription);

                XElement dataQuery = EnsureChild(bindingElement, CollectionPlanSchema.ProgrammableDataQuery);
                // Records the file name of the assembly that defines the query type, together with
                // the type's full name.
                SetValue(EnsureChild(dataQuery, CollectionPlanSchema.ModuleName), Path.GetFileName(bindingAttr.ProgrammableQueryType.Assembly.Location));
                SetValue(EnsureChild(dataQuery, CollectionPlanSchema.TypeName), bindingAttr.ProgrammableQueryType.FullName);
            }
        }

        /// <summary>
        /// Reuses the DataQuery element at position offset, or appends one when fewer exist, then
        /// advances offset so that the next call writes the following element.
        /// </summary>
        private void UpdateDataQuery(XElement dataQueriesElement, ref int offset, DataQueryAttribute attr, int index)
        {
            XElement dataQuery = dataQueriesElement.Elements(CollectionPlanSchema.DataQuery).ElementAtOrDefault(offset);
            if (dataQuery == null)
            {
                dataQuery = new XElement(CollectionPlanSchema.DataQuery);
                dataQueriesElement.Add(dataQuery);
                _modified = true;
            }
            SetAttributeValue(dataQuery, "index", index.ToString());
            // String queries need a nonzero MaxSize. The check runs after the index attribute is
            // written, but a throw leaves the file unsaved.
            if (attr.Type == typeof(string) && attr.MaxSize == 0)
                throw new NotSupportedException("[DataQuery]: MaxSize must be specified when Type==typeof(string)");
            SetAttributeValue(dataQuery, "maxSize", attr.MaxSize.ToString());
            // Stores the short type name, such as Int32, not the full name.
            SetAttributeValue(dataQuery, "type", attr.Type.Name);
            SetAttributeValue(dataQuery, "name", attr.Name);
            SetAttributeValue(dataQuery, "query", attr.Query);
            // The localization id combines type, method and query name, for example N.T.M.b.
            SetAttributeValue(dataQuery, "_locID", _typeName + "." + _methodName + "." + attr.Name);
            ++offset;
        }

        private static void Update(Assembly assembly, string collectionPlanFile, bool register)
        {
            // A null path falls back to the culture-specific default plan, which may be copied
            // from the English one.
            if (collectionPlanFile == null)
                collectionPlanFile = VisualStudioCollectionPlanFile;

            RegUtil regutil = new RegUtil
            {
                _assembly = assembly,
                _document = XDocument.Load(collectionPlanFile),
                _register = register,
            };

            regutil.Update();

            // Saving happens only after the whole walk succeeds and something changed, so a failed
            // or no-op run leaves the file as it was.
            if (regutil._modified)
                regutil._document.Save(collectionPlanFile);
        }

        public static void Register(Assembly assembly, string collectionPlanFile = null)
        {
            Update(assembly, collectionPlanFile, true);
        }

        /// <summary>
        /// Removes the first matching category, module and event elements, matched by Id or by
        /// settings name.
        /// </summary>
        public static void Unregister(Assembly assembly, string collectionPlanFile = null)
        {
            Update(assembly, collectionPlanFile, false);
        }
    }
}
