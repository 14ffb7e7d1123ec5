// Stand-in for the Nancy web framework (and its self host), written for this project from the
// calls it makes, because no package registry serves the real library.
// This file: route patterns and the request pipeline.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.ErrorHandling;
using Nancy.Routing.Constraints;
using Nancy.TinyIoc;

namespace Nancy;

/// <summary>
/// A route path such as "/api/Image/{ImageID:int}.{ImageType}" or "/setting/{option?}/{sn:serialnumber}".
/// Each segment becomes a case-insensitive regex; a lone {name?} segment may be left out anywhere.
/// </summary>
internal sealed class RoutePattern
{
    private sealed class Capture { public string Name, Constraint, Default; public bool Optional; }
    private sealed class Segment { public Regex Regex; public List<Capture> Captures = new List<Capture>(); public int Score; public Capture Optional; }

    private readonly Segment[] segments;
    private readonly IList<IRouteSegmentConstraint> constraints;

    public RoutePattern(string path, IList<IRouteSegmentConstraint> constraints)
    {
        this.constraints = constraints;
        segments = Split(path).Select(Parse).ToArray();
    }

    public static string[] Split(string path) => (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Scores: a literal segment 100, a lone capture 20 with a constraint or 10 without, a mix 50.</summary>
    private static Segment Parse(string text)
    {
        var segment = new Segment();
        var regex = "^";
        foreach (Match m in Regex.Matches(text, "\\{([^}]*)\\}|[^{]+"))
        {
            if (!m.Groups[1].Success) { regex += Regex.Escape(m.Value); continue; }
            var body = m.Groups[1].Value;
            int q = body.IndexOf('?');
            var head = q < 0 ? body : body.Substring(0, q);
            int colon = head.IndexOf(':');
            segment.Captures.Add(new Capture
            {
                Optional = q >= 0,
                Default = q >= 0 && q + 1 < body.Length ? body.Substring(q + 1) : null,
                Name = (colon < 0 ? head : head.Substring(0, colon)).Trim(),
                Constraint = colon < 0 ? null : head.Substring(colon + 1).Trim()
            });
            regex += "(?<g" + (segment.Captures.Count - 1) + ">.+?)";
        }
        segment.Regex = new Regex(regex + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var lone = regex == "^(?<g0>.+?)" ? segment.Captures[0] : null;
        segment.Score = segment.Captures.Count == 0 ? 100 : lone == null ? 50 : lone.Constraint != null ? 20 : 10;
        segment.Optional = lone != null && lone.Optional ? lone : null;
        return segment;
    }

    /// <summary>The match score (higher is more specific) or -1; on a match, adds the captures.</summary>
    public int Match(string[] url, Dictionary<string, object> captures) => Match(0, url, 0, captures);

    private int Match(int si, string[] url, int ui, Dictionary<string, object> captures)
    {
        if (si == segments.Length) return ui == url.Length ? 0 : -1;
        var segment = segments[si];
        int best = -1;
        Dictionary<string, object> bestCaptures = null;
        var local = new Dictionary<string, object>(captures, StringComparer.OrdinalIgnoreCase);
        if (ui < url.Length && MatchSegment(segment, url[ui], local))
        {
            int rest = Match(si + 1, url, ui + 1, local);
            if (rest >= 0) { best = segment.Score + rest; bestCaptures = local; }
        }
        if (segment.Optional != null)   // or leave the optional segment out
        {
            local = new Dictionary<string, object>(captures, StringComparer.OrdinalIgnoreCase);
            if (segment.Optional.Default != null) local[segment.Optional.Name] = segment.Optional.Default;
            int rest = Match(si + 1, url, ui, local);
            if (rest > best) { best = rest; bestCaptures = local; }
        }
        if (best >= 0) foreach (var kv in bestCaptures) captures[kv.Key] = kv.Value;
        return best;
    }

    private bool MatchSegment(Segment segment, string value, Dictionary<string, object> captures)
    {
        var m = segment.Regex.Match(value);
        for (int i = 0; m.Success && i < segment.Captures.Count; i++)
        {
            var capture = segment.Captures[i];
            object matched = m.Groups["g" + i].Value;
            var constraint = capture.Constraint == null ? null : constraints.FirstOrDefault(c => c.Matches(capture.Constraint));
            if (capture.Constraint != null && (constraint == null || !constraint.GetMatch(capture.Constraint, (string)matched, out matched))) return false;
            captures[capture.Name] = matched;
        }
        return m.Success;
    }
}

/// <summary>
/// Per request: static content (GET/HEAD), the before-request pipeline, else the most specific
/// route (on a new module instance from the container); then the after-request pipeline. An
/// exception goes to OnError (no result: 500). Last, the first status code handler that wants the status.
/// </summary>
internal sealed class NancyEngine : INancyEngine
{
    private sealed class Route { public Type ModuleType; public int Index; public string Method, Path; public RoutePattern Pattern; }

    private readonly TinyIoCContainer container;
    private readonly string rootPath;
    private readonly IPipelines pipelines;
    private readonly NancyConventions conventions;
    private readonly List<IStatusCodeHandler> statusHandlers;
    private readonly List<Route> routes;

    public NancyEngine(TinyIoCContainer container, string rootPath, IPipelines pipelines, NancyConventions conventions,
        List<NancyModule> modules, List<IStatusCodeHandler> statusHandlers, List<IRouteSegmentConstraint> constraints)
    {
        this.container = container;
        this.rootPath = rootPath;
        this.pipelines = pipelines;
        this.conventions = conventions;
        this.statusHandlers = statusHandlers;
        routes = modules.SelectMany(m => m.Routes.Select((r, i) => new Route
        {
            ModuleType = m.GetType(), Index = i, Method = r.Method, Path = r.Path, Pattern = new RoutePattern(r.Path, constraints)
        })).ToList();
    }

    public NancyContext HandleRequest(Request request)
    {
        var context = new NancyContext { Request = request };
        try
        {
            context.Response = StaticContent(context) ?? pipelines.BeforeRequest.Invoke(context) ?? Dispatch(context);
            pipelines.AfterRequest.Invoke(context);
        }
        catch (Exception e)
        {
            var error = Unwrap(e);
            Trace.TraceError("Nancy: {0} {1} failed: {2}", request.Method, request.Url, error);
            context.Response = null;
            try
            {
                var result = pipelines.OnError.Invoke(context, error);
                if (result != null) context.Response = ToResponse(result);
            }
            catch (Exception inner) { Trace.TraceError("Nancy: OnError failed: {0}", inner); }
            if (context.Response == null) context.Response = HttpStatusCode.InternalServerError;
        }

        foreach (var handler in statusHandlers)
        {
            try
            {
                if (!handler.HandlesStatusCode(context.Response.StatusCode, context)) continue;
                handler.Handle(context.Response.StatusCode, context);
                break;
            }
            catch (Exception e) { Trace.TraceError("Nancy: status code handler {0} failed: {1}", handler.GetType().Name, e); }
        }
        if (StaticConfiguration.EnableRequestTracing)
            Trace.WriteLine(string.Format("Nancy: {0} {1} -> {2}", request.Method, request.Url, (int)context.Response.StatusCode));
        return context;
    }

    private Response StaticContent(NancyContext context)
    {
        if (context.Request.Method != "GET" && context.Request.Method != "HEAD") return null;
        return conventions.StaticContentsConventions.ToArray().Select(c => c(context, rootPath)).FirstOrDefault(r => r != null);
    }

    private Response Dispatch(NancyContext context)
    {
        var request = context.Request;
        var url = RoutePattern.Split(request.Path);
        Route best = null;
        int bestScore = -1;
        Dictionary<string, object> bestCaptures = null;
        foreach (var route in routes)
        {
            var captures = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int score = route.Pattern.Match(url, captures);
            if (score < 0) continue;
            if (route.Method != request.Method && !(request.Method == "HEAD" && route.Method == "GET")) continue;
            if (score > bestScore) { best = route; bestScore = score; bestCaptures = captures; }   // ties: first defined wins
        }
        if (best == null) return HttpStatusCode.NotFound;

        var parameters = new DynamicDictionary();
        foreach (var kv in bestCaptures) parameters[kv.Key] = kv.Value;
        context.Parameters = parameters;
        var module = (NancyModule)container.Resolve(best.ModuleType);
        module.RootPath = rootPath;
        module.Context = context;
        var definition = best.Index < module.Routes.Count && module.Routes[best.Index].Path == best.Path && module.Routes[best.Index].Method == best.Method
            ? module.Routes[best.Index] : module.Routes.FirstOrDefault(r => r.Method == best.Method && r.Path == best.Path);
        if (definition == null) throw new InvalidOperationException("Route " + best.Path + " is no longer defined by " + best.ModuleType.Name);
        return ToResponse(definition.Handler(parameters));
    }

    /// <summary>What a handler or OnError returned, as a response; a Task is waited for and its result used.</summary>
    internal static Response ToResponse(object result)
    {
        switch (result)
        {
            case null: return new Response();
            case Response response: return response;
            case Negotiator negotiator: return negotiator.ToResponse();
            case HttpStatusCode code: return code;
            case int code: return code;
            case string text: return text;
            case DynamicDictionaryValue value: return ToResponse(value.Value);
            case Stream stream: return new DefaultResponseFormatter().FromStream(stream, "application/octet-stream");
            case Task task:
                task.GetAwaiter().GetResult();
                var property = task.GetType().GetProperty("Result");
                return property == null || property.PropertyType.Name == "VoidTaskResult" ? new Response() : ToResponse(property.GetValue(task));
            default: return Response.Json(result, HttpStatusCode.OK);
        }
    }

    private static Exception Unwrap(Exception e)
    {
        while (e is TargetInvocationException && e.InnerException != null || e is AggregateException a && a.InnerExceptions.Count == 1)
            e = e.InnerException;
        return e;
    }
}
