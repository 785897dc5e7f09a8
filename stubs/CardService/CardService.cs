// Stand-in for the gift-card GraphQL service, which can't be had here: a small working replacement
// on 127.0.0.1 that keeps accounts, products, cards, line items and orders in memory and answers
// the operations the plug-in's uploader sends. It tells the operation from the first field of the
// query and takes every input from the variables. Start: CardService.exe PORT USERNAME PASSWORD.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CardService
{
    public sealed class Card
    {
        public long Id;
        public string Reference;
        public string Pin;
        public long Tender;
        public long Discount;
        public long InitialBalance;
        public DateTime CreatedAt = DateTime.UtcNow;
        public DateTime UpdatedAt = DateTime.UtcNow;
        public DateTime? ExpiryTime;

        public long Balance => Tender + Discount;
    }

    public sealed class LineItem
    {
        public long Id;
        public Card Card;
        public string MerchantReference;
        public long Tender;
        public long Discount;
        public bool Reversed;
    }

    public sealed class Service : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string username;
        private readonly string password;
        private readonly JObject seed;
        private readonly string token = Guid.NewGuid().ToString("N");
        private readonly Random random = new Random();
        private long lastId = 1000;

        public Dictionary<string, Card> Cards { get; } = new Dictionary<string, Card>();
        public List<LineItem> LineItems { get; } = new List<LineItem>();
        public List<string> Operations { get; } = new List<string>();

        public Service(int port, string username, string password, string seedPath)
        {
            this.username = username;
            this.password = password;
            seed = JObject.Parse(File.ReadAllText(seedPath));
            foreach (var card in seed["cards"])
            {
                AddCard((string)card["card_reference"], (long)card["tender"], (long)card["discount"]).ExpiryTime = (DateTime?)card["expiry_time"];
            }
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new Service(int.Parse(args[0]), args[1], args[2], Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json")))
            {
                Console.WriteLine($"Card service on http://127.0.0.1:{args[0]}/graphql");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose() => listener.Close();

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
                JObject reply;
                lock (Cards) reply = Answer(JObject.Parse(body), context.Request.Headers["Authorization"], context.Response);
                var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(JObject request, string authorization, HttpListenerResponse response)
        {
            var operation = Regex.Match((string)request["query"], @"\{\s*(\w+)").Groups[1].Value;
            var variables = request["variables"] as JObject ?? new JObject();
            Operations.Add(operation);
            Console.WriteLine($"Card service: {operation}");
            try
            {
                if (operation == "loginUser")
                {
                    if ((string)variables["username"] != username || (string)variables["password"] != password) throw new InvalidOperationException("Invalid credentials.");
                    response.Headers.Add("Authorization", token);
                    response.Headers.Add("X-Authorization-Expires-At", DateTime.Now.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));
                    return Data(new JObject { ["data"] = new JObject { ["loginUser"] = new JObject { ["id"] = 1 } } });
                }
                if (authorization != "Bearer " + token) throw new InvalidOperationException("Unauthenticated.");
                switch (operation)
                {
                    case "Accounts": return Data(new JObject { ["Accounts"] = new JArray(seed["account"]) });
                    case "Products": return Data(new JObject { ["Products"] = seed["products"] });
                    case "Cards": return Data(new JObject { ["Cards"] = FindCards(variables) });
                    case "createBalanceAdjustment": return Data(new JObject { ["createBalanceAdjustment"] = Adjust(variables) });
                    case "createReversal": return Data(new JObject { ["createReversal"] = Reverse(variables) });
                    case "LineItems": return Data(new JObject { ["LineItems"] = new JObject { ["data"] = new JArray(LineItems.Where(item => item.MerchantReference == (string)variables["merchant_transaction_reference"]).Select(item => new JObject { ["id"] = item.Id })) } });
                    case "createOrder": return Data(new JObject { ["createOrder"] = CreateOrder(variables) });
                    default: throw new InvalidOperationException($"Unknown operation {operation}.");
                }
            }
            catch (Exception e)
            {
                return new JObject { ["data"] = null, ["errors"] = new JArray(new JObject { ["message"] = e.Message }) };
            }
        }

        private static JObject Data(JObject data) => new JObject { ["data"] = data };

        private Card AddCard(string reference, long tender, long discount)
        {
            if (!Cards.TryGetValue(reference, out var card)) Cards[reference] = card = new Card { Id = ++lastId, Reference = reference, Pin = random.Next(10000).ToString("0000") };
            card.Tender += tender;
            card.Discount += discount;
            card.InitialBalance = card.Balance;
            return card;
        }

        private Card Find(JToken reference) => Cards.TryGetValue((string)reference ?? "", out var card) ? card : throw new InvalidOperationException($"Card {reference} not found.");

        private static JObject Split(long tender, long discount) => new JObject { ["tender"] = tender, ["discount"] = discount };

        private static JObject Describe(Card card) => new JObject
        {
            ["id"] = card.Id, ["card_reference"] = card.Reference, ["pin"] = card.Pin, ["balance"] = card.Balance, ["initial_balance"] = card.InitialBalance,
            ["created_at"] = card.CreatedAt, ["updated_at"] = card.UpdatedAt, ["expiry_time"] = card.ExpiryTime, ["ValueSplit"] = Split(card.Tender, card.Discount)
        };

        private JObject FindCards(JObject variables)
        {
            var found = Cards.Values.Where(card => card.Reference == (string)variables["card_reference"]).ToList();
            return new JObject { ["data"] = new JArray(found.Take((int)variables["limit"]).Select(Describe)), ["total"] = found.Count, ["per_page"] = variables["limit"] };
        }

        private LineItem Record(Card card, string merchantReference, long tender, long discount)
        {
            card.Tender += tender;
            card.Discount += discount;
            card.UpdatedAt = DateTime.UtcNow;
            var item = new LineItem { Id = ++lastId, Card = card, MerchantReference = merchantReference, Tender = tender, Discount = discount };
            LineItems.Add(item);
            return item;
        }

        /// <summary>
        /// A credit's discount part is the sum of discounts_input; a debit takes the tender part
        /// first, then the discount part.
        /// </summary>
        private JObject Adjust(JObject variables)
        {
            var card = Find(variables["card_reference"]);
            var value = (long)variables["value"];
            long tender, discount;
            if (value < 0)
            {
                if (card.Balance < -value) throw new InvalidOperationException($"Card {card.Reference} balance is too low.");
                tender = -Math.Min(card.Tender, -value);
                discount = value - tender;
            }
            else
            {
                discount = (variables["discounts_input"] as JArray ?? new JArray()).Sum(item => (long)item["value"]);
                tender = value - discount;
            }
            var line = Record(card, (string)variables["merchant_transaction_reference"], tender, discount);
            return new JObject
            {
                ["id"] = ++lastId, ["value"] = value, ["ValueSplit"] = Split(tender, discount),
                ["LineItem"] = new JObject { ["id"] = line.Id, ["Transaction"] = new JObject { ["merchant_transaction_reference"] = line.MerchantReference }, ["Card"] = Describe(card) }
            };
        }

        private JObject Reverse(JObject variables)
        {
            var items = variables["reversal_items"].Select(item => LineItems.FirstOrDefault(line => line.Id == (long)item["line_item_id"] && !line.Reversed)
                ?? throw new InvalidOperationException($"Line item {item["line_item_id"]} can't be reversed.")).ToList();
            foreach (var line in items)
            {
                line.Reversed = true;
                line.Card.Tender -= line.Tender;
                line.Card.Discount -= line.Discount;
            }
            return new JObject { ["id"] = ++lastId };
        }

        private JObject CreateOrder(JObject variables)
        {
            var lines = new JArray();
            foreach (var item in variables["order_items"].SelectMany(item => Enumerable.Repeat(item, (int)item["quantity"])))
            {
                var reference = (bool)item["is_digital"] ? "63011900" + random.Next(100000).ToString("00000") + random.Next(1000000).ToString("000000") : (string)item["card_reference"];
                var discount = (item["adjustments"] as JArray ?? new JArray()).Sum(adjustment => (long)adjustment["value"]);
                var line = Record(AddCard(reference, 0, 0), (string)variables["merchant_transaction_reference"], (long)item["price"] - discount, discount);
                line.Card.InitialBalance = line.Card.Balance;
                lines.Add(new JObject { ["id"] = line.Id, ["Card"] = Describe(line.Card) });
            }
            return new JObject { ["id"] = ++lastId, ["LineItems"] = lines };
        }
    }
}
