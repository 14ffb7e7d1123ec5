// Stand-in for the Nancy web framework (and its self host), written for this project from the
// calls it makes, because no package registry serves the real library.
// This file: the self host, serving a bootstrapper over System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Nancy.Hosting.Self;

/// <summary>
/// This stub's HostConfiguration offers only the error callback, which by default writes to Trace.
/// Nancy's own HostConfiguration has more settings, among them RewriteLocalhost, which is on by
/// default and makes Nancy listen on the wildcard host instead of localhost. Here every prefix at
/// 257 keeps the host exactly as given, and no URL reservation is ever attempted.
/// </summary>
public class HostConfiguration
{
    /// <summary>Called for errors outside request handling (accepting, writing to a gone client...).</summary>
    public Action<Exception> UnhandledExceptionCallback { get; set; } =
        e => Trace.TraceError("NancyHost: {0}", e);
}

/// <summary>
/// Serves the bootstrapper's application on the given base URIs. Each request runs on its own
/// background thread, so one slow handler does not hold up the others.
/// </summary>
public class NancyHost : IDisposable
{
    private readonly INancyBootstrapper bootstrapper;
    private readonly HostConfiguration configuration;
    private readonly Uri[] baseUris;
    private HttpListener listener;
    private Thread acceptThread;
    private volatile bool running;

    public NancyHost(INancyBootstrapper bootstrapper, params Uri[] baseUris) : this(bootstrapper, new HostConfiguration(), baseUris) { }

    public NancyHost(INancyBootstrapper bootstrapper, HostConfiguration configuration, params Uri[] baseUris)
    {
        this.bootstrapper = bootstrapper ?? throw new ArgumentNullException(nameof(bootstrapper));
        this.configuration = configuration ?? new HostConfiguration();
        this.baseUris = baseUris != null && baseUris.Length > 0 ? baseUris : throw new ArgumentException("No base URI.", nameof(baseUris));
    }

    /// <summary>Builds the application (first time only) and starts listening.</summary>
    public void Start()
    {
        if (running) return;
        var engine = bootstrapper.GetEngine();
        listener = new HttpListener();
        foreach (var uri in baseUris) listener.Prefixes.Add(uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");   // as given, e.g. http://localhost:8090/
        listener.Start();
        running = true;
        acceptThread = new Thread(() => Accept(engine)) { IsBackground = true, Name = "NancyHost accept" };
        acceptThread.Start();
    }

    public void Stop()
    {
        if (!running) return;
        running = false;
        try { listener.Stop(); listener.Close(); }
        catch (Exception e) { configuration.UnhandledExceptionCallback(e); }
        if (acceptThread != null && acceptThread != Thread.CurrentThread) acceptThread.Join(5000);
        acceptThread = null;
    }

    public void Dispose() => Stop();

    private void Accept(INancyEngine engine)
    {
        var current = listener;
        while (running)
        {
            HttpListenerContext context;
            try { context = current.GetContext(); }
            catch (Exception e)
            {
                if (!running || !current.IsListening) break;
                configuration.UnhandledExceptionCallback(e);
                continue;
            }
            // Each accepted request gets a new background thread. Nancy's self host instead takes
            // requests through HttpListener's asynchronous accept callbacks.
            new Thread(() => Process(engine, context)) { IsBackground = true, Name = "NancyHost request" }.Start();
        }
    }

    private void Process(INancyEngine engine, HttpListenerContext context)
    {
        try
        {
            var request = ToNancyRequest(context.Request);
            var nancyContext = engine.HandleRequest(request);
            Write(nancyContext.Response, context.Response, request.Method == "HEAD");
        }
        catch (Exception e)
        {
            configuration.UnhandledExceptionCallback(e);
            try { context.Response.StatusCode = 500; context.Response.Close(); } catch (Exception) { }
        }
    }

    private Request ToNancyRequest(HttpListenerRequest request)
    {
        var raw = request.Url;
        var basePath = baseUris.Select(u => u.AbsolutePath.TrimEnd('/')).OrderByDescending(p => p.Length)
            .FirstOrDefault(p => raw.AbsolutePath.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase)) ?? "";
        var path = Uri.UnescapeDataString(raw.AbsolutePath.Substring(basePath.Length));
        var url = new Url { Scheme = raw.Scheme, HostName = raw.Host, Port = raw.Port, BasePath = basePath, Path = path, Query = raw.Query };

        var headers = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in request.Headers.AllKeys)
            headers[name] = request.Headers.GetValues(name) ?? new string[0];

        return new Request(request.HttpMethod, url, request.HasEntityBody ? request.InputStream : null, headers);
    }

    private void Write(Response response, HttpListenerResponse target, bool headOnly)
    {
        var buffer = new MemoryStream();
        try { response.Contents?.Invoke(buffer); }
        catch (Exception e) { configuration.UnhandledExceptionCallback(e); }   // the status is kept, the body is what was written
        var bytes = buffer.ToArray();

        try
        {
            target.StatusCode = (int)response.StatusCode;
            foreach (var header in response.Headers)
            {
                if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) { target.ContentType = header.Value; continue; }
                try { target.Headers[header.Key] = header.Value; }
                catch (Exception e) { configuration.UnhandledExceptionCallback(e); }
            }
            if (!string.IsNullOrEmpty(response.ContentType)) target.ContentType = response.ContentType;
            target.ContentLength64 = bytes.Length;
            if (!headOnly && bytes.Length > 0) target.OutputStream.Write(bytes, 0, bytes.Length);
            target.Close();
        }
        catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
        {
            configuration.UnhandledExceptionCallback(e);   // the client went away
        }
    }
}
