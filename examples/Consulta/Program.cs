// Ejemplo: resuelve el servidor, valida la licencia y consulta el precio de un código de barras.
using VellaVio;

if (args.Length < 2)
{
    Console.Error.WriteLine("Uso: dotnet run --project examples/Consulta -- <servidor> <código de barras>");
    // Exit code 2 marks wrong usage; connection, license and lookup failures below return 1, and
    // success returns 0.
    return 2;
}

var cfg = AppConfig.Load();
cfg.ServerUrl = args[0];
using var api = new ApiClient(cfg);
// A loaded config may still hold a base URL resolved on an earlier run, so clearing it makes
// resolution start from args[0].
api.ClearResolution();
if (!await api.ResolveEndpointAsync())
{
    Console.Error.WriteLine("No se puede conectar con el servidor " + args[0] + ".");
    return 1;
}

var license = await api.ValidateLicenseAsync();
if (!license.Authorized)
{
    Console.Error.WriteLine(license.FriendlyMessage);
    Console.Error.WriteLine(license.TechnicalMessage);
    return 1;
}

var init = await api.InitAsync();
var currency = CurrencyInfo.FromConfig(init?["config"]?["currency"]);
var result = await api.LookupAsync(args[1], "barcode");
// Comparing with true treats a null reply, a missing found flag and found false all as not found.
if (result?["found"]?.GetValue<bool>() != true)
{
    Console.WriteLine("Producto no encontrado: " + args[1]);
    return 1;
}
var product = result["product"]!;
Console.WriteLine(product["name"] + "  " + currency.Format(product["price"]!.GetValue<double>()));
return 0;
