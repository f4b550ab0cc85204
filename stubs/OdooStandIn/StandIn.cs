// Stand-in del servidor Odoo: hace el trabajo de sus módulos de consulta de productos
// (velvonor_product_consultation) y de licencia (velvonor_mobile_license) sobre el catálogo pequeño
// de catalog.json. No es Odoo: solo las rutas JSON-RPC que llama ApiClient. La licencia siempre se rechaza.
using System.Text.Json.Nodes;

namespace OdooStandIn;

public static class StandIn
{
    private const string Consultation = "/velvonor_product_consultation/api/";

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Arma la aplicación (las pruebas la inician en el mismo proceso).</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")))!;
        var products = catalog["products"]!.AsArray().Select(p => p!.AsObject()).ToList();
        var png = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "placeholder.png"));
        JsonObject? ById(int id) => products.FirstOrDefault(x => x["id"]!.GetValue<int>() == id);
        JsonNode Config() => new JsonObject { ["currency"] = catalog["currency"]!.DeepClone() };

        // Ningún token, ajuste ni bandera hace que este stand-in autorice.
        MapRpc(app, "/velvonor_mobile_license/api/validate",
            _ => new JsonObject { ["authorized"] = false, ["error"] = "invalid_token" });

        // Rutas del kiosco: todas exigen el token del kiosco.
        void MapKiosk(string route, Func<JsonObject, JsonNode> handler) => MapRpc(app, Consultation + route, p =>
        {
            var token = p["token"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(token) || token != catalog["kiosk_token"]!.GetValue<string>())
            {
                throw new InvalidOperationException("Token de kiosco inválido o vacío.");
            }
            return handler(p);
        });

        MapKiosk("init", _ => new JsonObject { ["config"] = Config(), ["server_time"] = Now() });

        MapKiosk("lookup", p =>
        {
            var query = (p["query"]?.GetValue<string>() ?? "").Trim();
            var hit = query.Length == 0 ? null : p["mode"]?.GetValue<string>() == "barcode"
                ? products.FirstOrDefault(x => Text(x, "barcode") == query || Text(x, "code") == query)
                : products.FirstOrDefault(x => Text(x, "name").Contains(query, StringComparison.OrdinalIgnoreCase));
            return hit == null
                ? new JsonObject { ["found"] = false }
                : new JsonObject { ["found"] = true, ["product"] = Product(hit) };
        });

        MapKiosk("suggest", p =>
        {
            var query = (p["query"]?.GetValue<string>() ?? "").Trim();
            var items = products
                .Where(x => Text(x, "name").Contains(query, StringComparison.OrdinalIgnoreCase)
                            || Text(x, "code").Contains(query, StringComparison.OrdinalIgnoreCase))
                .Take(8)
                .Select(x => (JsonNode)new JsonObject { ["id"] = x["id"]!.DeepClone(), ["name"] = Text(x, "name"), ["code"] = Text(x, "code") });
            return new JsonObject { ["items"] = new JsonArray(items.ToArray()), ["config"] = Config() };
        });

        MapKiosk("product", p =>
        {
            var id = p["product_id"]?.GetValue<int>() ?? 0;
            var hit = ById(id) ?? throw new InvalidOperationException("El producto " + id + " no existe.");
            return new JsonObject { ["product"] = Product(hit) };
        });

        MapKiosk("updates", p =>
        {
            // write_date y last_sync van en el formato fijo de Odoo: se comparan como texto.
            var lastSync = p["last_sync"]?.GetValue<string>() ?? "";
            var changed = products.Where(x => string.CompareOrdinal(Text(x, "write_date"), lastSync) > 0).ToList();
            var currentId = p["current_product_id"]?.GetValue<int>() ?? 0;
            var current = changed.FirstOrDefault(x => x["id"]!.GetValue<int>() == currentId);
            return new JsonObject
            {
                ["changed_ids"] = new JsonArray(changed.Select(x => x["id"]!.DeepClone()).ToArray()),
                ["product"] = current == null ? null : Product(current),
                ["server_time"] = Now(),
            };
        });

        // Every existing product id gets the same placeholder.png bytes, and the unique query
        // value is ignored, whereas Odoo's /web/image route serves the record's own stored image.
        app.MapGet("/web/image/product.product/{id:int}/image_512", (int id) =>
            ById(id) != null ? Results.File(png, "image/png") : Results.NotFound());
        return app;
    }

    /// <summary>POST JSON-RPC 2.0: <c>params</c> → <c>result</c>, o <c>error</c> como lo devuelve Odoo.</summary>
    private static void MapRpc(WebApplication app, string path, Func<JsonObject, JsonNode> handler) =>
        app.MapPost(path, async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body).ConfigureAwait(false);
            var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = body?["id"]?.DeepClone() };
            try
            {
                reply["result"] = handler(body?["params"] as JsonObject ?? new JsonObject());
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException becomes a JSON-RPC error here; any other
                // exception leaves the handler as a plain HTTP 500, while Odoo wraps other server
                // exceptions in this same error envelope.
                reply["error"] = new JsonObject
                {
                    ["code"] = 200,
                    ["message"] = "Odoo Server Error",
                    ["data"] = new JsonObject { ["name"] = "odoo.exceptions.UserError", ["message"] = ex.Message },
                };
            }
            return Results.Content(reply.ToJsonString(), "application/json");
        });

    private static JsonObject Product(JsonObject p)
    {
        var product = (JsonObject)p.DeepClone();
        var unique = new string(Text(p, "write_date").Where(char.IsDigit).ToArray());
        product["image_url"] = "/web/image/product.product/" + p["id"] + "/image_512?unique=" + unique;
        return product;
    }

    private static string Text(JsonObject p, string name) => p[name]?.GetValue<string>() ?? "";

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
}
