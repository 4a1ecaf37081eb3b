// A stand-in for the status server that the viewer reads (rensea.com and api.solraro.com, the
// same XML API), which can't be reached from here. It serves the statuses of statuses.txt and the
// pictures beside it, and keeps uploaded pictures in memory. No request needs credentials.
// Usage: StatusServer [prefix], the prefix defaulting to http://127.0.0.1:8080/
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
string dataDir = AppContext.BaseDirectory;
var statuses = new List<Status>();
// Each line: id, status_type, created_at, user name, conversation (0: none), picture file (-: none), text.
foreach (string line in File.ReadAllLines(Path.Combine(dataDir, "statuses.txt")))
{
    string[] field = line.Split('\t');
    byte[]? picture = field[5] == "-" ? null : File.ReadAllBytes(Path.Combine(dataDir, "pictures", field[5]));
    statuses.Add(new Status(long.Parse(field[0]), field[1], field[2], field[3], long.Parse(field[4]), field[6],
        picture, Path.GetExtension(field[5])));
}

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("Status server listening on " + prefix);
while (true)
{
    HttpListenerContext context = listener.GetContext();
    try
    {
        Answer(context.Request, context.Response);
    }
    catch (Exception e)
    {
        Console.WriteLine(e);
        context.Response.StatusCode = 500;
    }
    context.Response.Close();
}

void Answer(HttpListenerRequest request, HttpListenerResponse response)
{
    string path = request.Url!.AbsolutePath;
    string host = request.Url.GetLeftPart(UriPartial.Authority);
    Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
    XElement? answer = null;
    if (request.HttpMethod == "POST" && path == "/statuses/update.xml")
    {
        var body = new MemoryStream();
        request.InputStream.CopyTo(body);
        Status? uploaded = Upload(body.ToArray(), request.ContentType);
        if (uploaded == null)
        {
            response.StatusCode = 400;
            return;
        }
        statuses.Add(uploaded);
        answer = ToXml(uploaded, host);
    }
    else if (path == "/statuses/public_timeline.xml")
    {
        int count = int.Parse(request.QueryString["count"] ?? "20");
        long sinceId = long.Parse(request.QueryString["since_id"] ?? "0");
        answer = new XElement("statuses", statuses.Where(s => s.Id > sinceId).OrderByDescending(s => s.Id)
            .Take(count).Select(s => ToXml(s, host)));
    }
    else if (Find(path, "/statuses/show/") is Status shown)
    {
        answer = ToXml(shown, host);
    }
    else if (Find(path, "/conversations/show_by_status/") is Status first)
    {
        // A status in no conversation is a conversation of its own.
        answer = new XElement("statuses", statuses
            .Where(s => s == first || (first.Conversation != 0 && s.Conversation == first.Conversation))
            .OrderBy(s => s.Id).Select(s => ToXml(s, host)));
    }
    else if (Find(path, "/pictures/") is Status pictured && pictured.Picture != null)
    {
        Send(response, "image/" + pictured.Extension.TrimStart('.'), pictured.Picture);
        return;
    }
    if (answer == null)
    {
        response.StatusCode = 404;
        return;
    }
    Send(response, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(answer.ToString()));
}

// The status whose id is the file name after head in path, as in /statuses/show/5.xml.
Status? Find(string path, string head)
{
    if (!path.StartsWith(head) || !long.TryParse(Path.GetFileNameWithoutExtension(path), out long id))
        return null;
    return statuses.FirstOrDefault(s => s.Id == id);
}

// A new picture status from a multipart form: the boundary comes from the content type, the
// form must end with its closing delimiter, and the picture is the part with a filename.
Status? Upload(byte[] body, string? contentType)
{
    // Led by a line break, so that every delimiter, the first too, follows one; text[i] is body[i - 2].
    string text = "\r\n" + Encoding.Latin1.GetString(body);
    string delimiter = "\r\n--" + (contentType ?? "").Split("boundary=").Last();
    if (!text.Contains(delimiter + "--"))
        return null;
    int at = text.IndexOf(delimiter);
    while (!text.Substring(at + delimiter.Length).StartsWith("--"))
    {
        int head = at + delimiter.Length + 2;
        int blank = text.IndexOf("\r\n\r\n", head);
        int next = text.IndexOf(delimiter, head);
        if (blank < 0 || blank > next)
            return null;
        Match fileName = Regex.Match(text[head..blank], "filename=\"([^\"]*)\"");
        if (fileName.Success)
            return new Status(statuses.Max(s => s.Id) + 1, "PICTURE", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                "anonymous", 0, "", body[(blank + 2)..(next - 2)], Path.GetExtension(fileName.Groups[1].Value));
        at = next;
    }
    return null;
}

XElement ToXml(Status status, string host)
{
    var xml = new XElement("status",
        new XElement("id", status.Id),
        new XElement("status_type", status.Type),
        new XElement("created_at", status.CreatedAt),
        new XElement("text", status.Text),
        new XElement("user", new XElement("name", status.User)));
    if (status.Picture != null)
    {
        string url = host + "/pictures/" + status.Id + status.Extension;
        xml.Add(new XElement("original_url", url), new XElement("thumbnail", url));
    }
    return xml;
}

static void Send(HttpListenerResponse response, string contentType, byte[] content)
{
    response.ContentType = contentType;
    response.ContentLength64 = content.Length;
    response.OutputStream.Write(content);
}

record Status(long Id, string Type, string CreatedAt, string User, long Conversation, string Text,
    byte[]? Picture, string Extension);
