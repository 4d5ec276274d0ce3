// Stand-in for the Help articles service that the app's Help page reads and edits (RefreshHelpAsync,
// SaveHelpAsync), for local runs and tests. It keeps the articles it is sent in memory:
//   GET  /articles       lists them as {"articles":[{id,title,summary,body,updatedAt}]}
//   POST /articles       adds one from {title,summary,body}
//   PUT  /articles/{id}  replaces the title, summary and body of one
// Writes need the X-Admin-Token header to equal --admin-token; any other token gets 401.
//   dotnet run --project stubs/HelpServer -- --port 5081 --admin-token <token>
// The app finds it through QUAREVIK_HELP_ARTICLES_URL=http://127.0.0.1:5081/articles.
// It listens on 127.0.0.1 only.
using System.Net;

namespace HelpServerStub;

public static class HelpServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration.GetValue("port", 5081);
        var adminToken = builder.Configuration["admin-token"];
        if (string.IsNullOrWhiteSpace(adminToken))
        {
            throw new InvalidOperationException("Pass --admin-token <token>.");
        }

        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var articles = new List<Article>();

        app.MapGet("/articles", () =>
        {
            lock (articles)
            {
                return Results.Ok(new { articles = articles.ToArray() });
            }
        });

        app.MapPost("/articles", (HttpRequest request, Draft draft) =>
        {
            if (request.Headers["X-Admin-Token"] != adminToken)
            {
                return Results.Unauthorized();
            }

            var article = new Article(Guid.NewGuid().ToString("N"), draft.Title, draft.Summary ?? "", draft.Body, Stamp());
            lock (articles)
            {
                articles.Add(article);
            }

            return Results.Created($"/articles/{article.Id}", article);
        });

        app.MapPut("/articles/{id}", (string id, HttpRequest request, Draft draft) =>
        {
            if (request.Headers["X-Admin-Token"] != adminToken)
            {
                return Results.Unauthorized();
            }

            lock (articles)
            {
                var index = articles.FindIndex(article => article.Id == id);
                if (index < 0)
                {
                    return Results.NotFound();
                }

                articles[index] = new Article(id, draft.Title, draft.Summary ?? "", draft.Body, Stamp());
                return Results.Ok(articles[index]);
            }
        });

        return app;
    }

    private static string Stamp() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'");

    private sealed record Draft(string? Title, string? Summary, string? Body);

    private sealed record Article(string Id, string Title, string Summary, string Body, string UpdatedAt);
}
