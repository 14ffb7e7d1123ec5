// Stand-in for the Nancy web framework (and its self host), written for this project from the
// calls it makes, because no package registry serves the real library.
// This file: requests, responses, the dynamic dictionaries for captures/query/form, value
// conversion (shared with model binding) and body parsing.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Nancy.Json;
using Newtonsoft.Json;

namespace Nancy;

public enum HttpStatusCode
{
    /// <summary>
    /// Nancy's own HttpStatusCode names every standard status code; this stub names only these.
    /// Casting another number, as the int conversion on Response does, still works but gives an
    /// unnamed value.
    /// </summary>
    OK = 200, Created = 201, Accepted = 202, NoContent = 204, MovedPermanently = 301, Found = 302, NotModified = 304,
    BadRequest = 400, Unauthorized = 401, Forbidden = 403, NotFound = 404, Conflict = 409,
    InternalServerError = 500, NotImplemented = 501, ServiceUnavailable = 503
}

/// <summary>The request URL; Path is relative to the host's base path and URL-decoded, Query is raw ("?a=b" or "").</summary>
public class Url
{
    public string Scheme { get; set; } = "http";
    public string HostName { get; set; } = "localhost";
    public int? Port { get; set; }
    public string BasePath { get; set; } = "";
    public string Path { get; set; } = "/";
    public string Query { get; set; } = "";
    public override string ToString() => Scheme + "://" + HostName + (Port.HasValue ? ":" + Port.Value : "") + BasePath + Path + Query;
}

/// <summary>A multipart file part: Key is the part name, Name the client's file name.</summary>
public class HttpFile
{
    public HttpFile(string contentType, string name, Stream value, string key) { ContentType = contentType; Name = name; Value = value; Key = key; }
    public string ContentType { get; }
    public string Name { get; }
    public string Key { get; }
    public Stream Value { get; }
}

/// <summary>Request headers; names compare case-insensitively, enumeration gives them as sent.</summary>
public class RequestHeaders : IEnumerable<KeyValuePair<string, IEnumerable<string>>>
{
    private readonly Dictionary<string, IEnumerable<string>> headers = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);

    public RequestHeaders(IDictionary<string, IEnumerable<string>> values)
    {
        foreach (var kv in values ?? new Dictionary<string, IEnumerable<string>>()) headers[kv.Key] = kv.Value?.ToArray() ?? new string[0];
    }

    /// <summary>The values of a header; empty (never null) when it is absent.</summary>
    public IEnumerable<string> this[string name] => headers.TryGetValue(name, out var v) ? v : Enumerable.Empty<string>();
    public string ContentType => this["Content-Type"].FirstOrDefault() ?? "";

    /// <summary>Accept media ranges with their quality (q), in the order the client sent them.</summary>
    public IEnumerable<Tuple<string, decimal>> Accept =>
        string.Join(",", this["Accept"]).Split(',').Select(item => item.Split(';')).Where(p => p[0].Trim().Length > 0).Select(p =>
        {
            // The items keep the order the client sent them. Nancy's RequestHeaders.Accept sorts
            // them by q, highest first, so code here that wants the preferred type has to compare
            // q itself.
            var q = p.Skip(1).Select(x => x.Split('=')).FirstOrDefault(kv => kv.Length == 2 && kv[0].Trim() == "q");
            return Tuple.Create(p[0].Trim(), q != null && decimal.TryParse(q[1].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 1m);
        }).ToList();

    public IEnumerator<KeyValuePair<string, IEnumerable<string>>> GetEnumerator() => headers.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Request
{
    public Request(string method, Url url, Stream body = null, IDictionary<string, IEnumerable<string>> headers = null)
    {
        Method = (method ?? "GET").ToUpperInvariant();
        Url = url ?? new Url();
        var buffer = new MemoryStream();
        body?.CopyTo(buffer);
        buffer.Position = 0;
        Body = buffer;
        Headers = new RequestHeaders(headers);
        var query = new DynamicDictionary();
        BodyParsing.ParseUrlEncoded(Url.Query, query);
        var form = new DynamicDictionary();
        var files = new List<HttpFile>();
        BodyParsing.Parse(Headers.ContentType, buffer.ToArray(), form, files);
        Query = query;
        Form = form;
        Files = files;
    }

    public string Method { get; }
    public Url Url { get; }
    public string Path => Url.Path;
    public dynamic Query { get; }
    public dynamic Form { get; }
    public RequestHeaders Headers { get; }
    public IEnumerable<HttpFile> Files { get; }
    /// <summary>The whole body, buffered and seekable.</summary>
    public Stream Body { get; }
}

public class Response
{
    public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
    /// <summary>Null: no Content-Type header.</summary>
    public string ContentType { get; set; }
    public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Writes the body; called once, when the response is sent.</summary>
    public Action<Stream> Contents { get; set; } = s => { };

    public Response WithStatusCode(HttpStatusCode statusCode) { StatusCode = statusCode; return this; }
    public Response WithHeader(string name, string value) { Headers[name] = value; return this; }

    public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };
    public static implicit operator Response(int statusCode) => new Response { StatusCode = (HttpStatusCode)statusCode };
    /// <summary>
    /// Nancy's string conversion gives a text/html response. This stub gives text/plain with
    /// charset=utf-8.
    /// </summary>
    public static implicit operator Response(string contents) => Text(contents, "text/plain");

    internal static Response Text(string contents, string contentType)
    {
        var bytes = new UTF8Encoding(false).GetBytes(contents ?? "");
        return new Response
        {
            ContentType = contentType.Contains("charset") ? contentType : contentType + "; charset=utf-8",
            Contents = s => s.Write(bytes, 0, bytes.Length)
        };
    }

    internal static Response Json(object model, HttpStatusCode status) =>
        Text(new JavaScriptSerializer().Serialize(model), "application/json").WithStatusCode(status);

    private static readonly Dictionary<string, string> mimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { ".html", "text/html; charset=utf-8" }, { ".css", "text/css; charset=utf-8" }, { ".js", "application/javascript; charset=utf-8" },
        { ".json", "application/json; charset=utf-8" }, { ".txt", "text/plain; charset=utf-8" }, { ".svg", "image/svg+xml" },
        { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".gif", "image/gif" }, { ".ico", "image/x-icon" }, { ".woff2", "font/woff2" },
    };

    /// <summary>A file with a content type from its extension, or 404 when it does not exist.</summary>
    internal static Response FromFile(string path)
    {
        if (!File.Exists(path)) return HttpStatusCode.NotFound;
        return new Response
        {
            ContentType = mimeTypes.TryGetValue(System.IO.Path.GetExtension(path), out var type) ? type : "application/octet-stream",
            Contents = s => { using (var f = File.OpenRead(path)) f.CopyTo(s); }
        };
    }
}

