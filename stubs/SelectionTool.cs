// Stand-in for the manufacturer's online product selection tool (a server with its page): it searches a
// catalogue file of a few products on the console and answers with the picked product's data.
using System;
using System.IO;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace SelectionTool
{
    public static class ProductSelectionTool
    {
        // The user searches by code or name until one product matches: its product data set as JSON, or
        // null when the user answers empty (cancel).
        public static string Show(string manufacturerName)
        {
            string folder = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ProductSelectionTool).Assembly.CodeBase).LocalPath), "SelectionTool");
            JArray catalogue = JArray.Parse(File.ReadAllText(Path.Combine(folder, "catalogue.json")));

            while (true)
            {
                Console.WriteLine($"{manufacturerName} selection tool: search by product code or name (empty = cancel)");
                string query = Console.ReadLine()?.Trim();
                if (string.IsNullOrEmpty(query)) return null;

                var found = catalogue.Where(p => $"{p["ProductCode"]} {p["Name"]}".IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (found.Count == 1)
                {
                    Console.WriteLine($"Picked {found[0]["ProductCode"]} {found[0]["Name"]}");
                    var productData = new JObject
                    {
                        ["FamilyFile"] = Path.Combine(folder, (string)found[0]["FamilyFile"]),
                        ["CustomData"] = found[0]["CustomData"].ToString(Newtonsoft.Json.Formatting.None),
                    };
                    return new JObject { ["ProductDataList"] = new JArray(productData) }.ToString();
                }
                Console.WriteLine(found.Count == 0 ? "No product found." : string.Join(Environment.NewLine, found.Select(p => $"  {p["ProductCode"]} {p["Name"]}")));
            }
        }
    }
}
