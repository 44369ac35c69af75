using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Loads the compiled extension DLLs from a bin folder, runs the composition root's registration method
/// against a ServiceCollection created by reflection, and writes a JSON graph of the result:
///   - every registration (service, implementation, lifetime, kind),
///   - constructor edges from each implementation to the registered services it depends on,
///   - constructor dependencies the registry cannot supply,
///   - GetService&lt;T&gt;() call sites found in the C# and VB source with Roslyn, attributed to the
///     enclosing type and method rather than to whatever type name happens to appear nearby.
/// </summary>
static class Program
{
    /// <summary>
    /// Static because the AssemblyResolve handler, which only receives the event arguments, needs
    /// to read it.
    /// </summary>
    private static string _binDir;

    private static int Main(string[] args)
    {
        try
        {
            var a = ParseArgs(args);
            _binDir = a.Get("bin", DefaultBin());
            var outPath = a.Get("out", Path.Combine(Path.GetTempPath(), "sl-real-graph.json"));
            var compTypeName = a.Get("type", "CSI_Internal.CompositionRoot");
            var methodName = a.Get("method", "RegisterApplicationServices");
            var srcRoot = a.Get("src", DefaultSrc(_binDir));
            // Example: " C:\x ; ;D:\y" becomes ["C:\x", "D:\y"].
            _probeDirs = a.Get("probe", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                          .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

            // Exit codes: 0 written, 1 unexpected exception, 2 bin missing, 3 no
            // ServiceCollection, 4 no composition type, 5 no method.
            if (!Directory.Exists(_binDir)) { Console.Error.WriteLine("bin not found: " + _binDir); return 2; }

            // The resolve hook goes on before any bin DLL is loaded, so dependencies that are not
            // beside this program come from the bin folder and then the --probe folders. It relies
            // on _binDir already being set.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromBin;

            var warnings = new List<string>();
            var asms = LoadAssemblies(_binDir, warnings);
            // ServiceCollection is taken from the bin assemblies rather than from this program's
            // own references. That way the instance is of the type loaded with the composition
            // root, which the registration method's parameter has to accept.
            var serviceCollectionType = FindType(asms, "Microsoft.Extensions.DependencyInjection.ServiceCollection");
            if (serviceCollectionType == null) { Console.Error.WriteLine("ServiceCollection type not found in bin."); return 3; }
            var compType = FindType(asms, compTypeName);
            if (compType == null) { Console.Error.WriteLine("Composition type not found: " + compTypeName); return 4; }

            var collection = Activator.CreateInstance(serviceCollectionType);
            // Passing true allows a non-public parameterless constructor. A type with no
            // parameterless constructor throws, which the outer handler turns into exit code 1.
            var instance = Activator.CreateInstance(compType, true);
            // Matches on name and a parameter count of one; the parameter type is not checked. A
            // mismatch throws inside Invoke and ends with exit code 1.
            var method = compType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == 1);
            if (method == null) { Console.Error.WriteLine("Method not found: " + methodName); return 5; }
            // Exceptions from the registration code arrive wrapped. Flatten walks InnerException,
            // so the original cause is printed.
            method.Invoke(instance, new object[] { collection });

            var json = Analyze((IEnumerable)collection, _binDir, compTypeName + "." + methodName, srcRoot, warnings);
            // UTF8Encoding(false) means no byte-order mark is written.
            File.WriteAllText(outPath, json, new System.Text.UTF8Encoding(false));
            Console.WriteLine("Wrote " + outPath);
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine("FATAL: " + Flatten(ex)); return 1; }
    }

