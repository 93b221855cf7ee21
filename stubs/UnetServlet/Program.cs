// Stand-in for the prediction server that src/SaBiNA.cs posts to (/unet/UnetServlet?n=NETWORK&...&job=JOB).
// The real server cannot be had: this one keeps its data in memory, answers only the five jobs the client sends
// and computes each answer from what the client sent. It does not check the password parameter p.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

var app = WebApplication.Create(args);
var spectra = new Dictionary<string, byte[]>();
var entries = new List<XElement>();
var instruments = new Dictionary<string, string>();

app.MapPost("/unet/UnetServlet", async (HttpRequest request) =>
{
    var q = request.Query;
    string network = q["n"].ToString();
    switch (q["job"].ToString())
    {
        case "uploadspectrafile":
            IFormFile file = (await request.ReadFormAsync()).Files["File"];
            if (file == null) return Results.BadRequest("no part named File");
            using (MemoryStream ms = new MemoryStream())
            {
                await file.CopyToAsync(ms);
                lock (spectra) spectra[network + "/" + file.FileName] = ms.ToArray();
            }
            return Results.Text("stored " + file.FileName);
        case "runPrediction":
            string name = q["filename"].ToString();
            byte[] data;
            lock (spectra) spectra.TryGetValue(network + "/" + name, out data);
            List<double> values = new List<double>();
            foreach (string word in Encoding.ASCII.GetString(data ?? new byte[0]).Split(new[] { ' ', '\t', '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) values.Add(v);
            }
            if (values.Count == 0) return Results.Text("no prediction for " + name);
            lock (entries)
            {
                entries.Add(new XElement("entry",
                    new XAttribute("id", entries.Count + 1),
                    new XAttribute("date", DateTime.Now.ToString("yyyy-MM-dd")),
                    new XAttribute("code", name.Substring(0, 2)),
                    new XAttribute("instrument", q["sn"].ToString()),
                    new XAttribute("file", name),
                    new XAttribute("network", network),
                    new XAttribute("count", values.Count),
                    new XAttribute("mean", values.Average().ToString(CultureInfo.InvariantCulture))));
            }
            return Results.Text("predicted " + name);
        case "getproductentries":
            string from = q["fromdate"].ToString(), code = q["code"].ToString(), inst = q["selInst"].ToString();
            bool ignore = q["ignore"] == "true";
            int limit = int.TryParse(q["limit"], out int l) ? l : int.MaxValue;
            List<XElement> found;
            lock (entries)
            {
                found = entries.Where(e => (string)e.Attribute("network") == network && (string)e.Attribute("code") == code
                        && string.CompareOrdinal((string)e.Attribute("date"), from) >= 0 && (ignore || (string)e.Attribute("instrument") == inst))
                    .Reverse().Take(limit).ToList();
            }
            return Block(new XElement("unet", new XElement("errors"),
                new XElement("getproductentries", new XAttribute("attributes", 8), new XAttribute("entries", found.Count), found)));
        case "setInstrumentEntry":
            lock (instruments) instruments[q["sn"].ToString()] = q["array"].ToString();
            return Results.Text("kept " + q["sn"]);
        case "getinstrument":
            string sn = q["sn"].ToString(), array;
            lock (instruments) instruments.TryGetValue(sn, out array);
            if (array == null) return Block(new XElement("unet", new XElement("errors", new XElement("error", "unknown instrument"))));
            return Block(new XElement("unet", new XElement("errors"), new XElement("instrument", new XAttribute("sn", sn), new XAttribute("array", array))));
        default:
            return Results.BadRequest("unknown job");
    }
});

app.Run();

// The client's protocol: the document compressed with zlib, in base64 with '-' for '+' and '_' for '/', between <block> tags.
static IResult Block(XElement document)
{
    MemoryStream ms = new MemoryStream();
    using (ZLibStream zlib = new ZLibStream(ms, CompressionLevel.Optimal))
    {
        zlib.Write(Encoding.ASCII.GetBytes(document.ToString(SaveOptions.DisableFormatting)));
    }
    return Results.Text("<block>" + Convert.ToBase64String(ms.ToArray()).Replace('+', '-').Replace('/', '_') + "</block>");
}
