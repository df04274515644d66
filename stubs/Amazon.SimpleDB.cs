// Stand-in for the Amazon SimpleDB client library, which no package registry serves. It holds only the
// members WelsaRa calls and keeps every domain in memory, one store per process shared by all clients.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Amazon.SimpleDB.Model;

namespace Amazon.SimpleDB
{
    public class AmazonSimpleDBConfig
    {
        public int MaxErrorRetry { get; set; }
    }

    public class AmazonSimpleDBException : Exception
    {
        public AmazonSimpleDBException(string message, string errorCode, HttpStatusCode statusCode) : base(message)
        {
            ErrorCode = errorCode;
            ErrorType = "Sender";
            StatusCode = statusCode;
            RequestId = Guid.NewGuid().ToString();
        }

        public string ErrorCode { get; private set; }
        public string ErrorType { get; private set; }
        public string BoxUsage { get; internal set; }
        public string RequestId { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }
        public string XML { get { return string.Format("<Error><Code>{0}</Code><Message>{1}</Message></Error>", ErrorCode, Message); } }
        public string RequestState { get { return "Failed"; } }
        public string SDBRequest { get; set; }
    }

    public class AmazonSimpleDBClient
    {
        internal const int DefaultLimit = 100;
        // domain -> item name -> attribute name -> values
        private static readonly Dictionary<string, SortedDictionary<string, Dictionary<string, List<string>>>> s_domains =
            new Dictionary<string, SortedDictionary<string, Dictionary<string, List<string>>>>();

        /// <summary>
        /// The keys and config are ignored, so any credentials work. SimpleDB rejects requests
        /// signed with keys it does not know.
        /// </summary>
        public AmazonSimpleDBClient(string awsAccessKey, string awsSecretKey, AmazonSimpleDBConfig config)
        {
        }

        public PutAttributesResponse PutAttributes(PutAttributesRequest request)
        {
            return Call(new PutAttributesResponse(), () =>
            {
                var items = Domain(request.DomainName);
                Dictionary<string, List<string>> item;
                items.TryGetValue(request.ItemName, out item);
                if (request.Expected != null)
                {
                    List<string> current = null;
                    if (item != null) item.TryGetValue(request.Expected.Name, out current);
                    bool holds = request.Expected.Value != null
                        ? current != null && current.Contains(request.Expected.Value)
                        : (current != null) == request.Expected.Exists;
                    if (!holds)
                        throw new AmazonSimpleDBException("Conditional check failed.", "ConditionalCheckFailed", HttpStatusCode.Conflict);
                }
                Put(items, request.ItemName, request.Attribute);
            });
        }

        /// <summary>
        /// Any number of items is taken in one call here. SimpleDB refuses a batch of more than 25
        /// items.
        /// </summary>
        public BatchPutAttributesResponse BatchPutAttributes(BatchPutAttributesRequest request)
        {
            return Call(new BatchPutAttributesResponse(), () =>
            {
                var items = Domain(request.DomainName);
                foreach (ReplaceableItem item in request.Item)
                    Put(items, item.ItemName, item.Attribute);
            });
        }

        public DeleteAttributesResponse DeleteAttributes(DeleteAttributesRequest request)
        {
            return Call(new DeleteAttributesResponse(), () =>
            {
                var items = Domain(request.DomainName);
                Dictionary<string, List<string>> item;
                if (!items.TryGetValue(request.ItemName, out item)) return;
                if (request.Attribute == null || request.Attribute.Count == 0)
                {
                    items.Remove(request.ItemName);
                    return;
                }
                foreach (Model.Attribute attribute in request.Attribute)
                {
                    List<string> values;
                    if (!item.TryGetValue(attribute.Name, out values)) continue;
                    if (attribute.Value == null) values.Clear(); else values.Remove(attribute.Value);
                    if (values.Count == 0) item.Remove(attribute.Name);
                }
                if (item.Count == 0) items.Remove(request.ItemName);
            });
        }

        public GetAttributesResponse GetAttributes(GetAttributesRequest request)
        {
            var response = new GetAttributesResponse { GetAttributesResult = new GetAttributesResult() };
            return Call(response, () =>
            {
                Dictionary<string, List<string>> item;
                // ConsistentRead is ignored and every read sees the latest write. SimpleDB without
                // it may return older data.
                if (Domain(request.DomainName).TryGetValue(request.ItemName, out item))
                    response.GetAttributesResult.Attribute = ToAttributes(item);
            });
        }

