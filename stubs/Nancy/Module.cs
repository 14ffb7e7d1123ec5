// Stand-in for the Nancy web framework (and its self host), written for this project from the
// calls it makes, because no package registry serves the real library.
// This file: modules and routes, response formatting, views, the bootstrapper and the pipelines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Diagnostics;
using Nancy.ErrorHandling;
using Nancy.Routing.Constraints;
using Nancy.TinyIoc;

namespace Nancy;

internal sealed class RouteDefinition
{
    public string Method, Path;
    public Func<dynamic, object> Handler;
}

/// <summary>Defines routes in its constructor; built through the container for each request it serves.</summary>
public abstract class NancyModule
{
    internal readonly List<RouteDefinition> Routes = new List<RouteDefinition>();
    internal string RootPath = "";

    protected NancyModule()
    {
        Get = new RouteBuilder("GET", this);
        Put = new RouteBuilder("PUT", this);
        Post = new RouteBuilder("POST", this);
    }

    public NancyContext Context { get; set; }
    public Request Request => Context?.Request;
    public IResponseFormatter Response => new DefaultResponseFormatter();
    public Negotiator Negotiate => new Negotiator();
    public ViewRenderer View => new ViewRenderer(RootPath);
    public RouteBuilder Get { get; }
    public RouteBuilder Put { get; }
    public RouteBuilder Post { get; }
}

/// <summary><c>Get["/path/{name}"] = parameters => result;</c></summary>
public class RouteBuilder
{
    private readonly string method;
    private readonly NancyModule module;
    public RouteBuilder(string method, NancyModule module) { this.method = method; this.module = module; }
    public Func<dynamic, object> this[string path]
    {
        set { module.Routes.Add(new RouteDefinition { Method = method, Path = path ?? "/", Handler = value }); }
    }
}

public interface IResponseFormatter
{
    Response AsText(string contents, string contentType = "text/plain");
    /// <summary>JSON through Newtonsoft, with Json.JsonSettings.PrimitiveConverters applied.</summary>
    Response AsJson<TModel>(TModel model, HttpStatusCode statusCode = HttpStatusCode.OK);
    Response FromStream(Stream stream, string contentType);
}

public class DefaultResponseFormatter : IResponseFormatter
{
    public Response AsText(string contents, string contentType = "text/plain") => Response.Text(contents, contentType);
    public Response AsJson<TModel>(TModel model, HttpStatusCode statusCode = HttpStatusCode.OK) => Response.Json(model, statusCode);
    public Response FromStream(Stream stream, string contentType) =>
        new Response { ContentType = contentType, Contents = s => { using (stream) stream.CopyTo(s); } };
}

/// <summary>Model plus status; always rendered as JSON here (no content negotiation, no views).</summary>
public class Negotiator
{
    private object model;
    private HttpStatusCode statusCode = HttpStatusCode.OK;
    public Negotiator WithModel(object value) { model = value; return this; }
    public Negotiator WithStatusCode(HttpStatusCode value) { statusCode = value; return this; }
    internal Response ToResponse() => model == null ? new Response { StatusCode = statusCode } : Response.Json(model, statusCode);
}

/// <summary><c>View["web/index.html"]</c>: that file under the root path, served as is (404 if missing).</summary>
public class ViewRenderer
{
    private readonly string rootPath;
    public ViewRenderer(string rootPath) { this.rootPath = rootPath ?? ""; }
    public Response this[string viewName] => Response.FromFile(Path.Combine(rootPath, viewName.TrimStart('/', '\\')));
}

public interface IRootPathProvider
{
    string GetRootPath();
}

public class DefaultRootPathProvider : IRootPathProvider
{
    public string GetRootPath() => AppDomain.CurrentDomain.BaseDirectory;
}

public static class StaticConfiguration
{
    /// <summary>When true, each request is written to System.Diagnostics.Trace.</summary>
    public static bool EnableRequestTracing { get; set; }
}

public interface INancyEngine
{
    NancyContext HandleRequest(Request request);
}

public interface INancyBootstrapper
{
    INancyEngine GetEngine();
}