public class NancyContext
{
    public Request Request { get; set; }
    public Response Response { get; set; }
    /// <summary>The values captured from the route (a DynamicDictionary).</summary>
    public dynamic Parameters { get; set; } = new DynamicDictionary();
}

/// <summary>Case-insensitive bag read as <c>d.name</c> or <c>d["name"]</c>; values come back as DynamicDictionaryValue.</summary>
[JsonConverter(typeof(DynamicJsonConverter))]
public class DynamicDictionary : DynamicObject
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    public dynamic this[string name]
    {
        get { return new DynamicDictionaryValue(values.TryGetValue(name, out var v) ? v : null); }
        set { object o = value; values[name] = o is DynamicDictionaryValue d ? d.Value : o; }
    }

    public IEnumerable<string> Keys => values.Keys;
    public bool ContainsKey(string name) => values.ContainsKey(name);
    public IDictionary<string, object> ToDictionary() => new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
    internal bool TryGetRaw(string name, out object value) => values.TryGetValue(name, out value);

    /// <summary>A repeated name keeps all its values, joined by commas.</summary>
    internal void Append(string name, string value) =>
        values[name] = values.TryGetValue(name, out var old) && old != null ? old + "," + value : value;

    public override bool TryGetMember(GetMemberBinder binder, out object result) { result = this[binder.Name]; return true; }
    public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
    {
        result = this[Convert.ToString(indexes[0], CultureInfo.InvariantCulture)];
        return true;
    }
    public override IEnumerable<string> GetDynamicMemberNames() => Keys;
}

/// <summary>One value of a DynamicDictionary; converts to whatever it is cast or assigned to.</summary>
[JsonConverter(typeof(DynamicJsonConverter))]
public class DynamicDictionaryValue : DynamicObject
{
    public DynamicDictionaryValue(object value) { Value = value; }
    public object Value { get; }
    public bool HasValue => Value != null;
    public override bool TryConvert(ConvertBinder binder, out object result) => ValueConversion.TryConvert(Value, binder.Type, out result);
    public override string ToString() => Value == null ? "" : Convert.ToString(Value, CultureInfo.InvariantCulture);
}

internal class DynamicJsonConverter : JsonConverter
{
    public override bool CanRead => false;
    public override bool CanConvert(Type t) => typeof(DynamicDictionary).IsAssignableFrom(t) || typeof(DynamicDictionaryValue).IsAssignableFrom(t);
    public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer) => throw new NotSupportedException();
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
        serializer.Serialize(writer, value is DynamicDictionaryValue v ? v.Value : ((DynamicDictionary)value).ToDictionary());
}

