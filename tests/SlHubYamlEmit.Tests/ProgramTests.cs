using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

/// <summary>Each test runs the built program as its own process on the stand-in ExtensionClasses tree
/// and reads the JSON graph it writes.</summary>
public class ProgramTests
{
#if DEBUG
    private const string Configuration = "Debug";
#else
    private const string Configuration = "Release";
#endif
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    private static readonly string Tool = Path.Combine(Root, "src", "Extensions", "SlHubYamlEmit", "bin", Configuration, "net10.0", "SlHubYamlEmit.dll");
    private static readonly string Src = Path.Combine(Root, "stubs", "ExtensionClasses");
    private static readonly string Bin = Path.Combine(Src, "CSI_Internal", "CompositionRoot", "bin", Configuration, "net472");

    private static string FindRoot(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir));

    /// <summary>Runs the program with --out at a new temporary file (a later --out in args wins); the graph
    /// is read only when the exit code is 0.</summary>
    private static (int Exit, JsonElement Graph) Run(params string[] args)
    {
        var outPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var start = new ProcessStartInfo("dotnet");
        foreach (var a in new[] { Tool, "--out", outPath }.Concat(args)) start.ArgumentList.Add(a);
        using var process = Process.Start(start);
        process.WaitForExit();
        if (process.ExitCode != 0) return (process.ExitCode, default);
        using var doc = JsonDocument.Parse(File.ReadAllText(outPath));
        File.Delete(outPath);
        return (0, doc.RootElement.Clone());
    }

    /// <summary>"key &lt;- value" for each value of each key of a JSON object of arrays; a call site is written
    /// as its type, method, file, ido and entry flag.</summary>
    private static string[] Entries(JsonElement obj) => obj.EnumerateObject()
        .SelectMany(p => p.Value.EnumerateArray().Select(v => p.Name + " <- " + (v.ValueKind == JsonValueKind.Object
            ? string.Join(" | ", v.EnumerateObject().Select(f => f.Value.ToString()))
            : v.GetString())))
        .ToArray();

    [Fact]
    public void ListsEveryRegistration()
    {
        var (exit, graph) = Run("--bin", Bin, "--src", Src);
        Assert.Equal(0, exit);
        var rows = graph.GetProperty("services").EnumerateArray()
            .Select(s => string.Join(" ", new[] { "service", "impl", "lifetime", "kind" }.Select(k => s.GetProperty(k).GetString() ?? "null")));
        Assert.Equal(new[]
        {
            "CSI_Internal.IClock CSI_Internal.SystemClock Singleton type",
            "CSI_Internal.ISiteSettings CSI_Internal.SiteSettings Singleton instance",
            "CSI_Internal.IUnitOfWork null Scoped factory",
            "CSI_Internal.IRepository<> CSI_Internal.Repository<> Scoped type",
            "CSI_Internal.IInvoicePoster CSI_Internal.InvoicePoster Scoped type",
            "CSI_Internal.IPlugin CSI_Internal.AuditPlugin Transient type",
            "CSI_Internal.IOrderService CSI_Internal.OrderService Transient type",
            "CSI_Internal.Finance.IAuditLog CSI_Internal.Finance.AuditLog Transient type",
            "CSI_Internal.Material.IAuditLog CSI_Internal.Material.AuditLog Transient type",
        }, rows);
        Assert.Equal(9, graph.GetProperty("serviceCount").GetInt32());
    }

    [Fact]
    public void LinksConstructorsToRegistrationsAndReportsWhatNoneSupplies()
    {
        var (exit, graph) = Run("--bin", Bin, "--src", Src);
        Assert.Equal(0, exit);
        // OrderService: the greediest constructor it can satisfy; IEnumerable<IPlugin> binds to IPlugin,
        // IRepository<Order> to the open generic, the optional INotifier is left out.
        Assert.Equal(new[]
        {
            "CSI_Internal.Repository<> <- CSI_Internal.IUnitOfWork",
            "CSI_Internal.InvoicePoster <- CSI_Internal.IClock",
            "CSI_Internal.OrderService <- CSI_Internal.IPlugin",
            "CSI_Internal.OrderService <- CSI_Internal.IRepository<CSI_Internal.Order>",
            "CSI_Internal.OrderService <- CSI_Internal.IClock",
        }, Entries(graph.GetProperty("edges")));
        Assert.Equal(new[] { "CSI_Internal.InvoicePoster <- CSI_Internal.ITaxGateway" }, Entries(graph.GetProperty("externalDeps")));
    }

    [Fact]
    public void FindsCSharpCallSites()
    {
        var (exit, graph) = Run("--bin", Bin, "--src", Src);
        Assert.Equal(0, exit);
        // IAuditLog is registered in two namespaces: the file's using picks Finance; ITaxGateway is registered nowhere.
        Assert.Equal(new[]
        {
            "CSI_Internal.IOrderService <- CSI.Orders.CoitemsExt | PostOrder | CSI_Orders/CoitemsExt.cs | SLCoitems | True",
            "CSI_Internal.Finance.IAuditLog <- CSI.Orders.CoitemsExt | PostOrder | CSI_Orders/CoitemsExt.cs | SLCoitems | True",
            "CSI_Internal.IClock <- CSI.Orders.CoitemsPricing | Clock | CSI_Orders/CoitemsExt.cs | CoitemsPricing | True",
        }, Entries(graph.GetProperty("callSites")).Where(e => e.Contains(".cs |")));
        Assert.DoesNotContain(graph.GetProperty("callSites").EnumerateObject(), p => p.Name.Contains("ITaxGateway"));
    }

    [Fact]
    public void FindsVisualBasicCallSitesUnderTheProjectRootNamespace()
    {
        var (exit, graph) = Run("--bin", Bin, "--src", Src);
        Assert.Equal(0, exit);
        // the Imports picks Material's IAuditLog; the type carries the .vbproj's RootNamespace
        Assert.Contains("CSI_Internal.Material.IAuditLog <- CSI.Vendors.Purchasing.VendorExt | ReceivePo | CSI_Vendors/VendorExt.vb | SLVendors | True",
            Entries(graph.GetProperty("callSites")));
    }

    [Fact]
    public void DefaultSrcIsTheExtensionClassesFolderAboveBin()
    {
        var (exit, graph) = Run("--bin", Bin);
        Assert.Equal(0, exit);
        Assert.Empty(graph.GetProperty("warnings").EnumerateArray());
        Assert.Equal(new[] { "CSI_Orders/CoitemsExt.cs", "CSI_Vendors/VendorExt.vb" },
            graph.GetProperty("callSites").EnumerateObject().SelectMany(p => p.Value.EnumerateArray())
                 .Select(c => c.GetProperty("file").GetString()).Distinct().OrderBy(f => f, StringComparer.Ordinal));
    }

    [Fact]
    public void ProbeFolderSuppliesAnAssemblyMissingFromBin()
    {
        var bin = Directory.CreateTempSubdirectory().FullName;
        var probe = Directory.CreateTempSubdirectory().FullName;
        foreach (var f in Directory.GetFiles(Bin)) File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
        const string abstractions = "Microsoft.Extensions.DependencyInjection.Abstractions.dll";
        File.Move(Path.Combine(bin, abstractions), Path.Combine(probe, abstractions));

        Assert.Equal(3, Run("--bin", bin, "--src", Src).Exit);
        var (exit, graph) = Run("--bin", bin, "--src", Src, "--probe", probe);
        Assert.Equal(0, exit);
        Assert.Equal(9, graph.GetProperty("serviceCount").GetInt32());
    }

    [Fact]
    public void FailuresExitWithTheirCodesAndAMissingSrcWarns()
    {
        Assert.Equal(1, Run("--bin", Bin, "--src", Src, "--out", Path.Combine(Src, "no-such-folder", "graph.json")).Exit);
        Assert.Equal(2, Run("--bin", Path.Combine(Src, "no-such-bin")).Exit);
        Assert.Equal(4, Run("--bin", Bin, "--type", "CSI_Internal.NoSuchRoot").Exit);
        Assert.Equal(5, Run("--bin", Bin, "--method", "NoSuchMethod").Exit);

        var missing = Path.Combine(Src, "no-such-src");
        var (exit, graph) = Run("--bin", Bin, "--src", missing);
        Assert.Equal(0, exit);
        Assert.Empty(graph.GetProperty("callSites").EnumerateObject());
        Assert.Equal(new[] { "call-site scan skipped: src not found: " + missing },
            graph.GetProperty("warnings").EnumerateArray().Select(w => w.GetString()));
    }
}