/// <summary>
/// Builds the application once: container (holding the root path provider), conventions,
/// ApplicationStartup, then each IApplicationStartup (run once), NancyModule, IStatusCodeHandler
/// and route constraint found in the loaded assemblies that reference this one.
/// </summary>
public class DefaultNancyBootstrapper : INancyBootstrapper
{
    private readonly object gate = new object();
    private INancyEngine engine;

    protected virtual IRootPathProvider RootPathProvider => new DefaultRootPathProvider();
    protected virtual DiagnosticsConfiguration DiagnosticsConfiguration => new DiagnosticsConfiguration();   // no diagnostics pages here
    protected virtual NancyInternalConfiguration InternalConfiguration => NancyInternalConfiguration.Default;
    protected virtual void ConfigureConventions(NancyConventions nancyConventions) { }
    protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines) { }

    public INancyEngine GetEngine()
    {
        lock (gate) return engine ?? (engine = Build());
    }

    private INancyEngine Build()
    {
        var container = new TinyIoCContainer();
        var rootProvider = RootPathProvider;
        container.Register<IRootPathProvider>(rootProvider);
        var conventions = new NancyConventions();
        ConfigureConventions(conventions);
        var pipelines = new Pipelines();
        ApplicationStartup(container, pipelines);

        var types = ScanTypes(GetType().Assembly).ToList();
        var rootPath = rootProvider.GetRootPath() ?? "";
        List<T> Make<T>(Func<Type, object> make) => types.Where(typeof(T).IsAssignableFrom).Select(t => (T)make(t)).ToList();
        foreach (var startup in Make<IApplicationStartup>(container.Resolve))
        {
            if (startup is NancyModule m) m.RootPath = rootPath;
            startup.Initialize(pipelines);
        }
        return new NancyEngine(container, rootPath, pipelines, conventions, Make<NancyModule>(container.Resolve),
            Make<IStatusCodeHandler>(container.Resolve), Make<IRouteSegmentConstraint>(Activator.CreateInstance));
    }

    /// <summary>Concrete public classes of this assembly and of the loaded assemblies referencing it.</summary>
    private static IEnumerable<Type> ScanTypes(Assembly extra)
    {
        var self = typeof(NancyModule).Assembly;
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Concat(new[] { extra, Assembly.GetEntryAssembly() })
            .Where(a => a != null && !a.IsDynamic).Distinct()
            .Where(a => a == self || a.GetReferencedAssemblies().Any(r => r.Name == self.GetName().Name))
            .OrderBy(a => a == self ? 0 : 1);
        foreach (var a in assemblies)
        {
            Type[] found;
            try { found = a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { found = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in found)
                if (t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && (t.IsPublic || t.IsNestedPublic))
                    yield return t;
        }
    }
}

public abstract class Pipeline<T>
{
    private readonly List<T> items = new List<T>();
    public void AddItemToStartOfPipeline(T item) { lock (items) items.Insert(0, item); }
    public void AddItemToEndOfPipeline(T item) { lock (items) items.Add(item); }
    protected T[] Items { get { lock (items) return items.ToArray(); } }
}

/// <summary>The first non-null response ends the pipeline and replaces the route.</summary>
public class BeforePipeline : Pipeline<Func<NancyContext, Response>>
{
    internal Response Invoke(NancyContext context) => Items.Select(item => item(context)).FirstOrDefault(r => r != null);
}

public class AfterPipeline : Pipeline<Action<NancyContext>>
{
    internal void Invoke(NancyContext context) { foreach (var item in Items) item(context); }
}

/// <summary>The first non-null result (a Response, status code, text or model) becomes the response.</summary>
public class ErrorPipeline : Pipeline<Func<NancyContext, Exception, object>>
{
    public static ErrorPipeline operator +(ErrorPipeline p, Func<NancyContext, Exception, object> item) { p.AddItemToEndOfPipeline(item); return p; }
    internal object Invoke(NancyContext context, Exception e) => Items.Select(item => item(context, e)).FirstOrDefault(r => r != null);
}
