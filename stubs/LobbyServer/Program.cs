// Stand-in for the game's lobby web service (GetLobbyEntries.php, SetLobbyEntries.php) and for the address
// check at checkip.dyndns.org. Players reach it as their http_proxy; it listens on 127.0.0.1 on the port given.
// Usage: LobbyServer PORT
using Microsoft.Data.Sqlite;

SqliteConnection db = new SqliteConnection("Data Source=:memory:");
db.Open();
Run("CREATE TABLE HorrorLobby (lobbyname TEXT, ip TEXT, lan TEXT, port INTEGER)", FormCollection.Empty);

WebApplication app = WebApplication.Create();

// The address check: the caller's address as this server sees it
app.Use(next => context => context.Request.Host.Host == "checkip.dyndns.org"
    ? context.Response.WriteAsync("<html><body>Current IP Address: " + context.Connection.RemoteIpAddress + "</body></html>")
    : next(context));

// The rows' fields joined by "<:>", the rows by "<|>"; "0" when there is no row
app.MapPost("/GetLobbyEntries.php", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    List<string> rows = new List<string>();
    lock (db)
    {
        SqliteCommand select = db.CreateCommand();
        select.CommandText = $"SELECT {string.Join(", ", form["sel"].ToString().Split(',').Select(Name))} FROM {Name(form["table"])}";
        using SqliteDataReader reader = select.ExecuteReader();
        while (reader.Read())
            rows.Add(string.Join("<:>", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
    }
    return rows.Count == 0 ? "0" : string.Join("<|>", rows);
});

// Publishes a room (action "insert": lobbyname, ip, lan, port) or deletes one (action "delete": ip, port);
// "1" when the statement ran, else the error's text
app.MapPost("/SetLobbyEntries.php", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    try
    {
        Run(form["action"] == "delete"
            ? "DELETE FROM HorrorLobby WHERE ip = $ip AND port = $port"
            : "INSERT INTO HorrorLobby (lobbyname, ip, lan, port) VALUES ($lobbyname, $ip, $lan, $port)", form);
        return "1";
    }
    catch (SqliteException e)
    {
        return e.Message;
    }
});

app.Run("http://127.0.0.1:" + args[0]);

// The statement with each form field as its parameter
void Run(string sql, IFormCollection form)
{
    lock (db)
    {
        SqliteCommand command = db.CreateCommand();
        command.CommandText = sql;
        foreach (var field in form)
            command.Parameters.AddWithValue("$" + field.Key, field.Value.ToString());
        command.ExecuteNonQuery();
    }
}

// A column or table name, quoted
string Name(string name)
{
    return "\"" + name.Trim().Replace("\"", "\"\"") + "\"";
}
