/* Stand-in for the maker's Stonehenge web framework: a plain JSON-over-HTTP host, no browser UI. */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using QuateLin.Stonehenge.Core;
using QuateLin.Stonehenge.Extensions;
using QuateLin.Stonehenge.ViewModel;

namespace QuateLin.Stonehenge;

/// <summary>
/// Serves the pages (ActiveViewModel classes) on http://127.0.0.1:{port}/, one request at a time,
/// with one page open at a time. GET /ViewModel/{Vm} answers the page state as JSON.
/// POST /ViewModel/{Vm}/{Action}?arg=value sets the dotted property paths of a JSON object body,
/// calls the [ActionMethod] and answers the state of the page open afterwards.
/// </summary>
public sealed class StonehengeHost : IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    };

    private readonly ILogger _logger;
    private readonly object[] _services;
    private readonly AppSession _session = new();
    private readonly Dictionary<string, Type> _pages = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _sync = new();
    private HttpListener? _listener;
    private ActiveViewModel? _page;

    /// <summary>Page constructor parameters come from services (the host's session and logger first and last).</summary>
    public StonehengeHost(ILogger logger, params object[] services)
    {
        _logger = logger;
        _services = [_session, .. services, logger];
    }

    public int Port { get; private set; }

    public void Start(int port)
    {
        var types = LoadTypes();
        foreach (var type in types.Where(t => t.IsClass && typeof(IStonehengeExtension).IsAssignableFrom(t)))
            _logger.LogInformation("Stonehenge extension {Name}", type.Name);
        // Route "explorer" and class name "ExplorerVm" both reach ExplorerVm.
        foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(ActiveViewModel))))
        {
            _pages.TryAdd(type.Name, type);
            if (type.Name.EndsWith("Vm", StringComparison.OrdinalIgnoreCase)) _pages.TryAdd(type.Name[..^2], type);
        }

        var url = $"http://127.0.0.1:{port}/";
        var listener = _listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Port = port;
        new Thread(() => Serve(listener)) { IsBackground = true, Name = "StonehengeHost" }.Start();
        _logger.LogInformation("Stonehenge host listening on {Url}", url);
    }

    public void Dispose()
    {
        _listener?.Close();
        _listener = null;
        lock (_sync)
        {
            _page?.OnDispose();
            _page = null;
        }
    }

    /// <summary>The types of the loaded assemblies and of the *.dll files next to the application.</summary>
    private static Type[] LoadTypes()
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            try { Assembly.LoadFrom(file); }
            catch (Exception) { /* native or not loadable here */ }
        }
        return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(TypesOf).Distinct().ToArray();
    }

    private static IEnumerable<Type> TypesOf(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); }
        catch (Exception) { return []; }
    }

    private void Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; } // closed by Dispose

            (int Status, string Body, bool Json) answer;
            try
            {
                lock (_sync) answer = Handle(context.Request);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Request {Method} {Url} failed", context.Request.HttpMethod, context.Request.Url);
                answer = (500, ex.Message, false);
            }

            try
            {
                var bytes = Encoding.UTF8.GetBytes(answer.Body);
                var response = context.Response;
                response.StatusCode = answer.Status;
                response.ContentType = answer.Json ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes);
                response.Close();
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Answer not sent"); }
        }
    }

    private (int, string, bool) Handle(HttpListenerRequest request)
    {
        var parts = request.Url!.AbsolutePath.Trim('/').Split('/');
        if (parts.Length is < 2 or > 3 || !parts[0].Equals("ViewModel", StringComparison.OrdinalIgnoreCase))
            return (404, "Unknown path", false);
        if (!_pages.TryGetValue(parts[1], out var pageType)) return (404, $"Unknown page {parts[1]}", false);
        var isGet = request.HttpMethod == "GET" && parts.Length == 2;
        if (!isGet && (request.HttpMethod != "POST" || parts.Length != 3)) return (404, "Unknown request", false);

        var page = Open(pageType);
        if (isGet) return (200, ToJson(page), true);

        using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
        {
            var body = reader.ReadToEnd();
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "null" : body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var member in document.RootElement.EnumerateObject()) SetValue(page, member.Name, member.Value);
            }
        }

        // "NewDevice.Ok": the leading parts walk properties, the last one names the method.
        var names = parts[2].Split('.');
        object? target = page;
        foreach (var name in names[..^1]) target = Property(target, name)?.GetValue(target);
        var method = target?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == names[^1] && m.IsDefined(typeof(ActionMethodAttribute)));
        if (method == null) return (404, $"Unknown action {parts[2]}", false);

        var args = method.GetParameters().Select(p => Argument(p, request.QueryString[p.Name])).ToArray();
        page.NavigationTarget = null;
        method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
        if (page.NavigationTarget is { } route)
        {
            page.NavigationTarget = null;
            if (!_pages.TryGetValue(route, out var next)) return (404, $"Unknown page {route}", false);
            page = Open(next);
        }
        return (200, ToJson(page), true);
    }

    /// <summary>The open page when it has that type, else a new one (the previous one is disposed).</summary>
    private ActiveViewModel Open(Type type)
    {
        if (_page?.GetType() == type) return _page;
        _page?.OnDispose();
        _page = null;

        var constructor = type.GetConstructors().First();
        var args = constructor.GetParameters().Select(p => _services.FirstOrDefault(p.ParameterType.IsInstanceOfType)
            ?? (p.HasDefaultValue ? p.DefaultValue : throw new InvalidOperationException($"No service for {type.Name}({p.ParameterType.Name} {p.Name})")))
            .ToArray();
        var page = (ActiveViewModel)constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, args, null);
        try
        {
            page.OnLoad();
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0 || property.GetValue(page) is not StonehengeComponent component) continue;
                component.Session = _session;
                component.OnLoad();
            }
        }
        catch (Exception)
        {
            page.OnDispose();
            throw;
        }
        return _page = page;
    }

    /// <summary>Sets a dotted property path; paths without a public setter are ignored.</summary>
    private void SetValue(object page, string path, JsonElement value)
    {
        var names = path.Split('.');
        object? target = page;
        foreach (var name in names[..^1]) target = Property(target, name)?.GetValue(target);
        var property = Property(target, names[^1]);
        if (property?.SetMethod is not { IsPublic: true })
        {
            _logger.LogDebug("Ignoring {Path}: no settable property", path);
            return;
        }
        property.SetValue(target, value.Deserialize(property.PropertyType, Json));
    }

    private static PropertyInfo? Property(object? target, string name) =>
        target?.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);

    private static object? Argument(ParameterInfo parameter, string? text)
    {
        if (text == null)
            return parameter.HasDefaultValue ? parameter.DefaultValue : throw new ArgumentException($"Missing parameter {parameter.Name}");
        var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type == typeof(bool)) return bool.Parse(text);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    private static string ToJson(ActiveViewModel page)
    {
        var node = JsonSerializer.SerializeToNode(page, page.GetType(), Json)!.AsObject();
        node["Page"] = page.GetType().Name;
        return node.ToJsonString();
    }
}