    private static string Analyze(IEnumerable descriptors, string binDir, string entry, string srcRoot, List<string> warnings)
    {
        var regs = new List<Reg>();
        var registered = new HashSet<string>(StringComparer.Ordinal);     // every service that is registered
        var implByName = new Dictionary<string, Type>(StringComparer.Ordinal); // implementation name -> implementation type, for graph walking

        foreach (var d in descriptors)
        {
            try
            {
                var dt = d.GetType();
                var svcType = (Type)Prop(dt, d, "ServiceType");
                // Both a missing property and a null value end up as "", so NormalizeLifetime
                // never receives null.
                var lifetime = Prop(dt, d, "Lifetime")?.ToString() ?? "";
                Type impl; object inst; object fac;
                // A descriptor type without IsKeyedService makes Prop return null, so the
                // comparison is false and the unkeyed properties are read.
                if ((Prop(dt, d, "IsKeyedService") as bool?) == true)
                { impl = (Type)Prop(dt, d, "KeyedImplementationType"); inst = Prop(dt, d, "KeyedImplementationInstance"); fac = Prop(dt, d, "KeyedImplementationFactory"); }
                else
                { impl = (Type)Prop(dt, d, "ImplementationType"); inst = Prop(dt, d, "ImplementationInstance"); fac = Prop(dt, d, "ImplementationFactory"); }

                string kind = "type";
                // An instance registration uses the instance's runtime type as its implementation,
                // so it also gets constructor edges. A factory registration has no implementation
                // type, so it produces neither edges nor an implByName entry.
                if (impl == null && inst != null) { impl = inst.GetType(); kind = "instance"; }
                else if (impl == null && fac != null) { kind = "factory"; }

                var reg = new Reg
                {
                    ServiceFull = FullName(svcType),
                    ServiceShort = ShortName(svcType),
                    ImplFull = impl != null ? FullName(impl) : null,
                    ImplShort = impl != null ? ShortName(impl) : null,
                    Lifetime = NormalizeLifetime(lifetime),
                    Kind = kind,
                };
                regs.Add(reg);
                // If ServiceType could not be read, the registration is still listed, with a null
                // service name.
                if (svcType != null)
                {
                    registered.Add(FullName(svcType));
                    // A generic service is also recorded by its open-generic definition, so a constructor
                    // parameter that is another construction of the same definition still matches.
                    if (svcType.IsGenericType) registered.Add(FullName(svcType.GetGenericTypeDefinition()));
                }
                // When one implementation backs several services, the first registration wins, so
                // its constructors are analysed once.
                if (impl != null && !implByName.ContainsKey(reg.ImplFull)) implByName[reg.ImplFull] = impl;
            }
            catch (Exception ex) { warnings.Add("descriptor: " + ex.Message); }
        }

        // constructor edges: real class -> registration-satisfiable constructor arguments
        var edges = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var externalDeps = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var kv in implByName)
        {
            try
            {
                var args = CtorEdges(kv.Value, registered, out var ext);
                if (args.Count > 0) edges[kv.Key] = args;
                if (ext.Count > 0) externalDeps[kv.Key] = ext;
            }
            catch (Exception ex) { warnings.Add("ctor " + kv.Key + ": " + ex.Message); }
        }