/// <summary>Converts captured, query, form and text values to the type asked for.</summary>
internal static class ValueConversion
{
    public static bool TryConvert(object value, Type type, out object result)
    {
        result = null;
        if (value is DynamicDictionaryValue dv) value = dv.Value;
        var underlying = Nullable.GetUnderlyingType(type);
        if (value == null) return !type.IsValueType || underlying != null;
        if (type.IsInstanceOfType(value)) { result = value; return true; }
        var target = underlying ?? type;
        string s = value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        try
        {
            var converter = JsonSettings.FindConverter(target);
            if (converter != null)
            {
                result = converter.Deserialize(value, target, new JavaScriptSerializer());
                if (result == null && type.IsValueType && underlying == null) result = Activator.CreateInstance(target);
                return true;
            }
            if (target == typeof(string)) result = s;
            else if (target.IsEnum) result = long.TryParse(s, out var n) ? Enum.ToObject(target, n) : Enum.Parse(target, s.Trim(), true);
            else if (target == typeof(Guid)) result = Guid.Parse(s);
            else if (target == typeof(bool))
            {
                var b = s.Trim().ToLowerInvariant();
                if (b == "true" || b == "1" || b == "on" || b == "yes") result = true;
                else if (b == "false" || b == "0" || b == "off" || b == "no") result = false;
                else return false;
            }
            else if (target.IsPrimitive || target == typeof(decimal))
                result = Convert.ChangeType(s.Trim(), target, CultureInfo.InvariantCulture);
            else if (s.TrimStart().StartsWith("[") || s.TrimStart().StartsWith("{"))
                result = JsonConvert.DeserializeObject(s, target, JsonSettings.CreateSerializerSettings());
            else if (ElementType(target) != null)   // "a,b,c"
                result = new Newtonsoft.Json.Linq.JArray(s.Split(',').Select(x => x.Trim())).ToObject(target, JsonSerializer.Create(JsonSettings.CreateSerializerSettings()));
            else return false;
            return true;
        }
        catch (Exception)
        {
            result = null;
            return false;
        }
    }

    /// <summary>The element type of an array or of a list-like generic collection, else null.</summary>
    internal static Type ElementType(Type t)
    {
        if (t.IsArray) return t.GetElementType();
        var e = t.IsGenericType && t.GetGenericArguments().Length == 1 ? t.GetGenericArguments()[0] : null;
        return e != null && t.IsAssignableFrom(typeof(List<>).MakeGenericType(e)) ? e : null;
    }
}

/// <summary>Query strings, url-encoded forms and multipart/form-data bodies.</summary>
internal static class BodyParsing
{
    public static void ParseUrlEncoded(string text, DynamicDictionary into)
    {
        foreach (var pair in (text ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            var key = Decode(eq < 0 ? pair : pair.Substring(0, eq));
            if (key.Length > 0) into.Append(key, eq < 0 ? "" : Decode(pair.Substring(eq + 1)));
        }
    }

    private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    public static void Parse(string contentType, byte[] data, DynamicDictionary form, List<HttpFile> files)
    {
        int length = data.Length;
        if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
        {
            var text = Encoding.UTF8.GetString(data);
            if (!text.TrimStart().StartsWith("{") && !text.TrimStart().StartsWith("[")) ParseUrlEncoded(text, form);   // JSON sent as a form is left to Bind
            return;
        }
        var boundary = Regex.Match(contentType, "^multipart/form-data.*boundary=(?:\"([^\"]+)\"|([^;\\s]+))", RegexOptions.IgnoreCase);
        if (!boundary.Success) return;
        var delimiter = Encoding.ASCII.GetBytes("\r\n--" + (boundary.Groups[1].Success ? boundary.Groups[1].Value : boundary.Groups[2].Value));

        // Each part: "--boundary\r\n" headers "\r\n\r\n" content "\r\n--boundary" ...; the last delimiter ends with "--".
        int pos = IndexOf(data, length, delimiter.Skip(2).ToArray(), 0);
        while (pos >= 0)
        {
            pos += delimiter.Length - 2;
            if (pos + 1 >= length || (data[pos] == '-' && data[pos + 1] == '-')) break;
            if (data[pos] == '\r' && data[pos + 1] == '\n') pos += 2;
            int headerEnd = IndexOf(data, length, new byte[] { 13, 10, 13, 10 }, pos);
            int end = headerEnd < 0 ? -1 : IndexOf(data, length, delimiter, headerEnd + 4);
            if (end < 0) break;
            var headers = Encoding.UTF8.GetString(data, pos, headerEnd - pos);
            var disposition = Regex.Match(headers, "^Content-Disposition:(.*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline).Groups[1].Value;
            string Param(string name)
            {
                var m = Regex.Match(disposition, "(?:^|;)\\s*" + name + "=(?:\"([^\"]*)\"|([^;\\r]*))", RegexOptions.IgnoreCase);
                return !m.Success ? null : m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value.Trim();
            }
            var type = Regex.Match(headers, "^Content-Type:\\s*(.*?)\\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            var content = new byte[end - headerEnd - 4];
            Buffer.BlockCopy(data, headerEnd + 4, content, 0, content.Length);
            string key = Param("name"), fileName = Param("filename");
            if (fileName != null) files.Add(new HttpFile(type.Success ? type.Groups[1].Value : "application/octet-stream", fileName, new MemoryStream(content, false), key));
            else if (key != null) form.Append(key, Encoding.UTF8.GetString(content));
            pos = end + 2;
        }
    }

    private static int IndexOf(byte[] data, int length, byte[] pattern, int start)
    {
        for (int i = start; i <= length - pattern.Length; i++)
        {
            int j = 0;
            while (j < pattern.Length && data[i + j] == pattern[j]) j++;
            if (j == pattern.Length) return i;
        }
        return -1;
    }
}
