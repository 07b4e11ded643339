// Stand-in for the cloud service, which cannot be had here: answers under /v1/ the routes the local
// server's APIService calls, from seed.json and from what the server posts (kept in memory).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CloudApi;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

string folder = AppContext.BaseDirectory;
var seed = Seed.Load(folder);
var gate = new object();
var sessions = new List<Session>();
var takenExams = new List<TakenExam>();
var completions = new List<Completion>();
var userTasks = new List<UserTask>();
var gameEvents = new List<GameEvent>();
var syncs = new HashSet<(Guid Account, int Unit)>();
int lastId = 0;

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

object Tokens(Session s) => new { accessToken = s.AccessToken, refreshToken = s.RefreshToken, loginUser = new { uid = s.User.Uid } };

Session Current(HttpContext context) => (Session)context.Items["session"]!;

List<Course> CoursesOf(Account account) =>
    account.Courses.Select(ac => seed.Courses.FirstOrDefault(c => c.Id == ac.Id)).OfType<Course>().ToList();

List<Unit> UnitsOf(IEnumerable<Course> courses) => courses.SelectMany(c => c.Chapters).SelectMany(c => c.Units).ToList();

HashSet<int> Ids(string? ids) =>
    (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToHashSet();

List<Course> Requested(Account account, string? ids)
{
    var wanted = Ids(ids);
    return CoursesOf(account).Where(c => wanted.Count == 0 || wanted.Contains(c.Id)).ToList();
}

Video? VideoOf(Account account, Guid uid) => UnitsOf(CoursesOf(account)).Select(u => u.Video).FirstOrDefault(v => v?.Uid == uid);

// The seed's urls are relative to this program ("files/..."); answers carry them absolute, from the
// address the request came to, so the server can download them.
JsonNode? Absolute(object value, HttpRequest request)
{
    var node = JsonSerializer.SerializeToNode(value, JsonSerializerOptions.Web);
    Rewrite(node, $"{request.Scheme}://{request.Host}/");
    return node;
}

void Rewrite(JsonNode? node, string root)
{
    if (node is JsonArray array)
        foreach (var item in array) Rewrite(item, root);
    else if (node is JsonObject obj)
        foreach (var (key, value) in obj.ToList())
        {
            if (value is JsonValue v && v.TryGetValue(out string? text) && text.StartsWith("files/"))
                obj[key] = root + text;
            else
                Rewrite(value, root);
        }
}

app.MapGet("/files/{**path}", (string path) =>
{
    var file = Path.Combine(folder, "files", path);
    if (!File.Exists(file)) return Results.NotFound();
    return Results.File(file, new FileExtensionContentTypeProvider().TryGetContentType(file, out var type) ? type : "application/octet-stream");
});

app.MapPost("/v1/auth/login", (LoginRequest login) =>
{
    var found = seed.Accounts.SelectMany(a => a.Users.Select(u => (Account: a, User: u)))
        .FirstOrDefault(x => string.Equals(x.User.Email, login.Username, StringComparison.OrdinalIgnoreCase) && x.User.Password == login.Password);
    if (found.User is null) return Results.Unauthorized();
    var session = new Session { Account = found.Account, User = found.User, AccessToken = NewToken(), RefreshToken = NewToken() };
    lock (gate) sessions.Add(session);
    return Results.Ok(Tokens(session));
});

app.MapPost("/v1/auth/refresh-token", (string? token) =>
{
    lock (gate)
    {
        var session = sessions.FirstOrDefault(s => s.RefreshToken == token);
        if (session is null) return Results.Unauthorized();
        session.AccessToken = NewToken();
        session.RefreshToken = NewToken();
        return Results.Ok(Tokens(session));
    }
});

var api = app.MapGroup("/v1/local-app").AddEndpointFilter(async (context, next) =>
{
    string header = context.HttpContext.Request.Headers.Authorization.ToString();
    Session? session;
    lock (gate) session = sessions.FirstOrDefault(s => header == $"Bearer {s.AccessToken}");
    if (session is null) return Results.Unauthorized();
    context.HttpContext.Items["session"] = session;
    return await next(context);
});

api.MapGet("/identity", (HttpContext context) => Current(context).Account);

api.MapGet("/courses/dates", (HttpContext context, string? ids) =>
    Requested(Current(context).Account, ids).Select(c => new { id = c.Id, lastUpdate = c.LastUpdate }));

api.MapGet("/courses2", (HttpContext context, string? ids) =>
{
    var account = Current(context).Account;
    var node = Absolute(Requested(account, ids), context.Request)!;
    lock (gate)
        foreach (var unit in node.AsArray().SelectMany(c => c!["chapters"]!.AsArray()).SelectMany(c => c!["units"]!.AsArray()))
            unit!["synced"] = syncs.Contains((account.Uid, (int)unit["id"]!));
    return node;
});

api.MapPost("/user-exams", (List<ExamPost> exams) =>
{
    lock (gate)
        foreach (var e in exams)
            takenExams.Add(new TakenExam(++lastId, e.ExamID, e.UnitID, e.UserUid, e.Created, e.PassScore,
                e.Answers.Sum(a => a.Score), e.Answers.Sum(a => a.Duration)));
    return Results.Ok();
});

api.MapPost("/completed/{unit}/{user}", (int unit, Guid user, bool value) =>
{
    lock (gate)
    {
        bool done = completions.Any(c => c.UnitID == unit && c.UserUID == user);
        if (value && !done) completions.Add(new Completion(unit, user, DateTime.UtcNow));
        if (!value) completions.RemoveAll(c => c.UnitID == unit && c.UserUID == user);
    }
    return Results.Ok();
});

api.MapPost("/user-task", (List<TaskPost> tasks) =>
{
    lock (gate)
        foreach (var t in tasks)
            userTasks.Add(new UserTask(++lastId, t.UnitID, t.UserUid, t.Text, t.Filename, t.Created, 1, null, null, null));
    return Results.Ok();
});

api.MapPost("/user-games", (List<GameEvent> events) =>
{
    lock (gate) gameEvents.AddRange(events);
    return Results.Ok();
});

api.MapGet("/user-games", (HttpContext context) =>
{
    var users = Current(context).Account.Users.Select(u => u.Uid).ToHashSet();
    lock (gate) return gameEvents.Where(g => users.Contains(g.UserUid)).ToList();
});

api.MapGet("/usage/{course}", (HttpContext context, int course) =>
{
    var users = Current(context).Account.Users.Select(u => u.Uid).ToHashSet();
    var units = UnitsOf(seed.Courses.Where(c => c.Id == course)).Select(u => u.Id).ToHashSet();
    lock (gate)
        return new
        {
            takenExams = takenExams.Where(e => users.Contains(e.UserUID) && units.Contains(e.UnitID)).ToList(),
            completed = completions.Where(c => users.Contains(c.UserUID) && units.Contains(c.UnitID)).ToList(),
            userTasks = userTasks.Where(t => users.Contains(t.UserUid) && units.Contains(t.UnitID)).ToList(),
        };
});

api.MapPost("/syncs", (HttpContext context, int unit) =>
{
    lock (gate) syncs.Add((Current(context).Account.Uid, unit));
    return Results.Ok();
});

api.MapDelete("/syncs", (HttpContext context, int unit) =>
{
    lock (gate) syncs.Remove((Current(context).Account.Uid, unit));
    return Results.Ok();
});

api.MapGet("/syncs", (HttpContext context) =>
{
    var account = Current(context).Account;
    List<Unit> units;
    lock (gate) units = UnitsOf(CoursesOf(account)).Where(u => syncs.Contains((account.Uid, u.Id))).ToList();
    var node = Absolute(new { units }, context.Request)!;
    foreach (var unit in node["units"]!.AsArray()) unit!["synced"] = true;
    return node;
});

api.MapGet("/syncs/video/{uid}", (HttpContext context, Guid uid) =>
    VideoOf(Current(context).Account, uid) is { } video ? Results.Ok(Absolute(video.Files, context.Request)) : Results.NotFound());

api.MapGet("/video-url/{uid}", (HttpContext context, Guid uid) =>
    VideoOf(Current(context).Account, uid) is { } video ? Results.Ok(Absolute(new { url = video.Url }, context.Request)) : Results.NotFound());

app.Run();
