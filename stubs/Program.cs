// Stand-ins for the servers that the program reaches over HTTP, which the program is pointed at with http_proxy:
// the listing site's search (/stingray/do/cacheable-gis-search), answered from a listings file, and the processing
// server (/gcserverproduction/Fuser.ashx), which only prints the list run that ended. Starts the SQL Server stand-in too.
// dotnet run --project stubs -- <database file> <schema.sql> <listings.tsv> [sql port, 1433] [web port, 8080]
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Stubs;

SqlServer.Start(args[0], args[1], args.Length > 3 ? int.Parse(args[3]) : 1433);
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls("http://127.0.0.1:" + (args.Length > 4 ? args[4] : "8080"));
builder.Logging.ClearProviders();
var app = builder.Build();
app.MapGet("/stingray/do/cacheable-gis-search", (string market) => Search(args[2], market));
app.MapGet("/gcserverproduction/Fuser.ashx", (string action, string list) => {
    Console.WriteLine(action + " " + list);
    return "OK";
});
app.Run();

// the group contents of the market's listings, then each listing: its address fields, then the others, then "fixer"
static string Search(string file, string market) {
    var lines = File.ReadAllLines(file).Select(l => l.Split('\t')).ToList();
    var names = lines[0];
    var listings = lines.Skip(1).Where(l => l[0] == market).ToList();
    var prices = listings.Select(l => decimal.TryParse(l[Array.IndexOf(names, "price_display")].Replace("$", "").Replace(",", ""), out var p) ? p : -1)
        .Where(p => p >= 0).OrderBy(p => p).DefaultIfEmpty(0).ToList();
    var text = "{}&&{\"resultCode\":0,\"payload\":{\"group_contents\":{\"count\":\"" + listings.Count + "\",\"median_price\":\"$" +
               prices[prices.Count / 2].ToString("N0") + "\",\"average_price\":\"$" + prices.Average().ToString("N0") +
               "\",\"low_price\":\"$" + prices[0].ToString("N0") + "\"},\"listings\":[";
    string[] address = { "number", "street", "type", "city", "state", "zip" };
    string Fields(string[] listing, bool inAddress) =>
        string.Join(",", names.Select((n, i) => (n, i)).Where(f => f.i > 0 && address.Contains(f.n) == inAddress)
            .Select(f => "\"" + f.n + "\":\"" + listing[f.i] + "\""));
    text += string.Join(",", listings.Select(l => "{\"address_data\":{" + Fields(l, true) + "},\"property\":{" + Fields(l, false) + ",\"fixer\":false}}"));
    return text + "]}}";
}