        // Indexes the resolver needs to bind a call site's generic argument to a registration:
        //   shortToFulls : short name (case-insensitive) -> every registered *full* type with that name.
        //                  A call may name its target with or without a namespace, and two assemblies may
        //                  each register the same short name, so a short name can map to several.
        //   allFulls     : fast membership test for the fully-qualified form.
        var shortToFulls = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var allFulls = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in regs)
        {
            allFulls.Add(r.ServiceFull);
            // Registrations without a short name all share the "" key.
            var key = r.ServiceShort ?? "";
            if (!shortToFulls.TryGetValue(key, out var l))
                shortToFulls[key] = l = new List<string>();
            // The same service may be registered more than once; each full name is listed once per
            // short name.
            if (!l.Contains(r.ServiceFull)) l.Add(r.ServiceFull);
        }

        var callSites = ScanCallSites(srcRoot, shortToFulls, allFulls, warnings);
        return Json(binDir, entry, regs, edges, externalDeps, callSites, warnings);
    }

    // ---- Roslyn-based static scanner ---------------------------------------------------------
    //
    // Parsing with Roslyn (not regex) means a `GetService<T>` call can be attributed to the type and
    // *method* that makes the call, together with the IDO name of the class and whether the class is an
    // extension entry point.

    private static Dictionary<string, List<CallSite>> ScanCallSites(
        string srcRoot, Dictionary<string, List<string>> shortToFulls,
        HashSet<string> allFulls, List<string> warnings)
    {
        var result = new Dictionary<string, List<CallSite>>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(srcRoot) || !Directory.Exists(srcRoot))
        {
            warnings.Add("call-site scan skipped: src not found: " + srcRoot);
            return result;
        }

        // -- C# ------------------------------------------------------------
        foreach (var file in Enumerate(srcRoot, "*.cs"))
        {
            string text;
            try { text = File.ReadAllText(file); } catch { continue; }
            // Cheap text filter before parsing. It is case-sensitive for C# and case-insensitive
            // for VB, since VB identifiers ignore case.
            if (text.IndexOf("GetService", StringComparison.Ordinal) < 0) continue;

            Microsoft.CodeAnalysis.SyntaxNode root;
            try
            {
                var tree = Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(text);
                root = tree.GetRoot();
            }
            catch (Exception ex) { warnings.Add("roslyn " + Path.GetFileName(file) + ": " + ex.Message); continue; }

            // Every using in the file, including those nested inside namespaces, goes into one
            // flat list.
            var usings = root.DescendantNodes().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.UsingDirectiveSyntax>()
                             .Select(u => u.Name?.ToString()).Where(x => x != null).ToList();

            foreach (var inv in root.DescendantNodes().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.InvocationExpressionSyntax>())
            {
                Microsoft.CodeAnalysis.CSharp.Syntax.GenericNameSyntax genericCallee = null;
                // Matches both x.GetService<T>() and bare GetService<T>(). The non-generic
                // GetService(typeof(T)) has no GenericNameSyntax and is skipped.
                if (inv.Expression is Microsoft.CodeAnalysis.CSharp.Syntax.MemberAccessExpressionSyntax ma
                    && ma.Name is Microsoft.CodeAnalysis.CSharp.Syntax.GenericNameSyntax g1)
                    genericCallee = g1;
                else if (inv.Expression is Microsoft.CodeAnalysis.CSharp.Syntax.GenericNameSyntax g2)
                    genericCallee = g2;
                if (genericCallee == null || genericCallee.Identifier.Text != "GetService") continue;

                var args = genericCallee.TypeArgumentList.Arguments;
                if (args.Count != 1) continue;
                // The argument is the source text as written, for example "IBar", "A.IBar" or
                // "ILogger<Foo>".
                var targets = BindTarget(args[0].ToString(), usings, shortToFulls, allFulls);
                if (targets.Count == 0) continue;

                // The nearest class wins. For a nested class only the innermost name is used, and
                // "?" is used when the call is not inside a class.
                var cls = inv.Ancestors().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.ClassDeclarationSyntax>().FirstOrDefault();
                // Covers both block and file-scoped namespaces, but only the innermost one:
                // "namespace A { namespace B { class C } }" gives "B.C".
                var nsDecl = inv.Ancestors().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.BaseNamespaceDeclarationSyntax>().FirstOrDefault();
                var ns = nsDecl != null ? nsDecl.Name.ToString() + "." : "";
                var enclosing = ns + (cls?.Identifier.Text ?? "?");

                // attribute to the *method*, walking up from the call; fall back to the enclosing property.
                var method = inv.Ancestors().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.MethodDeclarationSyntax>()
                                .FirstOrDefault()?.Identifier.Text
                           ?? inv.Ancestors().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.PropertyDeclarationSyntax>()
                                .FirstOrDefault()?.Identifier.Text
                           ?? "";

                var rel = Rel(srcRoot, file);
                // The base list is matched as text, and "CSIExtensionClassBase" contains
                // "ExtensionClassBase", so the second test alone decides. Any base type or
                // interface whose text contains it counts.
                var isEntry = cls?.BaseList != null &&
                              cls.BaseList.Types.Any(t => t.ToString().Contains("CSIExtensionClassBase") ||
                                                          t.ToString().Contains("ExtensionClassBase"));
                // Only a string literal as the attribute's first argument is read. Any other
                // expression yields null, which falls back to the class name for entry classes.
                var ido = ExtractIdoAttrCs(cls) ?? (isEntry ? cls.Identifier.Text : null);

                foreach (var target in targets)
                {
                    if (!result.TryGetValue(target, out var list))
                        result[target] = list = new List<CallSite>();
                    // One entry per target for each (type, method, file). Repeated calls in one
                    // method collapse, and the Ido/Entry values of the first call are kept.
                    if (list.Any(c => c.Type == enclosing && c.Method == method && c.File == rel)) continue;
                    list.Add(new CallSite { Type = enclosing, Method = method, File = rel, Ido = ido, Entry = isEntry });
                }
            }
        }

        // -- VB ------------------------------------------------------------
        foreach (var file in Enumerate(srcRoot, "*.vb"))
        {
            string text;
            try { text = File.ReadAllText(file); } catch { continue; }
            if (text.IndexOf("GetService", StringComparison.OrdinalIgnoreCase) < 0) continue;

            Microsoft.CodeAnalysis.SyntaxNode root;
            try
            {
                var tree = Microsoft.CodeAnalysis.VisualBasic.VisualBasicSyntaxTree.ParseText(text);
                root = tree.GetRoot();
            }
            catch (Exception ex) { warnings.Add("roslyn-vb " + Path.GetFileName(file) + ": " + ex.Message); continue; }

            var usings = root.DescendantNodes().OfType<Microsoft.CodeAnalysis.VisualBasic.Syntax.SimpleImportsClauseSyntax>()
                             .Select(u => u.Name?.ToString()).Where(x => x != null).ToList();

            foreach (var inv in root.DescendantNodes().OfType<Microsoft.CodeAnalysis.VisualBasic.Syntax.InvocationExpressionSyntax>())
            {
                Microsoft.CodeAnalysis.VisualBasic.Syntax.GenericNameSyntax genericCallee = null;
                if (inv.Expression is Microsoft.CodeAnalysis.VisualBasic.Syntax.MemberAccessExpressionSyntax ma
                    && ma.Name is Microsoft.CodeAnalysis.VisualBasic.Syntax.GenericNameSyntax g1)
                    genericCallee = g1;
                else if (inv.Expression is Microsoft.CodeAnalysis.VisualBasic.Syntax.GenericNameSyntax g2)
                    genericCallee = g2;
                if (genericCallee == null || genericCallee.Identifier.Text != "GetService") continue;
                if (genericCallee.TypeArgumentList.Arguments.Count != 1) continue;
                var targets = BindTarget(genericCallee.TypeArgumentList.Arguments[0].ToString(), usings, shortToFulls, allFulls);
                if (targets.Count == 0) continue;

                var cls = inv.Ancestors().OfType<Microsoft.CodeAnalysis.VisualBasic.Syntax.ClassBlockSyntax>().FirstOrDefault();
                var nsDecl = inv.Ancestors().OfType<Microsoft.CodeAnalysis.VisualBasic.Syntax.NamespaceBlockSyntax>().FirstOrDefault();
                // VB namespace blocks are relative to the project's RootNamespace, so it is
                // prepended. Root "A.B" with "Namespace C" gives "A.B.C.ClassName".
                var rootNs = VbRootNamespace(file);
                var ns = nsDecl != null ? nsDecl.NamespaceStatement.Name.ToString() : "";
                var fullNs = string.Join(".", new[] { rootNs, ns }.Where(x => !string.IsNullOrEmpty(x)));
                var enclosing = (fullNs.Length > 0 ? fullNs + "." : "") + (cls?.ClassStatement.Identifier.Text ?? "?");

                // Only Sub/Function blocks are matched. Calls inside Sub New or property accessors
                // get "" as the method.
                var method = inv.Ancestors().OfType<Microsoft.CodeAnalysis.VisualBasic.Syntax.MethodBlockSyntax>()
                                .FirstOrDefault()?.SubOrFunctionStatement.Identifier.Text ?? "";

                var rel = Rel(srcRoot, file);
                var isEntry = cls != null && cls.Inherits.SelectMany(i => i.Types)
                                 .Any(t => t.ToString().Contains("CSIExtensionClassBase") ||
                                           t.ToString().Contains("ExtensionClassBase"));
                // When cls is null, the extractor returns null and isEntry is false, so cls is
                // never dereferenced here.
                var ido = ExtractIdoAttrVb(cls?.ClassStatement) ?? (isEntry ? cls.ClassStatement.Identifier.Text : null);

                foreach (var target in targets)
                {
                    if (!result.TryGetValue(target, out var list))
                        result[target] = list = new List<CallSite>();
                    if (list.Any(c => c.Type == enclosing && c.Method == method && c.File == rel)) continue;
                    list.Add(new CallSite { Type = enclosing, Method = method, File = rel, Ido = ido, Entry = isEntry });
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Resolve the generic argument of a GetService call to the registry's *full* service name(s).
    /// Accepts short names ("ILogger") as well as fully-qualified ("Microsoft.Extensions.Logging.ILogger"),
    /// and uses the source file's using-directives to pick the right one when a short name is ambiguous.
    /// Returns [] for anything that matches no registration.
    /// </summary>
    private static List<string> BindTarget(
        string targ, List<string> usings,
        Dictionary<string, List<string>> shortToFulls, HashSet<string> allFulls)
    {
        targ = (targ ?? "").Trim();
        // fully-qualified form -> match directly (exact, always right)
        if (targ.Contains('.') && allFulls.Contains(targ)) return new List<string> { targ };
        // Generic arguments are dropped here, so "ILogger<Foo>" matches every registration whose
        // short name is ILogger.
        var shortName = ShortNameOf(targ);
        if (!shortToFulls.TryGetValue(shortName, out var cands) || cands.Count == 0) return new List<string>();
        // single registered match regardless of using-directives: unambiguous
        if (cands.Count == 1) return new List<string> { cands[0] };
        // multiple registered with this short name: use the using directives to pick the one the caller
        // actually wrote.
        foreach (var c in cands)
        {
            // For a plain name the namespace is everything before the last dot: "A.B.IFoo" gives
            // "A.B".
            var ns = c.LastIndexOf('.') is int i && i > 0 ? c.Substring(0, i) : "";
            // The using must name the namespace exactly; an import of a parent namespace does not
            // count. The first candidate in registration order whose namespace is imported wins.
            if (usings.Any(u => string.Equals(u, ns, StringComparison.Ordinal))) return new List<string> { c };
        }
        // If no using decides, every candidate is returned and the call site is recorded under
        // each of them.
        return cands;
    }

    private static IEnumerable<string> Enumerate(string root, string pattern)
    {
        // Explicit stack instead of recursion; the iterator is lazy. Folders that cannot be listed
        // are skipped silently.
        var stack = new Stack<string>(); stack.Push(root);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            string[] subs = null, files = null;
            try { subs = Directory.GetDirectories(cur); } catch { }
            if (subs != null) foreach (var s in subs)
            {
                var name = Path.GetFileName(s);
                // These folder names are skipped at any depth, not only directly under the root.
                if (name == "bin" || name == "obj" || name == "node_modules" || name == ".git") continue;
                stack.Push(s);
            }
            try { files = Directory.GetFiles(cur, pattern); } catch { }
            if (files != null) foreach (var f in files) yield return f;
        }
    }

    private static string Rel(string root, string file)
    {
        var rel = file;
        // The prefix test ignores case. Root "C:\src" and file "C:\src\A\B.cs" give "A/B.cs". A
        // file outside the root keeps its full path, with forward slashes.
        if (file.StartsWith(root, StringComparison.OrdinalIgnoreCase)) rel = file.Substring(root.Length).TrimStart('\\', '/');
        return rel.Replace('\\', '/');
    }

    private static readonly Dictionary<string, string> _vbRoot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static string VbRootNamespace(string file)
    {
        var dir = Path.GetDirectoryName(file);
        while (!string.IsNullOrEmpty(dir))
        {
            if (_vbRoot.TryGetValue(dir, out var cached)) return cached;
            string proj = null;
            try { proj = Directory.GetFiles(dir, "*.vbproj").FirstOrDefault(); } catch { }
            if (proj != null)
            {
                string rootNs = "";
                try
                {
                    var txt = File.ReadAllText(proj);
                    // If there is no RootNamespace element, the project file name is used instead:
                    // "Foo.vbproj" gives "Foo". A read failure leaves "" and that empty value is
                    // cached too.
                    var m = System.Text.RegularExpressions.Regex.Match(txt, @"<RootNamespace>\s*([^<]+?)\s*</RootNamespace>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    rootNs = m.Success ? m.Groups[1].Value.Trim() : Path.GetFileNameWithoutExtension(proj);
                }
                catch { }
                // The cache is keyed by the directory that holds the .vbproj, so other files in
                // that directory skip the search.
                _vbRoot[dir] = rootNs;
                return rootNs;
            }
            dir = Path.GetDirectoryName(dir);
        }
        return "";
    }

    private static string ExtractIdoAttrCs(Microsoft.CodeAnalysis.CSharp.Syntax.ClassDeclarationSyntax cls)
    {
        if (cls == null) return null;
        foreach (var attrList in cls.AttributeLists)
            foreach (var attr in attrList.Attributes)
            {
                var n = attr.Name.ToString();
                if (!n.Contains("IDOExtensionClass")) continue;
                if (attr.ArgumentList == null) continue;
                var first = attr.ArgumentList.Arguments.FirstOrDefault();
                if (first?.Expression is Microsoft.CodeAnalysis.CSharp.Syntax.LiteralExpressionSyntax lit)
                    return lit.Token.ValueText;
            }
        return null;
    }

    private static string ExtractIdoAttrVb(Microsoft.CodeAnalysis.VisualBasic.Syntax.ClassStatementSyntax stmt)
    {
        if (stmt == null) return null;
        foreach (var attrList in stmt.AttributeLists)
            foreach (var attr in attrList.Attributes)
            {
                var n = attr.Name.ToString();
                if (!n.Contains("IDOExtensionClass")) continue;
                if (attr.ArgumentList == null) continue;
                var expr = (attr.ArgumentList.Arguments.FirstOrDefault() as Microsoft.CodeAnalysis.VisualBasic.Syntax.SimpleArgumentSyntax)?.Expression;
                if (expr is Microsoft.CodeAnalysis.VisualBasic.Syntax.LiteralExpressionSyntax lit)
                    return lit.Token.ValueText;
            }
        return null;
    }

    private static string DefaultSrc(string binDir)
    {
        if (string.IsNullOrEmpty(binDir)) return binDir;
        // Replace keeps the length, so the index found in p is valid for binDir.
        // "C:\x\ExtensionClasses\P\bin" gives "C:\x\ExtensionClasses". Without that segment the
        // bin folder itself is used.
        var p = binDir.Replace('/', '\\');
        var idx = p.IndexOf("\\ExtensionClasses", StringComparison.OrdinalIgnoreCase);
        return idx < 0 ? binDir : binDir.Substring(0, idx + "\\ExtensionClasses".Length);
    }

    /// <summary>
    /// The constructor arguments a class needs, kept only where the registry supplies them.
    /// Required parameters the registry cannot supply (other than primitives, value types, string and
    /// object) are reported through <paramref name="external"/>.
    /// </summary>
    private static List<string> CtorEdges(Type impl, HashSet<string> registered, out List<string> external)
    {
        external = new List<string>();
        // Only public instance constructors are considered, ordered from most to fewest
        // parameters.
        var ctors = impl.GetConstructors(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                        .OrderByDescending(c => c.GetParameters().Length).ToList();
        if (ctors.Count == 0) return new List<string>();
        // Prefer the greediest constructor whose dependencies are all resolvable; fall back to the
        // greediest one available.
        System.Reflection.ConstructorInfo chosen = null;
        foreach (var c in ctors)
        {
            var ps = c.GetParameters();
            // Parameters with a default value count as satisfiable, so a constructor whose only
            // unregistered parameters are optional can still be chosen.
            if (ps.All(p => p.HasDefaultValue || IsRegistered(p.ParameterType, registered))) { chosen = c; break; }
        }
        // If no constructor is fully satisfiable, the one with the most parameters is analysed.
        // Among equal counts, OrderByDescending keeps reflection order.
        if (chosen == null) chosen = ctors[0];
        var result = new List<string>();
        foreach (var p in chosen.GetParameters())
        {
            var pt = p.ParameterType;
            // A registered parameter is recorded under its own constructed name. With an
            // open-generic registration "Ns.ILogger<>", a parameter ILogger<Ns.A> is recorded as
            // "Ns.ILogger<Ns.A>", which is not itself a key in the registered set.
            var svc = ServiceOfParam(pt, registered);
            if (svc != null)
            {
                if (!result.Contains(svc)) result.Add(svc);
                continue;
            }
            // An unregistered optional parameter becomes neither an edge nor an external
            // dependency.
            if (p.HasDefaultValue) continue;                 // optional dependency
            // The collection element is reported, so an unsatisfied IEnumerable<IFoo> is listed as
            // IFoo.
            var unwrap = EnumerableElement(pt) ?? pt;        // IEnumerable<T> -> T
            // Value types, string and object are treated as configuration rather than services and
            // are not reported.
            if (unwrap == null || unwrap.IsPrimitive || unwrap.IsEnum || unwrap.IsValueType ||
                unwrap == typeof(string) || unwrap == typeof(object)) continue;
            var fn = FullName(unwrap);                        // a type the registry cannot supply
            if (!external.Contains(fn)) external.Add(fn);
        }
        return result;
    }

    private static bool IsRegistered(Type t, HashSet<string> registered) => ServiceOfParam(t, registered) != null;

    /// <summary>The registered service name that satisfies parameter type <paramref name="t"/>, or null.
    /// Handles the open-generic definition (a parameter that is itself generic) and the element type of a
    /// collection (IEnumerable{ILogger&lt;X&gt;}), which the container also supplies.</summary>
    private static string ServiceOfParam(Type t, HashSet<string> registered)
    {
        if (t == null) return null;
        var element = EnumerableElement(t);
        foreach (var candidate in new[] { t, element })
        {
            if (candidate == null) continue;
            var name = FullName(candidate);
            if (registered.Contains(name)) return name;
            // For a constructed generic, the open-generic definition being registered is enough to
            // supply it.
            if (candidate.IsGenericType && registered.Contains(FullName(candidate.GetGenericTypeDefinition())))
                return name;   // dependency is a constructed generic of an open-generic registration
        }
        return null;
    }

    /// <summary>Element type of IEnumerable&lt;T&gt;/T[]/IList&lt;T&gt;/etc. so a registered collection
    /// service counts as satisfying the parameter.</summary>
    private static Type EnumerableElement(Type t)
    {
        // Only arrays and the listed generic definitions are unwrapped; other collection types are
        // compared as they are.
        if (t.IsArray) return t.GetElementType();
        if (t.IsGenericType)
        {
            var def = t.GetGenericTypeDefinition();
            if (def == typeof(IEnumerable<>) || def == typeof(IList<>) || def == typeof(IReadOnlyList<>) ||
                def == typeof(ICollection<>) || def == typeof(IReadOnlyCollection<>) || def == typeof(List<>))
                return t.GetGenericArguments()[0];
        }
        return null;
    }

    // ---- loading and reflection helpers; failures become warnings, not crashes ------------------

    private static List<System.Reflection.Assembly> LoadAssemblies(string binDir, List<string> warnings)
    {
        var asms = new List<System.Reflection.Assembly>();
        // Only DLLs directly in the bin folder are loaded. DLLs that fail to load, such as native
        // ones, become warnings.
        foreach (var f in Directory.GetFiles(binDir, "*.dll"))
        {
            try { asms.Add(System.Reflection.Assembly.LoadFrom(f)); }
            catch (Exception ex) { warnings.Add("load " + Path.GetFileName(f) + ": " + ex.Message); }
        }
        return asms;
    }

    /// <summary>Resolve any dependency the program's own folder could not by looking in the bin directory
    /// and then in the extra probe directories.</summary>
    private static System.Reflection.Assembly ResolveFromBin(object sender, ResolveEventArgs args)
    {
        try
        {
            // Only the simple name is used, so version, culture and key are ignored and the first
            // matching file wins. Returning null lets the runtime report the failure as usual.
            var name = new System.Reflection.AssemblyName(args.Name).Name;
            foreach (var dir in ProbeOrder())
            {
                if (string.IsNullOrEmpty(dir)) continue;
                var cand = Path.Combine(dir, name + ".dll");
                if (File.Exists(cand)) return System.Reflection.Assembly.LoadFrom(cand);
            }
        }
        catch { }
        return null;
    }

    private static IEnumerable<string> ProbeOrder()
    {
        yield return _binDir;   // set right after the folder is known, before anything is loaded from it
        if (_probeDirs != null) foreach (var d in _probeDirs) yield return d;
    }

    private static Type FindType(List<System.Reflection.Assembly> assemblies, string fullName)
    {
        foreach (var a in assemblies)
        {
            Type t = null;
            try { t = a.GetType(fullName, false); } catch { }
            if (t != null) return t;
        }
        // fall back to a scan of every loadable type
        foreach (var a in assemblies)
        {
            // The fallback scan is per assembly; if GetTypes throws, all of that assembly's types
            // are skipped.
            try { foreach (var t in a.GetTypes()) if (t.FullName == fullName) return t; }
            catch { }
        }
        return null;
    }

    private static object Prop(Type t, object o, string name)
    {
        try
        {
            // Only public instance properties are read. A missing property or a throwing getter
            // both give null.
            var p = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return p != null ? p.GetValue(o, null) : null;
        }
        catch { return null; }
    }

    /// <summary>Maps the stringified ServiceLifetime to Singleton/Scoped/Transient when it contains one of
    /// those names; anything else is passed through unchanged.</summary>
    private static string NormalizeLifetime(string l)
    {
        if (l.IndexOf("Singleton", StringComparison.OrdinalIgnoreCase) >= 0) return "Singleton";
        if (l.IndexOf("Scoped", StringComparison.OrdinalIgnoreCase) >= 0) return "Scoped";
        if (l.IndexOf("Transient", StringComparison.OrdinalIgnoreCase) >= 0) return "Transient";
        return l;
    }

    /// <summary>Type name without namespace and without the generic arity suffix.</summary>
    private static string ShortName(Type t)
    {
        if (t == null) return null;
        var n = t.Name;
        // "Dictionary`2" becomes "Dictionary". For a nested type this is only the inner name.
        var tick = n.IndexOf('`'); if (tick >= 0) n = n.Substring(0, tick);
        return n;
    }

    /// <summary>Full name with generic arguments rendered in angle brackets:
    /// `Foo`1[System.String]` -> `Foo&lt;System.String&gt;`, and an open definition -> `Foo&lt;&gt;`.</summary>
    private static string FullName(Type t)
    {
        if (t == null) return null;
        if (t.IsGenericType)
        {
            var def = t.GetGenericTypeDefinition();
            var defName = def.FullName ?? def.Name;
            var tick = defName.IndexOf('`'); if (tick >= 0) defName = defName.Substring(0, tick);
            if (t.IsGenericTypeDefinition) return defName + "<>";
            // Generic arguments are rendered recursively: Dictionary<string,int> becomes
            // "System.Collections.Generic.Dictionary<System.String,System.Int32>". A generic
            // parameter has no FullName and falls back to its Name, for example "T".
            var args = string.Join(",", t.GetGenericArguments().Select(FullName));
            return defName + "<" + args + ">";
        }
        return t.FullName ?? t.Name;
    }

    /// <summary>Short name of a type as written in source: drops the generic arguments, then everything
    /// up to the last dot, so "Some.Namespace.ILogger&lt;Foo&gt;" becomes "ILogger".</summary>
    private static string ShortNameOf(string name)
    {
        var nm = (name ?? "").Trim();
        var lt = nm.IndexOf('<');
        if (lt >= 0) nm = nm.Substring(0, lt);
        var dot = nm.LastIndexOf('.');
        if (dot >= 0) nm = nm.Substring(dot + 1);
        return nm;
    }

    private static string Flatten(Exception ex)
    {
        var sb = new System.Text.StringBuilder();
        for (var cur = ex; cur != null; cur = cur.InnerException)
            sb.Append(cur.GetType().Name).Append(": ").Append(cur.Message).Append(" | ");
        // Only a top-level ReflectionTypeLoadException has its loader messages added, at most
        // three of them.
        if (ex is System.Reflection.ReflectionTypeLoadException rtle && rtle.LoaderExceptions != null)
            foreach (var le in rtle.LoaderExceptions.Take(3)) sb.Append("LOADER: ").Append(le.Message).Append(" | ");
        return sb.ToString();
    }

    /// <summary>The JSON graph (schema version 3): registrations, constructor edges, external
    /// dependencies, call sites and up to 50 warnings.</summary>
    private static string Json(string binDir, string entry, List<Reg> regs,
        Dictionary<string, List<string>> edges, Dictionary<string, List<string>> externalDeps,
        Dictionary<string, List<CallSite>> callSites,
        List<string> warnings)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("{\n");
        sb.Append("  \"schemaVersion\": 3,\n");
        sb.Append("  \"generatedUtc\": ").Append(Str(DateTime.UtcNow.ToString("o"))).Append(",\n");
        sb.Append("  \"binDir\": ").Append(Str(binDir)).Append(",\n");
        sb.Append("  \"entry\": ").Append(Str(entry)).Append(",\n");
        sb.Append("  \"serviceCount\": ").Append(regs.Count).Append(",\n");
        sb.Append("  \"services\": [\n");
        for (int i = 0; i < regs.Count; i++)
        {
            var r = regs[i];
            sb.Append("    {")
              .Append("\"service\":").Append(Str(r.ServiceFull)).Append(",")
              .Append("\"serviceShort\":").Append(Str(r.ServiceShort)).Append(",")
              .Append("\"impl\":").Append(Str(r.ImplFull)).Append(",")
              .Append("\"implShort\":").Append(Str(r.ImplShort)).Append(",")
              .Append("\"lifetime\":").Append(Str(r.Lifetime)).Append(",")
              .Append("\"kind\":").Append(Str(r.Kind))
              .Append("}").Append(i < regs.Count - 1 ? ",\n" : "\n");
        }
        sb.Append("  ],\n");
        sb.Append("  \"edges\": {\n");
        int k = 0;
        foreach (var kv in edges)
        {
            sb.Append("    ").Append(Str(kv.Key)).Append(": [")
              .Append(string.Join(",", kv.Value.Select(Str))).Append("]")
              .Append(++k < edges.Count ? ",\n" : "\n");
        }
        sb.Append("  },\n");
        sb.Append("  \"externalDeps\": {\n");
        int n = 0;
        foreach (var kv in externalDeps)
        {
            sb.Append("    ").Append(Str(kv.Key)).Append(": [")
              .Append(string.Join(",", kv.Value.Select(Str))).Append("]")
              .Append(++n < externalDeps.Count ? ",\n" : "\n");
        }
        sb.Append("  },\n");
        sb.Append("  \"callSites\": {\n");
        int m = 0;
        foreach (var kv in callSites)
        {
            var callers = string.Join(",", kv.Value.Select(c => "{\"type\":" + Str(c.Type) +
                                       ",\"method\":" + Str(c.Method) +
                                       ",\"file\":" + Str(c.File) +
                                       ",\"ido\":" + Str(c.Ido) +
                                       ",\"entry\":" + (c.Entry ? "true" : "false") + "}"));
            sb.Append("    ").Append(Str(kv.Key)).Append(": [").Append(callers).Append("]")
              .Append(++m < callSites.Count ? ",\n" : "\n");
        }
        sb.Append("  },\n");
        // Only the first 50 warnings are written, whereas serviceCount always counts every
        // registration.
        sb.Append("  \"warnings\": [").Append(string.Join(",", warnings.Take(50).Select(Str))).Append("]\n");
        sb.Append("}\n");
        return sb.ToString();
    }

    // JSON string literal: quotes and backslashes are escaped, newline/carriage return/tab use their
    // short escapes, and every other control character is written as \uXXXX so the output stays valid JSON.
    private static string Str(string s)
    {
        // null is written as the bare JSON null, without quotes.
        if (s == null) return "null";
        var sb = new System.Text.StringBuilder(s.Length + 2);
        sb.Append('"');
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (ch < 0x20) sb.Append("\\u" + ((int)ch).ToString("x4"));
                    else sb.Append(ch);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    private static Args ParseArgs(string[] args)
    {
        var a = new Args();
        // Arguments are read as "--key value" pairs. Tokens without "--" are skipped one at a
        // time, a final token is never taken as a key, and a later duplicate key overwrites an
        // earlier one.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].StartsWith("--")) { a.Set(args[i].Substring(2), args[i + 1]); i++; }
        return a;
    }

    private static string DefaultBin()
    {
        return @"C:\Development\csi\ObjectStudio\SyteLineDev\ExtensionClasses\CSI_Internal\CompositionRoot\bin\Debug\net472";
    }

    /// <summary>Additional directories probed, after the bin folder, when resolving assemblies
    /// (from the semicolon-separated --probe argument).</summary>
    private static string[] _probeDirs = new string[0];

    private sealed class Args
    {
        /// <summary>
        /// Keys ignore case, so "--Bin" and "--bin" are the same argument.
        /// </summary>
        private readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void Set(string k, string v) { _map[k] = v; }
        public string Get(string k, string def) { return _map.TryGetValue(k, out var v) ? v : def; }
    }

    /// <summary>A place in the source where a registered service is requested through GetService&lt;T&gt;().
    /// Ido is null when the class carries no IDOExtensionClass attribute and is not an entry point.</summary>
    private sealed class CallSite
    {
        public string Type;    // namespace-qualified surrounding type
        public string Method;  // surrounding member function/sub/property (may be "")
        public string File;    // path relative to src root, forward slashes
        public string Ido;     // IDO name from [IDOExtensionClass("...")], else the entry class name, else null
        public bool Entry;    // class inherits an extension class base (so it is an IDO entry point)
    }

    /// <summary>One registration: the service type a container hands back for a given request, and what
    /// constructs it. <see cref="ServiceFull"/>/<see cref="ServiceShort"/> are the same type rendered
    /// fully-qualified and name-only, since callers may know the service by either.</summary>
    private sealed class Reg
    {
        public string ServiceFull;
        public string ServiceShort;
        public string ImplFull;
        public string ImplShort;
        public string Lifetime;
        /// <summary>
        /// One of "type", "instance" or "factory". ImplFull and ImplShort are null for "factory".
        /// </summary>
        public string Kind;
    }
}
