// Stand-in for the Nancy web framework (and its self host), written for this project from the
// calls it makes, because no package registry serves the real library.
// This file: the smaller namespaces - JSON, model binding, startup interfaces, diagnostics and
// error handling settings, static content conventions, the container and route constraints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nancy.Json
{
    /// <summary>Converts values of some types to and from JSON primitives.</summary>
    public abstract class JavaScriptPrimitiveConverter
    {
        public abstract IEnumerable<Type> SupportedTypes { get; }
        public abstract object Deserialize(object primitiveValue, Type type, JavaScriptSerializer serializer);
        public abstract object Serialize(object obj, JavaScriptSerializer serializer);
    }

    public static class JsonSettings
    {
        /// <summary>Applied by AsJson, Negotiate, handler results and Bind, on top of Newtonsoft.</summary>
        public static IList<JavaScriptPrimitiveConverter> PrimitiveConverters { get; } = new List<JavaScriptPrimitiveConverter>();

        internal static JsonSerializerSettings CreateSerializerSettings()
        {
            var settings = new JsonSerializerSettings();
            foreach (var c in PrimitiveConverters.ToArray()) settings.Converters.Add(new PrimitiveConverterAdapter(c));
            return settings;
        }

        internal static JavaScriptPrimitiveConverter FindConverter(Type type) =>
            PrimitiveConverters.ToArray().FirstOrDefault(c => c.SupportedTypes.Contains(type));
    }

    public class JavaScriptSerializer
    {
        public string Serialize(object obj) => JsonConvert.SerializeObject(obj, JsonSettings.CreateSerializerSettings());
    }

    internal class PrimitiveConverterAdapter : JsonConverter
    {
        private readonly JavaScriptPrimitiveConverter inner;
        public PrimitiveConverterAdapter(JavaScriptPrimitiveConverter inner) { this.inner = inner; }

        public override bool CanConvert(Type objectType) =>
            inner.SupportedTypes.Contains(Nullable.GetUnderlyingType(objectType) ?? objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var primitive = inner.Serialize(value, new JavaScriptSerializer());
            if (primitive == null) writer.WriteNull();
            else JToken.FromObject(primitive).WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            var nullable = Nullable.GetUnderlyingType(objectType) != null;
            if (token.Type == JTokenType.Null && nullable) return null;
            var result = inner.Deserialize(token is JValue v ? v.Value : token.ToString(),
                Nullable.GetUnderlyingType(objectType) ?? objectType, new JavaScriptSerializer());
            return result == null && objectType.IsValueType && !nullable ? Activator.CreateInstance(objectType) : result;
        }
    }
}

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        /// <summary>
        /// A new T whose public fields and properties come from, in order of precedence: the JSON
        /// body, form fields (url-encoded or multipart), route captures, the query string. Names
        /// match case-insensitively (also by [JsonProperty] name); values that don't convert are skipped.
        /// </summary>
        public static T Bind<T>(this NancyModule module) => (T)Bind(module.Context, typeof(T));

        private static object Bind(NancyContext context, Type type)
        {
            var request = context?.Request;
            var fromBody = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            object instance = null;
            var text = request == null ? null : JsonBody(request);
            if (!string.IsNullOrWhiteSpace(text))
            {
                var serializer = JsonSerializer.Create(Json.JsonSettings.CreateSerializerSettings());
                var token = JToken.Parse(text);
                if (token is JArray && ValueConversion.ElementType(type) != null) return token.ToObject(type, serializer);
                if (token is JObject obj)
                {
                    instance = obj.ToObject(type, serializer);
                    foreach (var p in obj.Properties()) fromBody.Add(p.Name);
                }
            }
            if (instance == null) instance = Activator.CreateInstance(type);
            if (request == null) return instance;

            object form = request.Form, captures = context.Parameters, query = request.Query;
            var sources = new[] { form, captures, query }.OfType<DynamicDictionary>().ToArray();
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            var members = type.GetProperties(flags).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0).Cast<MemberInfo>()
                .Concat(type.GetFields(flags).Where(f => !f.IsInitOnly && !f.IsLiteral));
            foreach (var member in members)
            {
                var names = new[] { member.Name, member.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName }.Where(n => !string.IsNullOrEmpty(n)).ToArray();
                if (names.Any(fromBody.Contains)) continue;
                var memberType = member is PropertyInfo pi ? pi.PropertyType : ((FieldInfo)member).FieldType;
                foreach (var source in sources)
                {
                    var name = names.FirstOrDefault(source.ContainsKey);
                    if (name == null || !source.TryGetRaw(name, out var raw) || !ValueConversion.TryConvert(raw, memberType, out var value)) continue;
                    if (member is PropertyInfo prop) prop.SetValue(instance, value);
                    else ((FieldInfo)member).SetValue(instance, value);
                    break;
                }
            }
            return instance;
        }

        /// <summary>The body when it is JSON: a json content type, or (scripts posting JSON.stringify(...) as a form) one that looks like JSON.</summary>
        private static string JsonBody(Request request)
        {
            var contentType = request.Headers.ContentType;
            if (contentType.IndexOf("multipart", StringComparison.OrdinalIgnoreCase) >= 0 || !request.Body.CanSeek) return null;
            request.Body.Position = 0;
            var text = new StreamReader(request.Body).ReadToEnd();
            request.Body.Position = 0;
            var start = text.TrimStart();
            return contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0 || start.StartsWith("{") || start.StartsWith("[") ? text : null;
        }
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        BeforePipeline BeforeRequest { get; set; }
        AfterPipeline AfterRequest { get; set; }
        ErrorPipeline OnError { get; set; }
    }

    public class Pipelines : IPipelines
    {
        public BeforePipeline BeforeRequest { get; set; } = new BeforePipeline();
        public AfterPipeline AfterRequest { get; set; } = new AfterPipeline();
        public ErrorPipeline OnError { get; set; } = new ErrorPipeline();
    }

    /// <summary>Found in the loaded assemblies, built through the container and run once at startup.</summary>
    public interface IApplicationStartup
    {
        void Initialize(IPipelines pipelines);
    }

    public class NancyInternalConfiguration
    {
        public static NancyInternalConfiguration Default => new NancyInternalConfiguration();
    }
}