        public CreateDomainResponse CreateDomain(CreateDomainRequest request)
        {
            return Call(new CreateDomainResponse(), () =>
            {
                // Any name is accepted as a domain here. SimpleDB allows only 3 to 255 letters,
                // digits, '_', '-' and '.'.
                if (!s_domains.ContainsKey(request.DomainName))
                    s_domains[request.DomainName] = new SortedDictionary<string, Dictionary<string, List<string>>>(StringComparer.Ordinal);
            });
        }

        public DeleteDomainResponse DeleteDomain(DeleteDomainRequest request)
        {
            return Call(new DeleteDomainResponse(), () => s_domains.Remove(request.DomainName));
        }

        public ListDomainsResponse ListDomains(ListDomainsRequest request)
        {
            var response = new ListDomainsResponse { ListDomainsResult = new ListDomainsResult() };
            return Call(response, () =>
            {
                List<string> names = s_domains.Keys.OrderBy(n => n, StringComparer.Ordinal).ToList();
                int start = string.IsNullOrEmpty(request.NextToken) ? 0 : int.Parse(request.NextToken);
                response.ListDomainsResult.DomainName = names.Skip(start).Take(DefaultLimit).ToList();
                if (start + DefaultLimit < names.Count) response.ListDomainsResult.NextToken = (start + DefaultLimit).ToString();
            });
        }

        public DomainMetadataResponse DomainMetadata(DomainMetadataRequest request)
        {
            var response = new DomainMetadataResponse();
            return Call(response, () =>
            {
                var items = Domain(request.DomainName);
                response.DomainMetadataResult = new DomainMetadataResult
                {
                    ItemCount = items.Count.ToString(),
                    AttributeNameCount = items.Values.SelectMany(i => i.Keys).Distinct().Count().ToString(),
                    AttributeValueCount = items.Values.SelectMany(i => i.Values).Sum(v => v.Count).ToString()
                };
            });
        }

        public SelectResponse Select(SelectRequest request)
        {
            var response = new SelectResponse { SelectResult = new SelectResult() };
            return Call(response, () => SelectQuery.Run(request, response.SelectResult));
        }

        /// <summary>Runs one call under the store's lock and reports its own machine time as box usage,
        /// on the response or on the error it fails with.</summary>
        private static TResponse Call<TResponse>(TResponse response, Action action) where TResponse : Response
        {
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                lock (s_domains)
                {
                    action();
                }
            }
            catch (AmazonSimpleDBException e)
            {
                e.BoxUsage = BoxUsage(watch);
                throw;
            }
            response.ResponseMetadata = new ResponseMetadata { RequestId = Guid.NewGuid().ToString(), BoxUsage = BoxUsage(watch) };
            return response;
        }

        private static string BoxUsage(Stopwatch watch)
        {
            return Math.Max(watch.Elapsed.TotalHours, 0.0000001).ToString("0.0000000###", CultureInfo.InvariantCulture);
        }

        internal static SortedDictionary<string, Dictionary<string, List<string>>> Domain(string name)
        {
            SortedDictionary<string, Dictionary<string, List<string>>> items;
            if (name == null || !s_domains.TryGetValue(name, out items))
                throw new AmazonSimpleDBException("The specified domain does not exist.", "NoSuchDomain", HttpStatusCode.BadRequest);
            return items;
        }

        private static void Put(SortedDictionary<string, Dictionary<string, List<string>>> items, string itemName,
            List<ReplaceableAttribute> attributes)
        {
            Dictionary<string, List<string>> item;
            if (!items.TryGetValue(itemName, out item))
                item = new Dictionary<string, List<string>>();
            // Values of any length are stored. SimpleDB rejects attribute names or values over
            // 1024 bytes.
            foreach (ReplaceableAttribute attribute in attributes)
                if (attribute.Replace) item.Remove(attribute.Name);
            foreach (ReplaceableAttribute attribute in attributes)
            {
                List<string> values;
                if (!item.TryGetValue(attribute.Name, out values)) item[attribute.Name] = values = new List<string>();
                if (!values.Contains(attribute.Value)) values.Add(attribute.Value);
            }
            if (item.Count > 0) items[itemName] = item;
        }

