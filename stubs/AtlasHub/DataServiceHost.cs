// Stand-in for the suite's OData data service: serves the rows of the data file over HttpListener in
// Atom, as the framework's WCF Data Services client (System.Data.Services.Client) speaks it, with the
// library's DataService entity classes as its rows.
namespace ZALNERO.Atlas.Hub
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Services.Common;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;
    using ZALNERO.Atlas.Adapter.DataService;

    public class DataServiceHost
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        private static readonly XNamespace Edmx = "http://schemas.microsoft.com/ado/2007/06/edmx";
        private static readonly XNamespace Edm = "http://schemas.microsoft.com/ado/2008/09/edm";
        private const string Related = "http://schemas.microsoft.com/ado/2007/08/dataservices/related/";

        private readonly HttpListener listener = new HttpListener();
        private readonly string root;
        private readonly int pageSize;
        private readonly Dictionary<string, Type> types;
        private readonly Dictionary<string, List<object>> sets;

        /// <summary>
        /// Reads the rows: one element a row, named after its entity set, with an attribute a
        /// property; a collection property lists the keys of its rows, separated by spaces.
        /// </summary>
        public DataServiceHost(string root, int pageSize, XElement data)
        {
            this.root = root;
            this.pageSize = pageSize;
            this.types = typeof(AtlasEntities).Assembly.GetTypes()
                .Where(t => t.Namespace == typeof(AtlasEntities).Namespace && t.GetCustomAttribute<DataServiceKeyAttribute>() != null)
                .ToDictionary(t => t.Name);
            this.sets = this.types.Keys.ToDictionary(name => name, name => new List<object>());

            var links = new List<Tuple<object, PropertyInfo, string>>();
            foreach (var element in data?.Elements() ?? Enumerable.Empty<XElement>())
            {
                var type = this.types[element.Name.LocalName];
                var row = Activator.CreateInstance(type);
                foreach (var attribute in element.Attributes())
                {
                    var property = type.GetProperty(attribute.Name.LocalName);
                    if (IsCollection(property))
                        links.Add(Tuple.Create(row, property, attribute.Value));
                    else
                        property.SetValue(row, Parse(attribute.Value, property.PropertyType));
                }

                this.sets[type.Name].Add(row);
            }

            foreach (var link in links)
            {
                var target = link.Item2.PropertyType.GetGenericArguments()[0];
                var list = (IList)link.Item2.GetValue(link.Item1);
                foreach (var key in link.Item3.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    list.Add(this.Find(target.Name, new[] { Format(Parse(key, KeyProperties(target)[0].PropertyType)) }));
            }
        }

        public bool IsListening => this.listener.IsListening;

        public void Start()
        {
            this.listener.Prefixes.Add(this.root);
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                var context = this.listener.GetContext();
                try
                {
                    this.Handle(context);
                }
                catch (Exception e)
                {
                    // Failures go back as status 500 with the bare message as plain text, whereas
                    // an OData service wraps errors in an XML error element with code and message.
                    Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            Console.WriteLine($"{request.HttpMethod} {request.Url} UserId={request.Headers["UserId"]} ApplicationId={request.Headers["ApplicationId"]}");
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath).Substring(new Uri(this.root).AbsolutePath.Length).Trim('/');
            if (path == "$metadata")
            {
                Reply(context, 200, "application/xml;charset=utf-8", Bytes(this.Metadata()));
                return;
            }

            var segments = path.Split('/');
            // A $batch request fails this pattern and is answered 404, whereas OData services
            // accept batches posted to $batch.
            var first = Regex.Match(segments[0], @"^(\w+)(?:\((.*)\))?$");
            var setName = first.Groups[1].Value;
            if (!first.Success || !this.sets.ContainsKey(setName))
            {
                Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("No such resource."));
                return;
            }

            object entity = null;
            if (first.Groups[2].Value != string.Empty)
            {
                entity = this.Find(setName, first.Groups[2].Value);
                if (entity == null)
                {
                    Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("No such entity."));
                    return;
                }
            }

            // POST is the only write served here. PUT, MERGE and DELETE fall through and are
            // answered as reads, whereas an OData service updates or deletes the addressed entity.
            if (request.HttpMethod == "POST")
            {
                var body = XDocument.Load(request.InputStream).Root;
                if (entity != null && segments.Length == 3 && segments[1] == "$links")
                {
                    ((IList)entity.GetType().GetProperty(segments[2]).GetValue(entity)).Add(this.FindByLink(body.Value));
                    Reply(context, 204, null, null);
                    return;
                }

                var created = this.Create(setName, body);
                context.Response.Headers["Location"] = this.root + EditLink(created);
                Reply(context, 201, "application/atom+xml;charset=utf-8", Bytes(this.Entry(created, true)));
                return;
            }

            if (entity != null && segments.Length == 1)
            {
                Reply(context, 200, "application/atom+xml;charset=utf-8", Bytes(this.Entry(entity, true)));
                return;
            }

            IEnumerable<object> rows = this.sets[setName];
            var rest = segments.Skip(1).ToList();
            if (entity != null && rest.Count > 0 && rest[0] != "$count")
            {
                // A $links segment on a GET fails here and gives 500, whereas OData answers it
                // with the URIs of the related rows.
                rows = ((IEnumerable)entity.GetType().GetProperty(rest[0].TrimEnd('(', ')')).GetValue(entity)).Cast<object>();
                rest.RemoveAt(0);
            }

            // $expand, $select and $inlinecount are parsed but never applied, so entries never
            // inline related rows and always carry every property, unlike OData, which honours all
            // three.
            var options = ParseQuery(request.Url.Query);
            var result = Query(rows, options).ToList();
            if (rest.Count == 1 && rest[0] == "$count")
            {
                Reply(context, 200, "text/plain;charset=utf-8", Encoding.UTF8.GetBytes(result.Count.ToString(CultureInfo.InvariantCulture)));
                return;
            }

            options.TryGetValue("$skiptoken", out var token);
            var offset = token == null ? 0 : int.Parse(token, CultureInfo.InvariantCulture);
            var feed = new XElement(
                Atom + "feed",
                new XAttribute(XNamespace.Xml + "base", this.root),
                new XAttribute(XNamespace.Xmlns + "d", D),
                new XAttribute(XNamespace.Xmlns + "m", M),
                new XElement(Atom + "id", this.root + path),
                new XElement(Atom + "title", new XAttribute("type", "text"), path),
                new XElement(Atom + "updated", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)),
                new XElement(Atom + "link", new XAttribute("rel", "self"), new XAttribute("title", path), new XAttribute("href", path)),
                result.Skip(offset).Take(this.pageSize).Select(r => this.Entry(r, false)));
            if (offset + this.pageSize < result.Count)
            {
                options["$skiptoken"] = (offset + this.pageSize).ToString(CultureInfo.InvariantCulture);
                var query = string.Join("&", options.Select(o => o.Key + "=" + Uri.EscapeDataString(o.Value)));
                feed.Add(new XElement(Atom + "link", new XAttribute("rel", "next"), new XAttribute("href", this.root + path + "?" + query)));
            }

            Reply(context, 200, "application/atom+xml;charset=utf-8", Bytes(feed));
        }

        /// <summary>
        /// Applies $filter (eq, joined by and), $orderby, $skip and $top, in that order.
        /// </summary>
        private static IEnumerable<object> Query(IEnumerable<object> rows, Dictionary<string, string> options)
        {
            if (options.TryGetValue("$filter", out var filter))
            {
                foreach (var clause in Regex.Split(filter, " and "))
                {
                    // Only eq clauses joined by and are understood. Here ne, gt, lt, or, not and
                    // functions throw and are answered with 500, whereas OData evaluates them.
                    var comparison = Regex.Match(clause.Trim('(', ')', ' '), @"^([\w/]+) eq (.+)$");
                    if (!comparison.Success)
                        throw new NotSupportedException("Only eq comparisons joined by and are served: " + filter);
                    var value = Format(ParseLiteral(comparison.Groups[2].Value));
                    rows = rows.Where(r => Format(Resolve(r, comparison.Groups[1].Value)) == value).ToList();
                }
            }

            if (options.TryGetValue("$orderby", out var orderBy))
            {
                IOrderedEnumerable<object> ordered = null;
                foreach (var part in orderBy.Split(','))
                {
                    var words = part.Trim().Split(' ');
                    Func<object, object> key = r => Resolve(r, words[0]);
                    var descending = words.Length > 1 && words[1] == "desc";
                    ordered = ordered == null
                        ? (descending ? rows.OrderByDescending(key, Comparer<object>.Default) : rows.OrderBy(key, Comparer<object>.Default))
                        : (descending ? ordered.ThenByDescending(key, Comparer<object>.Default) : ordered.ThenBy(key, Comparer<object>.Default));
                }

                rows = ordered;
            }

            if (options.TryGetValue("$skip", out var skip))
                rows = rows.Skip(int.Parse(skip, CultureInfo.InvariantCulture));
            if (options.TryGetValue("$top", out var top))
                rows = rows.Take(int.Parse(top, CultureInfo.InvariantCulture));
            return rows;
        }

        private object Create(string setName, XElement entry)
        {
            var type = this.types[setName];
            var row = Activator.CreateInstance(type);
            foreach (var element in entry.Descendants(M + "properties").First().Elements())
            {
                var property = type.GetProperty(element.Name.LocalName);
                if (property != null)
                    property.SetValue(row, (string)element.Attribute(M + "null") == "true" ? null : Parse(element.Value, property.PropertyType));
            }

            // Links to rows that exist already come inside the entry.
            foreach (var link in entry.Elements(Atom + "link").Where(l => ((string)l.Attribute("rel")).StartsWith(Related)))
                ((IList)type.GetProperty(((string)link.Attribute("rel")).Substring(Related.Length)).GetValue(row)).Add(this.FindByLink((string)link.Attribute("href")));

            var keys = KeyProperties(type);
            if (keys.Length == 1 && keys[0].PropertyType == typeof(int) && (int)keys[0].GetValue(row) == 0)
                keys[0].SetValue(row, this.sets[setName].Select(r => (int)keys[0].GetValue(r)).DefaultIfEmpty().Max() + 1);
            this.sets[setName].Add(row);
            return row;
        }

        private object FindByLink(string uri)
        {
            var target = Regex.Match(uri.Substring(uri.LastIndexOf('/') + 1), @"^(\w+)\((.*)\)$");
            return this.Find(target.Groups[1].Value, target.Groups[2].Value);
        }

        /// <summary>
        /// Finds a row by the key of its URI: a literal, or name=literal pairs.
        /// </summary>
        private object Find(string setName, string keyLiterals)
        {
            return this.Find(setName, keyLiterals.Split(',').Select(k => Format(ParseLiteral(k.Substring(k.IndexOf('=') + 1)))).ToArray());
        }

        private object Find(string setName, string[] keyValues)
        {
            var keys = KeyProperties(this.types[setName]);
            return this.sets[setName].FirstOrDefault(r => keys.Select(k => Format(k.GetValue(r))).SequenceEqual(keyValues));
        }

        private XElement Entry(object row, bool root)
        {
            var type = row.GetType();
            var edit = EditLink(row);
            var entry = new XElement(
                Atom + "entry",
                new XElement(Atom + "id", this.root + edit),
                new XElement(Atom + "title", new XAttribute("type", "text")),
                new XElement(Atom + "updated", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)),
                new XElement(Atom + "author", new XElement(Atom + "name")),
                new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("title", type.Name), new XAttribute("href", edit)),
                type.GetProperties().Where(IsCollection).Select(p => new XElement(
                    Atom + "link",
                    new XAttribute("rel", Related + p.Name),
                    new XAttribute("type", "application/atom+xml;type=feed"),
                    new XAttribute("title", p.Name),
                    new XAttribute("href", edit + "/" + p.Name))),
                new XElement(Atom + "category", new XAttribute("term", type.FullName), new XAttribute("scheme", "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme")),
                new XElement(
                    Atom + "content",
                    new XAttribute("type", "application/xml"),
                    new XElement(M + "properties", type.GetProperties().Where(p => !IsCollection(p)).Select(p => new XElement(
                        D + p.Name,
                        new XAttribute(M + "type", EdmType(p.PropertyType)),
                        p.GetValue(row) == null ? new XAttribute(M + "null", "true") : null,
                        Format(p.GetValue(row)))))));
            if (root)
            {
                entry.Add(new XAttribute(XNamespace.Xml + "base", this.root), new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M));
            }

            return entry;
        }

        /// <summary>
        /// The schema lists only scalar properties, keys and sets, with no NavigationProperty or
        /// Association elements, so related collections do not appear in $metadata as they do in a
        /// real service's schema.
        /// </summary>
        private XElement Metadata()
        {
            var ns = typeof(AtlasEntities).Namespace;
            return new XElement(
                Edmx + "Edmx",
                new XAttribute("Version", "1.0"),
                new XAttribute(XNamespace.Xmlns + "edmx", Edmx),
                new XElement(
                    Edmx + "DataServices",
                    new XAttribute(XNamespace.Xmlns + "m", M),
                    new XAttribute(M + "DataServiceVersion", "1.0"),
                    new XElement(
                        Edm + "Schema",
                        new XAttribute("Namespace", ns),
                        this.types.Values.Select(t => new XElement(
                            Edm + "EntityType",
                            new XAttribute("Name", t.Name),
                            new XElement(Edm + "Key", KeyProperties(t).Select(k => new XElement(Edm + "PropertyRef", new XAttribute("Name", k.Name)))),
                            t.GetProperties().Where(p => !IsCollection(p)).Select(p => new XElement(
                                Edm + "Property",
                                new XAttribute("Name", p.Name),
                                new XAttribute("Type", EdmType(p.PropertyType)),
                                new XAttribute("Nullable", !p.PropertyType.IsValueType || Nullable.GetUnderlyingType(p.PropertyType) != null))))),
                        new XElement(
                            Edm + "EntityContainer",
                            new XAttribute("Name", nameof(AtlasEntities)),
                            new XAttribute(M + "IsDefaultEntityContainer", "true"),
                            this.types.Keys.Select(n => new XElement(Edm + "EntitySet", new XAttribute("Name", n), new XAttribute("EntityType", ns + "." + n)))))));
        }

        private static string EditLink(object row)
        {
            var keys = KeyProperties(row.GetType());
            var literals = keys.Select(k =>
            {
                var value = k.GetValue(row);
                var literal = value is Guid ? $"guid'{value}'" : value is string ? $"'{value}'" : Format(value);
                return keys.Length == 1 ? literal : k.Name + "=" + literal;
            });
            return row.GetType().Name + "(" + string.Join(",", literals) + ")";
        }

        private static PropertyInfo[] KeyProperties(Type type)
        {
            return type.GetCustomAttribute<DataServiceKeyAttribute>().KeyNames.Select(type.GetProperty).ToArray();
        }

        private static bool IsCollection(PropertyInfo property)
        {
            return property.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(property.PropertyType);
        }

        private static object Resolve(object row, string path)
        {
            foreach (var name in path.Split('/'))
                row = row?.GetType().GetProperty(name).GetValue(row);
            return row;
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            return query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : string.Empty);
        }

        /// <summary>
        /// Typed literals such as datetime'...' are not recognised here and fall through to
        /// decimal.Parse, which throws, whereas OData accepts them.
        /// </summary>
        private static object ParseLiteral(string literal)
        {
            if (literal == "null")
                return null;
            if (literal == "true" || literal == "false")
                return literal == "true";
            if (literal.StartsWith("guid'"))
                return Guid.Parse(literal.Substring(5, literal.Length - 6));
            if (literal.StartsWith("'"))
                return literal.Substring(1, literal.Length - 2).Replace("''", "'");
            return decimal.Parse(literal.TrimEnd('L', 'M', 'm', 'D', 'd', 'F', 'f'), CultureInfo.InvariantCulture);
        }

        private static object Parse(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(Guid))
                return Guid.Parse(text);
            if (type == typeof(bool))
                return XmlConvert.ToBoolean(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The text of a value as it is written in an entry, and as values are compared.
        /// </summary>
        private static string Format(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case bool b:
                    return XmlConvert.ToString(b);
                case Guid g:
                    return g.ToString("D");
                case string s:
                    return s;
                default:
                    return Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string EdmType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type == typeof(int) ? "Edm.Int32" : type == typeof(bool) ? "Edm.Boolean" : type == typeof(Guid) ? "Edm.Guid" : "Edm.String";
        }

        private static byte[] Bytes(XElement element)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                    element.WriteTo(writer);
                return stream.ToArray();
            }
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            var response = context.Response;
            response.StatusCode = status;
            response.Headers["DataServiceVersion"] = "2.0;";
            if (body != null)
            {
                response.ContentType = contentType;
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }

            response.Close();
        }
    }
}