namespace Nancy.Diagnostics
{
    /// <summary>Kept for the bootstrapper override; this stand-in has no diagnostics pages.</summary>
    public class DiagnosticsConfiguration
    {
        public string Password { get; set; }
    }
}

namespace Nancy.ErrorHandling
{
    /// <summary>Offered every finished response; the first handler that wants its status handles it.</summary>
    public interface IStatusCodeHandler
    {
        bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context);
        void Handle(HttpStatusCode statusCode, NancyContext context);
    }
}

namespace Nancy.Conventions
{
    public class NancyConventions
    {
        /// <summary>Tried in order for GET/HEAD, before the before-request pipeline: (context, root path) => response or null.</summary>
        public IList<Func<NancyContext, string, Response>> StaticContentsConventions { get; set; } =
            new List<Func<NancyContext, string, Response>> { StaticContentConventionBuilder.AddDirectory("", "/Content") };
    }

    public static class StaticContentConventionBuilder
    {
        /// <summary>
        /// Serves requests under <paramref name="requestedPath"/> from root/<paramref name="directory"/>/&lt;request path&gt;:
        /// AddDirectory("", "/web") maps GET /web/a.js to root/web/a.js. AddDirectory("x") serves /x/... from root/x/...
        /// </summary>
        public static Func<NancyContext, string, Response> AddDirectory(string directory, string requestedPath = null)
        {
            var prefix = "/" + (requestedPath ?? directory ?? "").Trim('/');
            var baseDir = requestedPath == null ? "" : (directory ?? "").Trim('/', '\\');
            return (context, rootPath) =>
            {
                var path = context.Request.Path;
                if (prefix == "/" || !path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)) return null;
                try
                {
                    var root = Path.GetFullPath(Path.Combine(rootPath ?? "", baseDir));
                    var allowed = Path.GetFullPath(Path.Combine(root, prefix.TrimStart('/'))).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    var relative = (prefix + path.Substring(prefix.Length)).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                    var file = Path.GetFullPath(Path.Combine(root, relative));
                    return file.StartsWith(allowed, StringComparison.OrdinalIgnoreCase) && File.Exists(file) ? Response.FromFile(file) : null;
                }
                catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is IOException)
                {
                    return null;   // a path the file system rejects is not static content
                }
            };
        }
    }
}