        internal static List<Model.Attribute> ToAttributes(Dictionary<string, List<string>> item)
        {
            return item.SelectMany(a => a.Value.Select(v => new Model.Attribute { Name = a.Key, Value = v })).ToList();
        }
    }

    /// <summary>
    /// Evaluates the select grammar WelsaRa builds: select * | count(*) from `domain` [where a chain of
    /// =, &gt;=, &lt;=, like, is null, is not null joined by and or by or] [order by attr] [limit n].
    /// </summary>
    internal static class SelectQuery
    {
        /// <summary>
        /// The order clause takes no desc, so a descending sort fails as an invalid expression.
        /// SimpleDB accepts desc.
        /// </summary>
        private static readonly Regex s_statement = new Regex(
            @"^\s*select\s+(?<what>\*|count\(\*\))\s+from\s+`(?<domain>[^`]+)`(\s+where\s+(?<where>.*?))?(\s+order\s+by\s+(?<order>\w+)(\s+asc)?)?(\s+limit\s+(?<limit>\d+))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex s_term = new Regex(
            @"^\s*(?<name>\w+)\s+((?<op>=|>=|<=|like)\s+'(?<value>(?:[^']|'')*)'|is\s+(?<not>not\s+)?null)\s*",
            RegexOptions.IgnoreCase);

        public static void Run(SelectRequest request, SelectResult result)
        {
            Match statement = s_statement.Match(request.SelectExpression ?? string.Empty);
            if (!statement.Success)
                throw new AmazonSimpleDBException("The select expression is invalid.", "InvalidQueryExpression", HttpStatusCode.BadRequest);

            var items = AmazonSimpleDBClient.Domain(statement.Groups["domain"].Value);
            Func<Dictionary<string, List<string>>, bool> where = ParseWhere(statement.Groups["where"].Value);
            var matching = items.Where(i => where(i.Value));
            if (statement.Groups["order"].Success)
            {
                string order = statement.Groups["order"].Value;
                // No where term on the sort attribute is needed here, and items without it are
                // dropped. SimpleDB rejects a sort on an attribute that no predicate names.
                matching = matching.Where(i => i.Value.ContainsKey(order))
                    .OrderBy(i => i.Value[order].OrderBy(v => v, StringComparer.Ordinal).First(), StringComparer.Ordinal);
            }
            var all = matching.ToList();
            // Any limit is taken here. SimpleDB refuses a limit above 2500.
            int limit = statement.Groups["limit"].Success ? int.Parse(statement.Groups["limit"].Value) : AmazonSimpleDBClient.DefaultLimit;
            int start = string.IsNullOrEmpty(request.NextToken) ? 0 : int.Parse(request.NextToken);
            var page = all.Skip(start).Take(limit).ToList();
            if (start + page.Count < all.Count) result.NextToken = (start + page.Count).ToString();

            if (statement.Groups["what"].Value.StartsWith("count", StringComparison.OrdinalIgnoreCase))
            {
                var count = new Item { Name = "Domain" };
                count.Attribute.Add(new Model.Attribute { Name = "Count", Value = page.Count.ToString() });
                result.Item.Add(count);
                return;
            }
            foreach (var entry in page)
                result.Item.Add(new Item { Name = entry.Key, Attribute = AmazonSimpleDBClient.ToAttributes(entry.Value) });
        }

        private static Func<Dictionary<string, List<string>>, bool> ParseWhere(string text)
        {
            var terms = new List<Func<Dictionary<string, List<string>>, bool>>();
            bool any = false;
            while (text.Trim().Length > 0)
            {
                Match term = s_term.Match(text);
                if (!term.Success)
                    throw new AmazonSimpleDBException("The select expression is invalid.", "InvalidQueryExpression", HttpStatusCode.BadRequest);
                terms.Add(Term(term));
                text = text.Substring(term.Length);
                Match join = Regex.Match(text, @"^(and|or)\s+", RegexOptions.IgnoreCase);
                if (join.Success)
                {
                    // The last join word decides for every term, so "a = '1' and b = '2' or c =
                    // '3'" is read as all or-ed. Parentheses are not accepted, unlike SimpleDB.
                    any = join.Groups[1].Value.Equals("or", StringComparison.OrdinalIgnoreCase);
                    text = text.Substring(join.Length);
                }
            }
            if (terms.Count == 0) return item => true;
            return any ? (Func<Dictionary<string, List<string>>, bool>)(item => terms.Any(t => t(item))) : item => terms.All(t => t(item));
        }

        private static Func<Dictionary<string, List<string>>, bool> Term(Match term)
        {
            string name = term.Groups["name"].Value;
            if (!term.Groups["op"].Success)
            {
                bool notNull = term.Groups["not"].Success;
                return item => item.ContainsKey(name) == notNull;
            }
            string value = term.Groups["value"].Value.Replace("''", "'");
            Func<string, bool> test;
            switch (term.Groups["op"].Value.ToLowerInvariant())
            {
                case "=": test = v => v == value; break;
                case ">=": test = v => string.CompareOrdinal(v, value) >= 0; break;
                case "<=": test = v => string.CompareOrdinal(v, value) <= 0; break;
                default:
                    // Only a leading or a trailing % is understood. With '%a%', "a%" is matched as
                    // a suffix, while SimpleDB's like finds "a" anywhere.
                    if (value.StartsWith("%")) { string end = value.Substring(1); test = v => v.EndsWith(end, StringComparison.Ordinal); }
                    else { string begin = value.TrimEnd('%'); test = v => v.StartsWith(begin, StringComparison.Ordinal); }
                    break;
            }
            return item => item.ContainsKey(name) && item[name].Any(test);
        }
    }
}

