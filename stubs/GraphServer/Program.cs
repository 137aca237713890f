/*
 * STAND-IN for Microsoft 365: Microsoft Graph v1.0 and its token endpoint, in one small ASP.NET Core
 * minimal API. It serves a data folder of files, not canned answers: <dataDir>/<tenantId>/tenant.json
 * {clientId, clientSecret, domain}; users/<u>/(user.json, drive/, mail/, calendars/, tasks/, contacts/),
 * sites/<site>/(drives/<library>/, pages/, visibility.txt), versions/<item path>/<versionId>.
 * Ids are the base64url (no padding) of the path under the tenant folder; a site's or user's id is its
 * folder name; "root" is a drive's root. POSTs write files (a posted message becomes an .eml via MimeKit).
 * Every listing comes in pages as Graph's do: $top entries (else the PageSize setting, e.g. --PageSize 2;
 * 200 by default) and an "@odata.nextLink" while entries remain.
 * Start: dotnet run --project stubs/GraphServer -- <dataDir> --urls http://127.0.0.1:5080
 * Tests: var app = StandInServer.Create(dir, ["--urls", "http://127.0.0.1:0"]); await app.StartAsync();
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MimeKit;

namespace GraphServer;

public static class StandInServer
{
    public static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: GraphServer <dataDir> [--urls http://127.0.0.1:5080]"); return 2; }
        Create(args[0], args[1..]).Run();
        return 0;
    }

    static IResult Err(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);
    static IResult NotFound(string what) => Err(404, "itemNotFound", what + " was not found.");
    static IResult List(IEnumerable<object> v) => Results.Json(new { value = v });
    static IResult Content(string? f) => f != null && File.Exists(f) ? Results.File(f, "application/octet-stream", enableRangeProcessing: true) : NotFound("The file");
    static IEnumerable<string> Dirs(string d) => Directory.Exists(d) ? Directory.EnumerateDirectories(d).Order() : [];
    static IEnumerable<string> Files(string d, string pattern = "*") => Directory.Exists(d) ? Directory.EnumerateFiles(d, pattern).Order() : [];
    static JsonNode? Read(string f) => File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f)) : null;
    static async Task<JsonObject> Body(HttpContext c) => (await JsonNode.ParseAsync(c.Request.Body))!.AsObject();
    static string Time(DateTime utc) => utc.ToString("s") + "Z";
    static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
    static string? Dec(string? id) { try { return id == null ? null : Encoding.UTF8.GetString(Base64Url.DecodeFromChars(id)); } catch { return null; } }
    static bool Within(string dir, string f) => f == dir || f.StartsWith(dir + Path.DirectorySeparatorChar);
    // Full path of rel under dir, or null when it leaves dir (".." segments, absolute paths).
    static string? In(string dir, string? rel) => rel != null && Path.GetFullPath(Path.Combine(dir, rel)) is var f && Within(dir, f) ? f : null;
    // Full path of a plain name directly under dir (no separators, no "..").
    static string? Child(string dir, string? name) => In(dir, name) is string f && Path.GetDirectoryName(f) == dir ? f : null;

    public static WebApplication Create(string dataDir, string[] args)
    {
        var data = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDir));
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var tokens = new ConcurrentDictionary<string, string>(); // issued token -> tenant id
        var pageSize = app.Configuration.GetValue("PageSize", 200);

        string? TenantDir(string t) => Child(data, t) is string d && File.Exists(Path.Combine(d, "tenant.json")) ? d : null;
        string T(HttpContext c) => Path.Combine(data, (string)c.Items["tenant"]!);
        string IdOf(HttpContext c, string full) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Path.GetRelativePath(T(c), full).Replace('\\', '/')));
        // The path an id names ("root" or null: the base itself); null unless it lies under the base, inside the tenant.
        string? At(HttpContext c, string? baseRel, string? id = null) =>
            In(T(c), baseRel) is string b && In(T(c), id is null or "root" ? baseRel : Dec(id)) is string f && Within(b, f) ? f : null;
        string? Node(HttpContext c, string? u, string? d, string? i) => At(c, u != null ? $"users/{u}/drive" : Dec(d), i);
        string? Site(HttpContext c, string s) => At(c, $"sites/{s}") is string f && Directory.Exists(f) ? f : null;
        string Domain(HttpContext c) => (string)Read(Path.Combine(T(c), "tenant.json"))!["domain"]!;
        JsonObject Json(HttpContext c, string f) { var j = Read(f)!.AsObject(); j["id"] = IdOf(c, f); return j; }
        Dictionary<string, object> Item(HttpContext c, string f)
        {
            var dir = Directory.Exists(f);
            var j = new Dictionary<string, object>
            {
                ["id"] = IdOf(c, f), ["name"] = Path.GetFileName(f),
                ["size"] = dir ? Directory.EnumerateFiles(f, "*", SearchOption.AllDirectories).Sum(x => new FileInfo(x).Length) : new FileInfo(f).Length,
                ["lastModifiedDateTime"] = Time(File.GetLastWriteTimeUtc(f)),
            };
            if (dir) j["folder"] = new { childCount = Directory.EnumerateFileSystemEntries(f).Count() }; else j["file"] = new { };
            return j;
        }
        IResult Children(HttpContext c, string? f) =>
            f != null && Directory.Exists(f) ? Page(c, Directory.EnumerateFileSystemEntries(f).Order().Select(x => Item(c, x))) : NotFound("The item");
        // One page of a paged listing: $top entries (else pageSize) from $skiptoken on, and the link to the next page while entries remain.
        IResult Page(HttpContext c, IEnumerable<object> v)
        {
            var q = c.Request.Query;
            int top = int.TryParse(q["$top"], out var t) && t > 0 ? t : pageSize, skip = int.TryParse(q["$skiptoken"], out var s) ? s : 0;
            var page = v.Skip(skip).Take(top + 1).ToList();
            if (page.Count <= top) return List(page);
            var next = QueryString.Create(q.Where(p => p.Key != "$skiptoken").Append(new("$skiptoken", (skip + top).ToString())));
            return Results.Json(new Dictionary<string, object> { ["value"] = page.Take(top), ["@odata.nextLink"] = $"{Base(c)}{c.Request.Path}{next}" });
        }

        // Every /v1.0 route needs a token this server issued; the tenant comes from the token. Errors stay Graph-shaped.
        app.Use(async (c, next) =>
        {
            if (c.Request.Path.StartsWithSegments("/v1.0"))
            {
                var h = c.Request.Headers.Authorization.ToString();
                if (!h.StartsWith("Bearer ") || !tokens.TryGetValue(h[7..], out var t))
                {
                    await Err(401, "InvalidAuthenticationToken", "Access token is empty or invalid.").ExecuteAsync(c);
                    return;
                }
                c.Items["tenant"] = t;
            }
            try { await next(c); }
            catch (Exception e) when (!c.Response.HasStarted) { await Err(400, "invalidRequest", e.Message).ExecuteAsync(c); }
        });

        // The form's grant_type and scope are never read here. The token is 48 random hex
        // characters rather than the signed JWT that Microsoft's endpoint issues, and it stays in
        // tokens for the life of the process, so it never expires here despite expires_in 3600.
        app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpContext c, string tenant) =>
        {
            var form = await c.Request.ReadFormAsync();
            var t = TenantDir(tenant) is string d ? Read(Path.Combine(d, "tenant.json")) : null;
            if (t == null || (string?)t["clientId"] != form["client_id"].ToString() || (string?)t["clientSecret"] != form["client_secret"].ToString())
                return Err(401, "invalid_client", "Unknown tenant, or wrong client id or secret.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens[token] = tenant;
            return Results.Json(new { token_type = "Bearer", expires_in = 3600, access_token = token });
        });
        // This link needs no bearer token, as with Graph's downloadUrl, but here it never expires,
        // while Graph's is valid only for a short time.
        app.MapGet("/download/{tenant}/{id}", (string tenant, string id) =>
            Content(TenantDir(tenant) is string d && In(d, Dec(id)) is string f && f != Path.Combine(d, "tenant.json") ? f : null));

        // Sites, drives, pages, items
        app.MapGet("/v1.0/sites", (HttpContext c) => Page(c, Dirs(Path.Combine(T(c), "sites")).Select(f => Path.GetFileName(f))
            .Select(s => new { id = s, name = s, displayName = s, webUrl = $"{Base(c)}/sites/{s}" })));
        app.MapGet("/v1.0/sites/{host}:/sites/{s}:/group", (HttpContext c, string s) =>
            Site(c, s) is not string f ? NotFound("The site")
            : File.Exists(Path.Combine(f, "visibility.txt")) ? Results.Json(new { visibility = File.ReadAllText(Path.Combine(f, "visibility.txt")).Trim() })
            : Err(400, "invalidRequest", "The site is not connected to a group."));
        app.MapGet("/v1.0/sites/{s}", (HttpContext c, string s) =>
            Site(c, s) != null ? Results.Json(new { id = s, name = s, webUrl = $"{Base(c)}/sites/{s}" }) : NotFound("The site"));
        app.MapGet("/v1.0/sites/{s}/drives", (HttpContext c, string s) => Site(c, s) is string f
            ? Page(c, Dirs(Path.Combine(f, "drives")).Select(d => new { id = IdOf(c, d), name = Path.GetFileName(d), driveType = "documentLibrary" })) : NotFound("The site"));
        app.MapGet("/v1.0/sites/{s}/pages", (HttpContext c, string s) => Site(c, s) is string f
            ? Page(c, Files(Path.Combine(f, "pages")).Select(p => new { id = IdOf(c, p), name = Path.GetFileName(p), title = Path.GetFileNameWithoutExtension(p), webUrl = $"{Base(c)}/sites/{s}/SitePages/{Path.GetFileName(p)}" }))
            : NotFound("The site"));
        // /v1.0/drives/{d}/root/children is not among these routes, so it falls through to the 404
        // fallback, though Graph serves it; a drive's root is reached here as
        // /drives/{d}/items/root/children.
        foreach (var p in new[] { "/v1.0/drives/{d}/items/{i}/children", "/v1.0/sites/{s}/drives/{d}/root/children", "/v1.0/sites/{s}/drives/{d}/items/{i}/children",
                                  "/v1.0/users/{u}/drive/root/children", "/v1.0/users/{u}/drive/items/{i}/children" })
            app.MapGet(p, (HttpContext c, string? u, string? d, string? i) => Children(c, Node(c, u, d, i)));
        foreach (var p in new[] { "/v1.0/drives/{d}/items/{i}/content", "/v1.0/users/{u}/drive/items/{i}/content" })
            app.MapGet(p, (HttpContext c, string? u, string? d, string i) => Content(Node(c, u, d, i)));
        app.MapGet("/v1.0/drives/{d}/items/{i}", (HttpContext c, string d, string i) =>
        {
            if (Node(c, null, d, i) is not string f || !Path.Exists(f)) return NotFound("The item");
            var j = Item(c, f);
            if (File.Exists(f)) j["@microsoft.graph.downloadUrl"] = $"{Base(c)}/download/{c.Items["tenant"]}/{j["id"]}";
            return Results.Json(j);
        });
        app.MapGet("/v1.0/drives/{d}/items/{i}/versions/{v}/content", (HttpContext c, string d, string i, string v) =>
            Content(Node(c, null, d, i) is string f ? In(T(c), $"versions/{Path.GetRelativePath(T(c), f)}/{v}") : null));

        // Directory
        app.MapGet("/v1.0/users", (HttpContext c) => Page(c, Dirs(Path.Combine(T(c), "users")).Select(f =>
        {
            var id = Path.GetFileName(f);
            var mail = $"{id}@{Domain(c)}";
            return new { id, displayName = (string?)Read(Path.Combine(f, "user.json"))?["displayName"] ?? id, mail, userPrincipalName = mail };
        })));
        app.MapGet("/v1.0/domains", (HttpContext c) => Page(c, [new { id = Domain(c), isDefault = true, isVerified = true }]));

        // Folder kinds: mail folders, calendars, task folders, contact folders (folders are directories).
        void Kind(string route, string sub, string key, bool nested, string? items, string? one)
        {
            string r = "/v1.0/users/{u}/" + route;
            string? F(HttpContext c, string u, string? id) => At(c, $"users/{u}") is string ud && Directory.Exists(ud)
                && At(c, $"users/{u}/{sub}", id) is string f && (id == null || Directory.Exists(f)) ? f : null;
            object Folder(HttpContext c, string f) => new Dictionary<string, object>
            {
                ["id"] = IdOf(c, f), [key] = Path.GetFileName(f), ["parentFolderId"] = IdOf(c, Path.GetDirectoryName(f)!),
                ["childFolderCount"] = Dirs(f).Count(), ["totalItemCount"] = Files(f).Count(),
            };
            IResult Get(HttpContext c, string u, string? id) => F(c, u, id) is string f ? Page(c, Dirs(f).Select(d => Folder(c, d))) : NotFound("The folder");
            async Task<IResult> Post(HttpContext c, string u, string? id)
            {
                if (F(c, u, id) is not string f) return NotFound("The folder");
                if (Child(f, (string?)(await Body(c))[key]) is not string n) return Err(400, "invalidRequest", $"A plain {key} is required.");
                Directory.CreateDirectory(n);
                return Results.Json(Folder(c, n), statusCode: 201);
            }
            app.MapGet(r, (HttpContext c, string u) => Get(c, u, null));
            app.MapPost(r, (HttpContext c, string u) => Post(c, u, null));
            if (nested)
            {
                app.MapGet(r + "/{id}/childFolders", (HttpContext c, string u, string id) => Get(c, u, id));
                app.MapPost(r + "/{id}/childFolders", (HttpContext c, string u, string id) => Post(c, u, id));
            }
            if (items == null) return;
            // Items are Graph JSON files, stored without "id"; the id is added on read.
            app.MapGet($"{r}/{{id}}/{items}", (HttpContext c, string u, string id) =>
                F(c, u, id) is string f ? Page(c, Files(f, "*.json").Select(x => Json(c, x))) : NotFound("The folder"));
            app.MapGet($"/v1.0/users/{{u}}/{one}/{{id}}", (HttpContext c, string u, string id) =>
                At(c, $"users/{u}/{sub}", id) is string f && File.Exists(f) ? Results.Json(Json(c, f)) : NotFound("The item"));
            app.MapPost($"{r}/{{id}}/{items}", async (HttpContext c, string u, string id) =>
            {
                if (F(c, u, id) is not string f) return NotFound("The folder");
                var j = await Body(c);
                j.Remove("id");
                var p = Path.Combine(f, Guid.NewGuid() + ".json");
                await File.WriteAllTextAsync(p, j.ToJsonString());
                return Results.Json(Json(c, p), statusCode: 201);
            });
        }
        Kind("mailFolders", "mail", "displayName", true, null, null);
        Kind("calendars", "calendars", "name", false, "events", "events");
        Kind("outlook/taskFolders", "tasks", "name", false, "tasks", "outlook/tasks");
        Kind("contactFolders", "contacts", "displayName", true, "contacts", "contacts");

        // Mail messages are .eml files.
        object Message(HttpContext c, string f, MimeMessage m) => new { id = IdOf(c, f), subject = m.Subject, receivedDateTime = Time(m.Date.UtcDateTime) };
        // Listed and created messages carry only id, subject and receivedDateTime here, where
        // Graph returns the full message resource with sender, recipients, body and flags.
        app.MapGet("/v1.0/users/{u}/mailFolders/{id}/messages", (HttpContext c, string u, string id) =>
            At(c, $"users/{u}/mail", id) is string f && Directory.Exists(f) ? Page(c, Files(f, "*.eml").Select(x => Message(c, x, MimeMessage.Load(x)))) : NotFound("The folder"));
        app.MapGet("/v1.0/users/{u}/messages/{id}/$value", (HttpContext c, string u, string id) =>
            At(c, $"users/{u}/mail", id) is string f && File.Exists(f) ? Results.File(f, "message/rfc822") : NotFound("The message"));
        // Only the subject, from, to, cc and bcc addresses, body and a received or sent date are
        // kept from the posted message; attachments and every other property are dropped.
        app.MapPost("/v1.0/users/{u}/mailFolders/{id}/messages", async (HttpContext c, string u, string id) =>
        {
            if (At(c, $"users/{u}/mail", id) is not string f || !Directory.Exists(f)) return NotFound("The folder");
            var b = await Body(c);
            var m = new MimeMessage { Subject = (string?)b["subject"] ?? "" };
            foreach (var (k, list) in new[] { ("from", m.From), ("toRecipients", m.To), ("ccRecipients", m.Cc), ("bccRecipients", m.Bcc) })
                foreach (var r in b[k] is JsonArray a ? a.ToArray() : [b[k]])
                    if (r?["emailAddress"] is JsonNode e && (string?)e["address"] is { Length: > 0 } address)
                        list.Add(new MailboxAddress((string?)e["name"], address));
            var html = string.Equals((string?)b["body"]?["contentType"], "html", StringComparison.OrdinalIgnoreCase);
            m.Body = new TextPart(html ? "html" : "plain") { Text = (string?)b["body"]?["content"] ?? "" };
            m.Date = DateTimeOffset.TryParse((string?)(b["receivedDateTime"] ?? b["sentDateTime"]), out var date) ? date : DateTimeOffset.UtcNow;
            var p = Path.Combine(f, Guid.NewGuid() + ".eml");
            await m.WriteToAsync(p);
            return Results.Json(Message(c, p, m), statusCode: 201);
        });

        app.MapFallback(() => NotFound("The resource"));
        return app;
    }
}