namespace Nancy.TinyIoc
{
    /// <summary>Registered instances, else a concrete class built by its greediest constructor whose parameters all resolve.</summary>
    public sealed class TinyIoCContainer
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public void Register<RegisterType>(RegisterType instance) => Register(typeof(RegisterType), instance);
        public void Register(Type registerType, object instance) { lock (instances) instances[registerType] = instance; }
        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            var plan = Plan(type, 0) ?? throw new InvalidOperationException("Unable to resolve type: " + type.FullName);
            try { return plan(); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>A way to get an instance of the type, or null when there is none.</summary>
        private Func<object> Plan(Type type, int depth)
        {
            lock (instances) if (instances.TryGetValue(type, out var instance)) return () => instance;
            if (type == typeof(TinyIoCContainer)) return () => this;
            if (depth > 8 || !type.IsClass || type.IsAbstract || type.ContainsGenericParameters || type == typeof(string)
                || typeof(Delegate).IsAssignableFrom(type)) return null;
            foreach (var ctor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var ps = ctor.GetParameters();
                var args = ps.Select(p => Plan(p.ParameterType, depth + 1) ?? (p.HasDefaultValue ? () => p.DefaultValue : null)).ToArray();
                if (args.All(a => a != null)) return () => ctor.Invoke(args.Select(a => a()).ToArray());
            }
            return null;
        }
    }
}

namespace Nancy.Routing.Constraints
{
    public interface IRouteSegmentConstraint
    {
        string Name { get; }
        /// <summary>Whether this handles a constraint text such as "int" or "max(999)".</summary>
        bool Matches(string constraint);
        bool GetMatch(string constraint, string segment, out object matchedValue);
    }

    /// <summary>Base of {name:constraint} checks; subclasses in the loaded assemblies are used by Name.</summary>
    public abstract class RouteSegmentConstraintBase<T> : IRouteSegmentConstraint
    {
        public abstract string Name { get; }

        public virtual bool Matches(string constraint) =>
            string.Equals(constraint.Split('(')[0].Trim(), Name, StringComparison.OrdinalIgnoreCase);

        public bool GetMatch(string constraint, string segment, out object matchedValue)
        {
            var ok = TryMatch(constraint, segment, out T value);
            matchedValue = ok ? (object)value : null;
            return ok;
        }

        protected abstract bool TryMatch(string constraint, string segment, out T matchedValue);

        protected static bool TryInt(string text, out int value) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    public class IntRouteSegmentConstraint : RouteSegmentConstraintBase<int>
    {
        public override string Name => "int";
        protected override bool TryMatch(string constraint, string segment, out int matchedValue) => TryInt(segment, out matchedValue);
    }

    public class GuidRouteSegmentConstraint : RouteSegmentConstraintBase<Guid>
    {
        public override string Name => "guid";
        protected override bool TryMatch(string constraint, string segment, out Guid matchedValue) => Guid.TryParse(segment, out matchedValue);
    }

    /// <summary>max(N): an integer no greater than N.</summary>
    public class MaxRouteSegmentConstraint : RouteSegmentConstraintBase<int>
    {
        public override string Name => "max";
        protected override bool TryMatch(string constraint, string segment, out int matchedValue)
        {
            var max = constraint.Split('(', ')');
            return TryInt(segment, out matchedValue) && max.Length > 1 && TryInt(max[1].Trim(), out var limit) && matchedValue <= limit;
        }
    }
}