namespace Amazon.SimpleDB.Model
{
    public class ResponseMetadata
    {
        public string RequestId { get; set; }
        public string BoxUsage { get; set; }
    }

    public class Response
    {
        public ResponseMetadata ResponseMetadata { get; set; }
        public int NextTokenCount { get; set; }
        public bool IsSetResponseMetadata() { return ResponseMetadata != null; }
    }

    public class Attribute
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public Attribute WithName(string name) { Name = name; return this; }
        public Attribute WithValue(string value) { Value = value; return this; }
    }

    public class ReplaceableAttribute
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool Replace { get; set; }
    }

    public class ReplaceableItem
    {
        public string ItemName { get; set; }
        public List<ReplaceableAttribute> Attribute { get; set; } = new List<ReplaceableAttribute>();
    }

    public class Item
    {
        public string Name { get; set; }
        public List<Attribute> Attribute { get; set; } = new List<Attribute>();
        public bool IsSetAttribute() { return Attribute != null && Attribute.Count > 0; }
    }

    public class UpdateCondition
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool Exists { get; set; } = true;
    }

    public class PutAttributesRequest
    {
        public string DomainName { get; set; }
        public string ItemName { get; set; }
        public List<ReplaceableAttribute> Attribute { get; set; } = new List<ReplaceableAttribute>();
        public UpdateCondition Expected { get; set; }
        public PutAttributesRequest WithExpected(UpdateCondition expected) { Expected = expected; return this; }
    }

    public class BatchPutAttributesRequest
    {
        public string DomainName { get; set; }
        public List<ReplaceableItem> Item { get; set; } = new List<ReplaceableItem>();
    }

    public class DeleteAttributesRequest
    {
        public string DomainName { get; set; }
        public string ItemName { get; set; }
        public List<Attribute> Attribute { get; set; } = new List<Attribute>();
    }

    public class GetAttributesRequest
    {
        public string DomainName { get; set; }
        public string ItemName { get; set; }
        public bool ConsistentRead { get; set; }
    }

    public class SelectRequest
    {
        public string SelectExpression { get; set; }
        public string NextToken { get; set; }
        public bool ConsistentRead { get; set; }
    }

    public class CreateDomainRequest { public string DomainName { get; set; } }
    public class DeleteDomainRequest { public string DomainName { get; set; } }
    public class DomainMetadataRequest { public string DomainName { get; set; } }

    public class ListDomainsRequest
    {
        public string NextToken { get; set; }
    }

    public class PutAttributesResponse : Response { }
    public class BatchPutAttributesResponse : Response { }
    public class DeleteAttributesResponse : Response { }
    public class CreateDomainResponse : Response { }
    public class DeleteDomainResponse : Response { }

    public class GetAttributesResult
    {
        public List<Attribute> Attribute { get; set; } = new List<Attribute>();
    }

    public class GetAttributesResponse : Response
    {
        public GetAttributesResult GetAttributesResult { get; set; }
    }

    public class SelectResult
    {
        public List<Item> Item { get; set; } = new List<Item>();
        public string NextToken { get; set; }
        public bool IsSetItem() { return Item != null && Item.Count > 0; }
        public bool IsSetNextToken() { return !string.IsNullOrEmpty(NextToken); }
    }

    public class SelectResponse : Response
    {
        public SelectResult SelectResult { get; set; }
        public bool IsSetSelectResult() { return SelectResult != null; }
    }

    public class ListDomainsResult
    {
        public List<string> DomainName { get; set; } = new List<string>();
        public string NextToken { get; set; }
        public bool IsSetNextToken() { return !string.IsNullOrEmpty(NextToken); }
    }

    public class ListDomainsResponse : Response
    {
        public ListDomainsResult ListDomainsResult { get; set; }
        public bool IsSetListDomainsResult() { return ListDomainsResult != null; }
    }

    public class DomainMetadataResult
    {
        public string ItemCount { get; set; }
        public string AttributeNameCount { get; set; }
        public string AttributeValueCount { get; set; }
    }

    public class DomainMetadataResponse : Response
    {
        public DomainMetadataResult DomainMetadataResult { get; set; }
        public bool IsSetDomainMetadataResult() { return DomainMetadataResult != null; }
    }
}
