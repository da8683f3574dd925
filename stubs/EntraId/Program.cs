// Stand-in for Entra ID sign-in and Microsoft Graph: a small local HTTP server that keeps its
// state in memory, seeded from seed.json beside it. The token endpoint issues a fresh random token
// only to the seeded client ID and secret; every Graph endpoint the program calls requires such a
// token. Start it with: dotnet run --project stubs/EntraId -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

EntraIdStandIn.Build(args).Run();

/// <summary>
/// Builds the stand-in server; tests start it themselves on a loopback port.
/// </summary>
public static class EntraIdStandIn
{
    public static WebApplication Build(string[] args)
    {
        var seed = JsonSerializer.Deserialize<Seed>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        foreach (var user in seed.Users)
        {
            user.Id = Guid.NewGuid().ToString();
            user.AccountEnabled = true;
            foreach (var passkey in user.Passkeys)
            {
                passkey.Id = Guid.NewGuid().ToString();
                passkey.CreatedDateTime = DateTime.UtcNow;
            }
        }

        var tokens = new HashSet<string>();
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            bool knownTenant = tenant == seed.TenantId || seed.Domains.Any(d => d.Id == tenant);
            // The scope form field is never read here, although the Microsoft identity platform
            // requires a scope for the client credentials grant.
            if (!knownTenant || form["grant_type"] != "client_credentials" || form["client_id"] != seed.ClientId || form["client_secret"] != seed.ClientSecret)
            {
                return Results.Json(new { error = "invalid_client", error_description = "The tenant, client ID or client secret is wrong." }, statusCode: 401);
            }

            string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            lock (seed)
            {
                // Issued tokens stay valid for as long as the process runs and are not tied to a
                // tenant, even though the response below announces an expiry of 3599 seconds,
                // unlike real access tokens, which expire.
                tokens.Add(token);
            }

            return Results.Json(new { token_type = "Bearer", expires_in = 3599, access_token = token });
        });

        // Any first path segment is accepted as the version, whereas Microsoft Graph serves only
        // v1.0 and beta.
        var graph = app.MapGroup("/{version}").AddEndpointFilter(async (context, next) =>
        {
            string header = context.HttpContext.Request.Headers.Authorization.ToString();
            lock (seed)
            {
                if (!header.StartsWith("Bearer ") || !tokens.Contains(header.Substring(7)))
                {
                    return GraphError(401, "InvalidAuthenticationToken", "Access token is empty or invalid.");
                }
            }

            return await next(context);
        });

        graph.MapGet("/domains", () => Results.Json(new { value = seed.Domains }));

        graph.MapGet("/users", (HttpRequest request) =>
        {
            string filter = request.Query["$filter"];
            // Only startswith clauses on displayName and userPrincipalName are honored, and they
            // always combine as OR; any other text in the filter, including and, is ignored,
            // unlike Graph.
            var clauses = Regex.Matches(filter ?? string.Empty, @"startswith\((\w+),'((?:[^']|'')*)'\)")
                .Select(m => (Property: m.Groups[1].Value, Prefix: m.Groups[2].Value.Replace("''", "'")))
                .ToList();
            if (!string.IsNullOrEmpty(filter) && clauses.Count == 0)
            {
                return GraphError(400, "BadRequest", "Invalid filter clause.");
            }

            lock (seed)
            {
                var users = seed.Users.Where(u => clauses.Count == 0 || clauses.Any(c =>
                    (c.Property == "displayName" ? u.DisplayName : c.Property == "userPrincipalName" ? u.UserPrincipalName : null)?
                        .StartsWith(c.Prefix, StringComparison.OrdinalIgnoreCase) == true));
                return Results.Json(new { value = users.Select(UserJson).ToList() });
            }
        });

        graph.MapPost("/users", (NewUser body) =>
        {
            string domain = body.UserPrincipalName?.Split('@').ElementAtOrDefault(1);
            // Unlike Graph, accountEnabled and userPrincipalName are not required here; a missing
            // userPrincipalName is rejected only through the domain check below.
            if (string.IsNullOrEmpty(body.DisplayName) || string.IsNullOrEmpty(body.MailNickname) || string.IsNullOrEmpty(body.PasswordProfile?.Password))
            {
                return GraphError(400, "Request_BadRequest", "displayName, mailNickname and passwordProfile are required.");
            }

            lock (seed)
            {
                if (!seed.Domains.Any(d => d.IsVerified && d.Id == domain))
                {
                    return GraphError(400, "Request_BadRequest", "The domain portion of the userPrincipalName property is invalid. You must use one of the verified domain names in your organization.");
                }

                if (seed.Users.Any(u => string.Equals(u.UserPrincipalName, body.UserPrincipalName, StringComparison.OrdinalIgnoreCase)))
                {
                    return GraphError(400, "Request_BadRequest", "Another object with the same value for property userPrincipalName already exists.");
                }

                body.Id = Guid.NewGuid().ToString();
                seed.Users.Add(body);
                return Results.Json(UserJson(body), statusCode: 201);
            }
        });

        graph.MapGet("/users/{user}/authentication/fido2Methods", (string user) =>
        {
            lock (seed)
            {
                var found = FindUser(seed, user);
                return found == null ? UserNotFound(user) : Results.Json(new { value = found.Passkeys.ToList() });
            }
        });

        graph.MapPost("/users/{user}/authentication/fido2Methods", (string user, NewPasskey body) =>
        {
            if (string.IsNullOrEmpty(body.PublicKeyCredential?.Id))
            {
                return GraphError(400, "badRequest", "publicKeyCredential is required.");
            }

            lock (seed)
            {
                var found = FindUser(seed, user);
                if (found == null)
                {
                    return UserNotFound(user);
                }

                // The passkey is stored without any attestation check, and its model and AAGUID
                // are fixed values, whereas Graph takes them from the verified registration.
                var passkey = new Passkey
                {
                    Id = body.PublicKeyCredential.Id,
                    DisplayName = body.DisplayName,
                    CreatedDateTime = DateTime.UtcNow,
                    Model = "Unknown",
                    AaGuid = Guid.Empty.ToString()
                };
                found.Passkeys.Add(passkey);
                return Results.Json(passkey, statusCode: 201);
            }
        });

        graph.MapDelete("/users/{user}/authentication/fido2Methods/{id}", (string user, string id) =>
        {
            lock (seed)
            {
                var found = FindUser(seed, user);
                if (found == null)
                {
                    return UserNotFound(user);
                }

                return found.Passkeys.RemoveAll(p => p.Id == id) > 0
                    ? Results.NoContent()
                    : GraphError(404, "itemNotFound", $"The passkey '{id}' does not exist.");
            }
        });

        return app;
    }

    private static NewUser FindUser(Seed seed, string idOrUpn)
    {
        return seed.Users.FirstOrDefault(u => u.Id == idOrUpn || string.Equals(u.UserPrincipalName, idOrUpn, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A user as Graph shows it: without password or passkeys.
    /// </summary>
    private static object UserJson(NewUser user)
    {
        return new { user.Id, user.AccountEnabled, user.DisplayName, user.UserPrincipalName, user.MailNickname, user.GivenName, user.Surname, user.EmployeeId, user.Department, user.JobTitle };
    }

    private static IResult UserNotFound(string user)
    {
        return GraphError(404, "Request_ResourceNotFound", $"Resource '{user}' does not exist or one of its queried reference-property objects are not present.");
    }

    private static IResult GraphError(int status, string code, string message)
    {
        return Results.Json(new { error = new { code, message } }, statusCode: status);
    }

    private class Seed
    {
        public string TenantId { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public List<Domain> Domains { get; set; } = new List<Domain>();

        public List<NewUser> Users { get; set; } = new List<NewUser>();
    }

    private class Domain
    {
        public string Id { get; set; }

        public bool IsDefault { get; set; }

        public bool IsVerified { get; set; }
    }

    public class NewUser
    {
        public string Id { get; set; }

        public bool AccountEnabled { get; set; }

        public string DisplayName { get; set; }

        public string UserPrincipalName { get; set; }

        public string MailNickname { get; set; }

        public string GivenName { get; set; }

        public string Surname { get; set; }

        public string EmployeeId { get; set; }

        public string Department { get; set; }

        public string JobTitle { get; set; }

        public PasswordProfile PasswordProfile { get; set; }

        public List<Passkey> Passkeys { get; set; } = new List<Passkey>();
    }

    public class PasswordProfile
    {
        public bool ForceChangePasswordNextSignIn { get; set; }

        public string Password { get; set; }
    }

    public class Passkey
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public DateTime CreatedDateTime { get; set; }

        public string Model { get; set; }

        public string AaGuid { get; set; }
    }

    public class NewPasskey
    {
        public string DisplayName { get; set; }

        public PublicKeyCredentialBody PublicKeyCredential { get; set; }
    }

    public class PublicKeyCredentialBody
    {
        public string Id { get; set; }
    }
}
