/*
 * Talks to a remote GraphQL card service over HTTP for the point-of-sale plugin. It logs in, loads
 * the linked account and the sale product, charges and tops up cards, creates card orders,
 * reverses line items, registers cards and reads balances. Each public operation builds a request
 * from one of the constant query texts below with anonymous-object variables and passes it to
 * GetRequest. GetRequest refreshes the bearer token through Auth when needed and then calls
 * GetLowRequest, which logs, sends and retries while the server reports GraphQL errors. Auth fills
 * the shared state that later calls rely on: token, expiry, accounts, chosen product and cash
 * session number. Money is sent as integer pence in GBP, and request failures come back as null,
 * false, zero or entries marked Failed.
 */
using GraphQL;
using GraphQL.Client.Abstractions.Websocket;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.UseTogglePlugin.Properties;
using Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers;
using Brarovo.Front.Api.UseTogglePlugin.Uploader.Attempts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;

namespace Brarovo.Front.Api.UseTogglePlugin.Uploader
{
    /// <summary>
    /// Holds one HTTP GraphQL client plus the login-derived state; disposing it disposes that
    /// client.
    /// </summary>
    internal class GraphQLUploader : IDisposable
    {
        #region Fields
        /// <summary>
        /// Endpoint options built once in the constructor and reused whenever Reconnect creates a
        /// client.
        /// </summary>
        GraphQLHttpClientOptions graphQLClientOptions;
        GraphQLHttpClient graphQLClient;

        /// <summary>
        /// Bearer token taken from the login response's Authorization header; while null or empty,
        /// GetRequest logs in before sending.
        /// </summary>
        string AuthToken;
        /// <summary>
        /// Token expiry parsed from the login response headers and compared with local time in
        /// GetRequest.
        /// </summary>
        DateTime ExpiryTime;
        /// <summary>
        /// Linked accounts from GetAccounts; GetProducts and CreateOrder use only the first entry
        /// and stop when the list is null or empty.
        /// </summary>
        List<Account> accounts;
        /// <summary>
        /// Product whose name equals the ToggleSaleType setting; it stays null when none matches,
        /// and CreateOrder then refuses to run.
        /// </summary>
        Product product;

        /// <summary>
        /// Cash session number read during Auth, or 0 when there is no session; it is the second
        /// part of every merchant transaction reference and saved transaction key.
        /// </summary>
        int Session;
        #endregion

        #region Consts
        /// <summary>
        /// Accepts names made of "Sale card " or "Replenish card " followed either by the fixed
        /// eight-digit prefix plus exactly eleven digits or by the word digital; group 3 captures
        /// that number or digital.
        /// </summary>
        readonly Regex patternMatching = new Regex(@"^(Sale|Replenish)( card )(63011900\d{11,11}|digital)$");

        /// <summary>
        /// Login query; only the id is requested because Auth reads the token and expiry from the
        /// response headers.
        /// </summary>
        const string loginUserCommand =
            @"query(
$email:String
$username:String
$password:String!
)
{ 
loginUser
(
email:$email,
username:$username,
password:$password) 
  {
    id
  }
}
";

        /// <summary>
        /// Fetches accounts with linked set to true, reading id and name.
        /// </summary>
        const string AccountsCommand = @"query(
  $linked: Boolean!
)
{
Accounts(linked: $linked) 
  {
    id
    name
  }
}
";

        /// <summary>
        /// Lists the products of one account; GetProducts picks one of them by name.
        /// </summary>
        const string ProductsCommand = @"query(
  $account_id:Int!
)
{
Products(account_id:$account_id)
  {
    id
    name
  }
}";

        /// <summary>
        /// Reverses line items; CreateReversal passes a single item with is_value set.
        /// </summary>
        const string createReversalCommand = @"mutation(
  $note: String
  $reversal_items: [ReversalItemInput]!
  $merchantTransactionReference: String
  $merchant_id: Int
  $unit_epos_reference: String

) 
{
  createReversal(
    note: $note
    ReversalItems: $reversal_items
    merchant_transaction_reference: $merchantTransactionReference
    merchant_id: $merchant_id
    unit_epos_reference : $unit_epos_reference

  ) 
  {
    id
  }
}
";

        /// <summary>
        /// Adds a signed value in pence to a card, negative for payment and positive for top-up,
        /// with optional discounts; the returned card and value split fill
        /// CreateBalanceAjustmentAnswer.
        /// </summary>
        const string createBalanceAdjustmentCommand = @"mutation(
  $currency: String
  $value: Int
  $card_reference: String!
  $merchant_id: Int!
  $merchant_transaction_reference: String
  $unit_epos_reference: String
  $discounts_input: [DiscountInput]
) {
  createBalanceAdjustment(
    currency: $currency
    card_reference: $card_reference
    value: $value
    merchant_id: $merchant_id
    unit_epos_reference : $unit_epos_reference
    merchant_transaction_reference: $merchant_transaction_reference
    discounts: $discounts_input
  ) {
    id
    value
    LineItem {
        id
        Transaction {
          merchant_transaction_reference
        }
        Card {
          id
          card_reference
          card_alias_card_reference
          balance
          initial_balance
          created_at
          updated_at
        }
    }
    ValueSplit {
      tender
      discount
    }
  }
}";

        /// <summary>
        /// Looks up line items by merchant transaction reference, returning only their ids.
        /// </summary>
        const string LineItemsCommand = @"query(
  $page: Int!
  $limit: Int!
  $merchant_transaction_reference: String!
) 
{
  LineItems(
    page: $page
    limit: $limit
    merchant_transaction_reference: $merchant_transaction_reference
  ) {
    data {
      id
    }
  }
}";

        /// <summary>
        /// Registers a card to a person; GetLowRequest masks its variables in logs.
        /// </summary>
        const string registerCardCommand = @"mutation (
    $card_reference:String!
    $pin           :String!
    $email         :String!
    $first_name    :String!
    $last_name     :String!
){
registerCard(
    card_reference : $card_reference
    pin           : $pin
    email         : $email
    first_name    : $first_name
    last_name     : $last_name
) {
        id
  }
}";

        /// <summary>
        /// Creates one order of card items; the returned line item ids are saved locally against
        /// the order.
        /// </summary>
        const string createOrderCommand = @"
mutation(
  $account_id                   : Int!
  $merchant_id                  : Int!
  $unit_epos_reference          : String
  $sales_channel_id             : Int!
  $order_items                  : [OrderItemInput]!
  $group_fulfilment             : Boolean!
  $auto_fulfil_group_fulfilment : Boolean!
  $total                        : Int!
  $currency                     : String!
  $note                         : String
  $merchant_transaction_reference: String
) {
  createOrder(
    account_id                   :   $account_id 
    merchant_id                  :   $merchant_id   
    unit_epos_reference          :   $unit_epos_reference
    sales_channel_id             :   $sales_channel_id
    order_items                  :   $order_items
    group_fulfilment             :   $group_fulfilment
    auto_fulfil_group_fulfilment :   $auto_fulfil_group_fulfilment
    total                        :   $total
    currency                     :   $currency
    note                         :   $note
    merchant_transaction_reference: $merchant_transaction_reference
  ) {
    id,
    LineItems{
        id
        Card{
            id
            card_reference
            pin
            balance
            ValueSplit {
                tender
                discount
            }    
        }
    }
  }
}";

        /// <summary>
        /// Searches cards by reference with paging; GetBalance asks for a single card.
        /// </summary>
        const string CardsCommand = @"query(
  $card_reference: String!
  $page: Int!
  $limit: Int!
  $id: Int
) {
  Cards(
   card_reference: $card_reference
   limit: $limit
   page: $page
   id: $id
  ) {
    data {
      card_reference
      balance
      initial_balance
      created_at
      updated_at
      expiry_time
      ValueSplit {
        tender
        discount
        }
    }
    total
    per_page
  }
}";
        #endregion


        #region Constructors
        /// <summary>
        /// Reads the endpoint from settings, then builds the client and logs in through Reconnect,
        /// so after a successful login a new uploader already holds a token, accounts and product.
        /// </summary>
        public GraphQLUploader()
        {
            PluginContext.Log.Info("GraphQLUploader.ctor :: called.");

            graphQLClientOptions = new GraphQLHttpClientOptions
            {
                EndPoint = new Uri(Settings.Default.ToggleEndPoint)
            };

            Reconnect();

            PluginContext.Log.Info("GraphQLUploader.ctor :: initialized.");
        }

        void Reconnect()
        {
            PluginContext.Log.Info("GraphQLUploader.Reconnect :: started.");

            // Builds a client with Newtonsoft serialization from the shared options.
            graphQLClient = new GraphQLHttpClient(graphQLClientOptions, new NewtonsoftJsonSerializer());
            // Caps each HTTP call at 60 seconds; a timeout surfaces as an exception that
            // GetLowRequest logs without retrying.
            graphQLClient.HttpClient.Timeout = TimeSpan.FromSeconds(60);
            // Websocket state changes are only logged; the handler's return value is discarded.
            graphQLClient.WebsocketConnectionState.Subscribe(x => WebsocketConnectionState(x));

            Auth(); // keep token actual

            PluginContext.Log.Info("GraphQLUploader.Reconnect :: finished.");
        }

        /// <summary>
        /// Logging callback for the subscription above; it always returns null.
        /// </summary>
        object WebsocketConnectionState(GraphQLWebsocketConnectionState x)
        {
            PluginContext.Log.Debug(x);
            return null;
        }


        #region utilityMethods
        /// <summary>
        /// Returns group 3 of the first match: the card number for a "Replenish card " name, or
        /// digital for "Sale card digital". A name that does not fit leaves the match collection
        /// empty and the index throws, so callers must pass names matching the pattern.
        /// </summary>
        private string GetCardNumberFromProductCustomName(string productCustomName)
        {
            return patternMatching.Matches(productCustomName)[0].Groups[3].Value;
        }
        #endregion

        #endregion

        #region Methods
        /// <summary>
        /// Logs in with the configured username and password, then refreshes everything derived
        /// from the login.
        /// </summary>
        public void Auth()
        {
            PluginContext.Log.Info("GraphQLUploader.Auth :: started.");

            // Reload reads the persisted settings again, so credentials or sale type changed since
            // the last load take effect here.
            Settings.Default.Reload();

            GraphQLRequest request = new GraphQLRequest()
            {
                Query = loginUserCommand,
                Variables = new
                {
                    username = Settings.Default.ToggleUsername,
                    password = Settings.Default.TogglePassword,
                }
            };

            // Calls GetLowRequest directly instead of GetRequest, because GetRequest calls Auth
            // while no token is held and would re-enter this method. The login carries whatever
            // Authorization header the client already has.
            GraphQLHttpResponse<UseToggleAuthAnswer> response = GetLowRequest<UseToggleAuthAnswer>(request, enumQLType: EnumQLType.Query);

            // Null data means the login failed or every retry returned errors; the token and
            // expiry then keep their previous values.
            if (response?.Data != null)
            {
                HttpResponseHeaders Headers = response.ResponseHeaders;
                Headers.TryGetValues("Authorization", out IEnumerable<string> AuthorizationHeader);
                Headers.TryGetValues("X-Authorization-Expires-At", out IEnumerable<string> ExpiryTimeHeader);

                // The header value is stored as received and later sent after the Bearer scheme by
                // GetRequest.
                AuthToken = AuthorizationHeader.FirstOrDefault();
                // Expects a timestamp with milliseconds and a trailing Z; on a parse failure
                // ExpiryTime becomes DateTime.MinValue.
                DateTime.TryParseExact(ExpiryTimeHeader.FirstOrDefault(), "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out ExpiryTime);

                // Accounts must load before products, since GetProducts reads the first account's
                // id. Both go through GetRequest, which finds a token by now and only logs in
                // again if the expiry is already near.
                GetAccounts();
                GetProducts();

                // Uses the session of the first point of sale on this host terminal; ?? 0 covers a
                // register with no session.
                Session = PluginContext.Operations.TryGetCafeSessionByCashRegister(PluginContext.Operations.GetHostTerminalPointsOfSale().First().CashRegister)?.Number ?? 0;

                PluginContext.Log.Info("GraphQLUploader.Auth :: finished.");
            }
            else
                PluginContext.Log.Error("GraphQLUploader.Auth :: failed.");
        }

        /// <summary>
        /// Loads the linked accounts and returns true when a list was received; an empty list still
        /// counts as success.
        /// </summary>
        public bool GetAccounts()
        {
            PluginContext.Log.Info("GraphQLUploader.GetAccounts :: started.");

            bool Result = false;
            // Cleared first so that a failed call leaves it null rather than stale, which then
            // stops GetProducts and CreateOrder.
            accounts = null;

            GraphQLRequest request = new GraphQLRequest()
            {
                Query = AccountsCommand,
                Variables = new
                {
                    linked = true,
                }
            };

            UseToggleAccountsAnswer answer = GetRequest<UseToggleAccountsAnswer>(request, EnumQLType.Query);
            if (answer != null)
            {
                PluginContext.Log.Debug(answer);
                List<Account> _accounts = answer?.Accounts;
                if (_accounts != null)
                    this.accounts = _accounts;
            }

            if (accounts != null)
                Result = true;

            PluginContext.Log.Info("GraphQLUploader.GetAccounts :: finished.");

            return Result;

        }

        /// <summary>
        /// Picks the sale product from the first account's products. Unlike GetAccounts it does not
        /// clear the field, so a failed request keeps the previous product.
        /// </summary>
        public void GetProducts()
        {
            PluginContext.Log.Info("GraphQLUploader.GetProducts :: started.");

            if (accounts == null || !accounts.Any())
                return; // if we haven't active account

            GraphQLHttpRequest request = new GraphQLHttpRequest()
            {
                Query = ProductsCommand,
                Variables = new
                {
                    account_id = accounts[0].Id,
                }
            };

            UseToggleProductsAnswer answer = GetRequest<UseToggleProductsAnswer>(request, EnumQLType.Query);
            if (answer != null)
            {
                PluginContext.Log.Debug(answer);
                List<Product> products = answer.Products;
                if (products != null)
                {
                    // Exact, case-sensitive name comparison; the result is null when no product
                    // name matches.
                    product = products.FirstOrDefault(s => s.Name.Equals(Settings.Default.ToggleSaleType));

                    PluginContext.Log.Info("GraphQLUploader.GetProducts :: finished.");
                }
            }
        }

        /// <summary>
        /// Reverses the whole value of one line item and returns true when the server returns a
        /// reversal. A zero id means the caller only has the merchant reference, so the id is
        /// looked up from it first.
        /// </summary>
        public bool CreateReversal(long LineItemId, string MerchantRef)
        {
            bool Result = false;
            PluginContext.Log.Info("GraphQLUploader.CreateReversal :: started.");

            // A null reference is searched as an empty string; GetLineItemId returns 0 when
            // nothing matches.
            if (LineItemId == 0)
                LineItemId = GetLineItemId(MerchantRef ?? "");

            // The reversal carries its own reference, the original with -REVERSAL appended, so
            // 57,3,1000,T,p1 becomes 57,3,1000,T,p1-REVERSAL.
            GraphQLRequest request = new GraphQLRequest()
            {
                Query = createReversalCommand,
                Variables = new
                {
                    note = $"Reversal at {Settings.Default.ToggleSiteReference}",
                    reversal_items = new List<Object>()
                        {
                            new
                            {
                                line_item_id = LineItemId,
                                is_value = true,
                            }
                        }.ToArray(),
                    merchant_id = Settings.Default.ToggleMerchantId,
                    merchantTransactionReference = MerchantRef + "-REVERSAL",
                    unit_epos_reference = Settings.Default.ToggleSiteReference
                }
            };

            var answer = GetRequest<UseToggleReversalAnswer>(request, EnumQLType.Mutation);

            if (answer != null)
                if (answer.CreateReversal != null)
                {
                    Result = true;
                    PluginContext.Log.Debug(answer);
                }
            PluginContext.Log.Info($"GraphQLUploader.CreateReversal :: finished = ({Result}).");

            return Result;
        }

        /// <summary>
        /// Joins order number, session, current Unix seconds and last terminal id with commas, then
        /// appends key and count only when the key is non-empty and count is at least 0. Order 57,
        /// session 3, time 1000, terminal T, key p, count 1 gives 57,3,1000,T,p1; the default count
        /// of -1 adds nothing. Calls made in different seconds give different references.
        /// </summary>
        private string MerchantTransactionReferenceGenerator(IOrder order, string uniqueKey = null, int count = -1)
        {
            long timeStamp = DateTimeOffset.Now.ToUnixTimeSeconds();
            //TransactionNumber, Session, Timestamp, PosId
            string Ref = string.Format("{0},{1},{2},{3}", order.Number, Session, timeStamp, order.LastChangedTerminalId);

            //Add uniqueKey if exist
            if (!string.IsNullOrEmpty(uniqueKey) && count >= 0)
                Ref += string.Format(",{0}{1}", uniqueKey, count);

            return Ref;
        }

        /// <summary>
        /// Charges Sum from a card as a negative adjustment and returns the server's view of the
        /// card, or null when the request failed or returned no adjustment.
        /// </summary>
        public CreateBalanceAjustmentAnswer CreateBalanceAdjustmentPay(IOrder order, decimal Sum, string cardNumber)
        {
            PluginContext.Log.Info("GraphQLUploader.CreateBalanceAdjustment (Pay) :: started.");


            CreateBalanceAjustmentAnswer adjustment = null;

            // Pay always uses suffix p1. The full reference is returned as ReturnReference so that
            // it can be passed to CreateReversal later.
            var merchantTransactionReference = MerchantTransactionReferenceGenerator(order, "p", 1);

            // Sum becomes negative pence, truncated toward zero by the int cast: 12.50 gives
            // -1250, and 0.005 gives 0.
            GraphQLRequest request = new GraphQLRequest()
            {
                Query = createBalanceAdjustmentCommand,
                Variables = new
                {
                    currency = "GBP",
                    card_reference = cardNumber,
                    value = (int)(Sum * -100M),
                    merchant_id = Settings.Default.ToggleMerchantId,
                    merchant_transaction_reference = merchantTransactionReference,
                    unit_epos_reference = Settings.Default.ToggleSiteReference,
                }
            };


            UseToggleCreateBalanceAdjustmentAnswer answer = GetRequest<UseToggleCreateBalanceAdjustmentAnswer>(request, EnumQLType.Mutation);
            if (answer != null)
            {
                if (answer.CreateBalanceAdjustment != null)
                {
                    PluginContext.Log.Debug(answer);
                    // Reading LineItem.Card and ValueSplit requires the server to have filled
                    // both. InitialBalance here is the card's own initial balance, unlike in the
                    // top-up path.
                    adjustment = new CreateBalanceAjustmentAnswer()
                    {
                        IsRefunded = false,
                        CardReference = answer.CreateBalanceAdjustment.LineItem.Card.CardReference,
                        Balance = answer.CreateBalanceAdjustment.LineItem.Card.Balance,
                        Value = answer.CreateBalanceAdjustment.Value,
                        CreatedAt = answer.CreateBalanceAdjustment.LineItem.Card.CreatedAt,
                        InitialBalance = answer.CreateBalanceAdjustment.LineItem.Card.InitialBalance,
                        UpdatedAt = answer.CreateBalanceAdjustment.LineItem.Card.UpdatedAt,
                        Failed = false,
                        Discount = answer.CreateBalanceAdjustment.ValueSplit.Discount,
                        Tender = answer.CreateBalanceAdjustment.ValueSplit.Tender,
                        LineItemId = answer.CreateBalanceAdjustment.LineItem.Id,
                        ReturnReference = merchantTransactionReference,
                    };
                }
            }


            PluginContext.Log.Info("GraphQLUploader.CreateBalanceAdjustment (Pay) :: finished.");

            return adjustment;
        }

        /// <summary>
        /// Tops up each card line in turn with one balance adjustment per line and returns one
        /// entry per line in the same order, with failed lines marked Failed.
        /// </summary>
        public List<CreateBalanceAjustmentAnswer> CreateBalanceAdjustmentTopUp(IOrder order, IEnumerable<IOrderProductItem> replenishmentCard)
        {
            PluginContext.Log.Info("GraphQLUploader.CreateBalanceAdjustmentList :: started.");

            int count = 0;

            List<CreateBalanceAjustmentAnswer> adjustments = new List<CreateBalanceAjustmentAnswer>();

            foreach (var certificate in replenishmentCard)
            {
                // count is incremented before use, so the first line gets suffix r1 in both the
                // reference and the saved key.
                count++;
                // OpenPrice is the value to load onto the card; ResultSum is what was charged for
                // the line.
                decimal paidValue = (decimal)certificate.OpenPrice;
                decimal remain = 0;
                List<Object> AdditionalValObj = new List<object>();

                decimal additional = 0;
                // Charged less than the value: the card still gets the full value, and the
                // shortfall goes as discount id 1. OpenPrice 20 with ResultSum 15 sends value 2000
                // and a discount of 500.
                if (certificate.ResultSum < paidValue)
                {
                    remain = paidValue - certificate.ResultSum;
                    AdditionalValObj.Add(new
                    {
                        id = 1,
                        value = (int)(remain * 100),
                    });
                }
                else if (certificate.ResultSum > paidValue)
                {
                    // Charged more: the extra is added to the loaded value, so OpenPrice 20 with
                    // ResultSum 25 sends 2500 and no discount.
                    additional = certificate.ResultSum - paidValue;
                }

                // The card number comes from the product's custom name; a line whose name fails
                // the pattern throws and ends the loop, so later lines are not sent.
                GraphQLRequest request = new GraphQLRequest()
                {
                    Query = createBalanceAdjustmentCommand,
                    Variables = new
                    {
                        currency = "GBP",
                        card_reference = GetCardNumberFromProductCustomName(certificate.ProductCustomName),
                        value = (int)((paidValue + additional) * 100),
                        merchant_id = Settings.Default.ToggleMerchantId,
                        merchant_transaction_reference = MerchantTransactionReferenceGenerator(order, "r", count),
                        unit_epos_reference = Settings.Default.ToggleSiteReference,
                        discounts_input = AdditionalValObj.ToArray()
                    }
                };


                UseToggleCreateBalanceAdjustmentAnswer answer = GetRequest<UseToggleCreateBalanceAdjustmentAnswer>(request, EnumQLType.Mutation);
                if (answer != null)
                {
                    if (answer.CreateBalanceAdjustment != null)
                    {
                        PluginContext.Log.Debug(answer);
                        // InitialBalance is the returned balance minus paidValue in pence: 3500
                        // after a 20.00 line gives 1500.
                        adjustments.Add(new CreateBalanceAjustmentAnswer()
                        {
                            CardReference = answer.CreateBalanceAdjustment.LineItem.Card.CardReference,
                            Balance = answer.CreateBalanceAdjustment.LineItem.Card.Balance,
                            Value = answer.CreateBalanceAdjustment.Value,
                            CreatedAt = answer.CreateBalanceAdjustment.LineItem.Card.CreatedAt,
                            InitialBalance = answer.CreateBalanceAdjustment.LineItem.Card.Balance - (int)(paidValue * 100),
                            UpdatedAt = answer.CreateBalanceAdjustment.LineItem.Card.UpdatedAt,
                            Failed = false,
                            Discount = answer.CreateBalanceAdjustment.ValueSplit.Discount,
                            Tender = answer.CreateBalanceAdjustment.ValueSplit.Tender,
                            LineItemId = answer.CreateBalanceAdjustment.LineItem.Id
                        });
                        // The saved key keeps only order number, session and r plus the line
                        // count, dropping the timestamp and terminal id of the sent reference, and
                        // links it to the returned line item id.
                        PluginHelpers.OrdersData.SaveTransaction(order.Id, $"{order.Number},{Session},r{count}", answer.CreateBalanceAdjustment.LineItem.Id);
                    }
                    else
                    {
                        // Failed entries take the card number from the line's comment with spaces
                        // removed rather than from the product name, and carry the intended value
                        // in pence.
                        adjustments.Add(new CreateBalanceAjustmentAnswer()
                        {
                            CardReference = certificate.Comment.Comment.Replace(" ", ""),
                            Value = (int)(paidValue * 100),
                            Failed = true
                        });
                    }
                }
                else
                {
                    // Same failed entry when the request itself returned nothing.
                    adjustments.Add(new CreateBalanceAjustmentAnswer()
                    {
                        CardReference = certificate.Comment.Comment.Replace(" ", ""),
                        Value = (int)(paidValue * 100),
                        Failed = true
                    });
                }
            }

            PluginContext.Log.Info("GraphQLUploader.CreateBalanceAdjustmentList :: finished.");

            return adjustments;
        }

        /// <summary>
        /// Finds the first line item with the given merchant reference, asking for page 1 with at
        /// most 5 items; returns 0 when none is found or the request fails.
        /// </summary>
        public long GetLineItemId(String merchanttransactionreference)
        {
            PluginContext.Log.Info("GraphQLUploader.GetLineItemId :: started.");

            long lineItemId = 0;

            GraphQLRequest request = new GraphQLRequest()
            {
                Query = LineItemsCommand,
                Variables = new
                {
                    merchant_transaction_reference = merchanttransactionreference,
                    page = 1,
                    limit = 5
                }
            };

            // Sent with the default Query type.
            UseToggleLineItems LineItems = GetRequest<UseToggleLineItems>(request);
            if (LineItems != null)
            {
                lineItemId = LineItems.LineItems?.Data?.FirstOrDefault()?.Id ?? 0;
                PluginContext.Log.Info($"GraphQLUploader.GetLineItemId :: Getting result lineItemId {lineItemId} .");
            }

            PluginContext.Log.Info("GraphQLUploader.GetLineItemId :: finished.");

            return lineItemId;
        }

        /// <summary>
        /// Registers the card to a person and returns true only when the response carries a
        /// registration id.
        /// </summary>
        public bool RegisterCard(string Card, string Pin, string Email, string FirstName, string LastName)
        {
            PluginContext.Log.Info("GraphQLUploader.RegisterCard :: started.");

            bool Result = false;

            GraphQLRequest request = new GraphQLRequest()
            {
                Query = registerCardCommand,
                Variables = new
                {
                    card_reference = Card,
                    pin = Pin,
                    email = Email,
                    first_name = FirstName,
                    last_name = LastName
                }
            };

            var answer = GetRequest<UseToggleRegisterCardAnswer>(request, EnumQLType.Mutation);

            if (answer != null)
                if (answer.RegisterCard?.Id != null)
                {
                    PluginContext.Log.Debug(answer);
                    Result = true;
                }

            PluginContext.Log.Info($"GraphQLUploader.RegisterCard :: finished = ({Result})");

            return Result;
        }

        /// <summary>
        /// Creates one server order per card line and returns one entry per line, with a null
        /// answer where it failed. Returns null without sending anything when accounts or the sale
        /// product are missing.
        /// </summary>
        public List<CreateOrderAnswer> CreateOrder(IOrder order, IEnumerable<IOrderProductItem> createCard)
        {
            PluginContext.Log.Info("GraphQLUploader.CreateOrderDigital :: started.");

            List<CreateOrderAnswer> createOrderDigital = new List<CreateOrderAnswer>();

            if (accounts == null || !accounts.Any())
            {
                PluginContext.Log.Error("GraphQLUploader.CreateOrderDigital :: Accounts not found.");
                return null;
            }
            if (product == null)
            {
                PluginContext.Log.Error("GraphQLUploader.CreateOrderDigital :: Product not found.");
                return null;
            }

            int count = 0;
            foreach (var certificate in createCard)
            {
                List<Object> OrderItemInput = new List<Object>();

                // OpenPrice is the face value of each card; ResultSum is the charge for all Amount
                // units of the line.
                decimal openPrice = (decimal)certificate.OpenPrice;

                decimal containAdditional = 0;
                // Splits the charge evenly, rounded to pence with banker's rounding; Amount must
                // be non-zero or the division throws. ResultSum 10.00 with Amount 3 gives
                // singlePrice 3.33.
                decimal singlePrice = Decimal.Round(certificate.ResultSum / certificate.Amount, 2, MidpointRounding.ToEven);

                // Rebuilds the total from the rounded unit price to find the rounding remainder:
                // 3.33 times 3 is 9.99, so containAdditional is 0.01.
                decimal ctr = Decimal.Round((singlePrice * certificate.Amount), 2, MidpointRounding.ToEven);
                if (certificate.ResultSum != ctr)
                    containAdditional = certificate.ResultSum - ctr;

                string productCustomName = GetCardNumberFromProductCustomName(certificate.ProductCustomName);

                // One order item with quantity 1 per unit, so each unit gets its own price and
                // adjustment.
                for (int i = 0; i < certificate.Amount; i++)
                {
                    List<Object> AdditionalValObj = new List<object>();
                    // The remainder goes on the last unit only, so the unit prices add up to
                    // ResultSum: 3.33, 3.33, 3.34.
                    if (i == certificate.Amount - 1)
                        singlePrice += containAdditional;


                    decimal additional = 0;
                    // Unit charged below face value: the price stays at face value and the gap
                    // becomes an adjustment with id 1. Face value 5.00 with unit 3.33 sends price
                    // 500 and adjustment 167; the last unit gets 166.
                    if (openPrice > singlePrice)
                    {
                        AdditionalValObj.Add(new
                        {
                            id = 1,
                            value = (int)((openPrice - singlePrice) * 100),
                        });
                    }
                    else if (openPrice < singlePrice)
                    {
                        // Charged above face value: the price becomes the charged unit price, with
                        // no adjustment.
                        additional = singlePrice - openPrice;
                    }

                    // Digital items carry no card reference; physical items send the number parsed
                    // from the product name.
                    if (productCustomName.Equals("digital"))
                        OrderItemInput.Add(new
                        {
                            product_id = product.Id,
                            price = (int)((openPrice + additional) * 100),
                            quantity = 1,
                            is_digital = true,
                            adjustments = AdditionalValObj.ToArray()
                        });
                    else
                        OrderItemInput.Add(new
                        {
                            product_id = product.Id,
                            price = (int)((openPrice + additional) * 100),
                            quantity = 1,
                            is_digital = false,
                            card_reference = productCustomName,
                            adjustments = AdditionalValObj.ToArray()
                        });


                }

                // Digital and physical cards are sent with different fixed channel ids. These are
                // paired with the "digital" test above.
                int salesChannelId = productCustomName.Equals("digital") ? 7 : 3;


                // Uses the first account and reference suffix s plus count, which starts at 0;
                // total is the whole line charge in pence.
                GraphQLHttpRequest request = new GraphQLHttpRequest()
                {
                    Query = createOrderCommand,
                    Variables = new
                    {
                        account_id = accounts[0].Id,
                        merchant_id = Settings.Default.ToggleMerchantId,
                        sales_channel_id = salesChannelId,
                        merchant_transaction_reference = MerchantTransactionReferenceGenerator(order, "s", count),
                        order_items = OrderItemInput.ToArray(),
                        group_fulfilment = true,
                        unit_epos_reference = Settings.Default.ToggleSiteReference,
                        auto_fulfil_group_fulfilment = true,
                        total = (int)(certificate.ResultSum * 100),
                        currency = "GBP",
                        note = string.Empty,
                    }
                };


                var answer = GetRequest<UseToggleCreateDigitalAnswer>(request, EnumQLType.Mutation);
                if (answer != null)
                {
                    if (answer.CreateOrder != null)
                    {
                        createOrderDigital.Add(new CreateOrderAnswer()
                        {
                            ProductName = certificate.Product.Name,
                            UseToggleCreateDigitalAnswer = answer
                        });

                        // Every line item of the order is saved under the same key, order number,
                        // session and c plus count, each with its own id.
                        foreach (var lineItem in answer.CreateOrder.LineItems)
                        {
                            PluginHelpers.OrdersData.SaveTransaction(order.Id, $"{order.Number},{Session},c{count}", lineItem.Id);
                        }
                    }
                    else
                        createOrderDigital.Add(new CreateOrderAnswer()
                        {
                            ProductName = certificate.Product.Name,
                            UseToggleCreateDigitalAnswer = null
                        });
                }
                else
                    createOrderDigital.Add(new CreateOrderAnswer()
                    {
                        ProductName = certificate.Product.Name,
                        UseToggleCreateDigitalAnswer = null
                    });

                // count advances after each line whether or not the order succeeded, so suffixes
                // follow line positions.
                count++;
            }

            PluginContext.Log.Info("GraphQLUploader.CreateOrderDigital :: finished.");

            return createOrderDigital;
        }

        /// <summary>
        /// Returns the first card matching the number, or null when the search reports a total of
        /// zero or the request fails.
        /// </summary>
        public UseToggleCardsAnswerCards GetBalance(string cardNumber)
        {
            UseToggleCardsAnswerCards card = null;

            PluginContext.Log.Info("GraphQLUploader.GetBalance :: started.");

            GraphQLRequest request = new GraphQLRequest()
            {
                Query = CardsCommand,
                Variables = new
                {
                    page = 1,
                    limit = 1,
                    card_reference = cardNumber
                }
            };

            var answer = GetRequest<UseToggleCardsAnswer>(request, EnumQLType.Query);

            if (answer != null)
            {
                PluginContext.Log.Debug(answer);
                if (answer?.Cards?.Total != 0)
                    card = answer?.Cards?.Data.FirstOrDefault();
            }

            PluginContext.Log.Info("GraphQLUploader.GetBalance :: finished.");

            return card;
        }
        #endregion

        #region GraphQl

        /// <summary>
        /// Sends one attempt; on GraphQL errors it calls itself with triedCount + 1 after waiting
        /// ToggleTriedTimeOutInSecond seconds. With ToggleTriedCount 3, attempts 1 to 3 are sent,
        /// and the fourth call throws "Timer is out.", which the generic catch logs, so null flows
        /// back through every level. Other exceptions, such as HTTP failures or the 60-second
        /// timeout, are logged and not retried.
        /// </summary>
        GraphQLHttpResponse<T> GetLowRequest<T>(GraphQLRequest request, EnumQLType enumQLType, int triedCount = 1)
        {
            GraphQLHttpResponse<T> answer = null;
            // Login and card registration carry a password, pin and personal details, so their
            // variables are masked in logs and left out of error text. The check compares the
            // query text with those two constants.
            bool hideVariables = request.Query == loginUserCommand || request.Query == registerCardCommand;

            try
            {
                PluginContext.Log.Debug("\n<<<Request (Query):\n" + request.Query);
                PluginContext.Log.Debug("\n<<<Request (Variables):\n" + (hideVariables ? "***" : JsonConvert.SerializeObject(request.Variables)));

                // The limit is checked before sending, so ToggleTriedCount is the total number of
                // attempts.
                if (triedCount > Settings.Default.ToggleTriedCount)
                    throw new Exception("Timer is out.");

                if (triedCount > 1)
                    Thread.Sleep(TimeSpan.FromSeconds(Settings.Default.ToggleTriedTimeOutInSecond));

                PluginContext.Log.Info($"GraphQLUploader.GetLowRequest :: Try {triedCount}.");

                // The async call is blocked on, so the calling thread waits for the response; the
                // token passed is never cancelled.
                if (enumQLType == EnumQLType.Query)
                    answer = graphQLClient.SendQueryAsync<T>(request, new CancellationToken()).GetAwaiter().GetResult().AsGraphQLHttpResponse();
                else
                    answer = graphQLClient.SendMutationAsync<T>(request, new CancellationToken()).GetAwaiter().GetResult().AsGraphQLHttpResponse();

                
                // Throws GraphQlUploaderException when the response lists errors, and the first
                // catch turns that into a retry.
                ThrowErrors(hideVariables ? null : request.Variables, answer?.Errors);


                PluginContext.Log.Debug("\n>>>Response (Answer):\n" + JsonConvert.SerializeObject(answer.Data));
            }
            catch (GraphQlUploaderException ex)
            {
                PluginContext.Log.Error("GraphQLUploader.GetLowRequest ::\n" + ex.Message);
                // The retry's result replaces this attempt's response, so a response with errors
                // is never returned.
                answer= GetLowRequest<T>(request,enumQLType, triedCount + 1);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("GraphQLUploader.GetLowRequest ::\n" + ex.Message);
            }

            return answer;
        }

        /// <summary>
        /// Entry point for every request except login: it refreshes the token when needed, sets it
        /// as the bearer header, and returns the response data, or default on failure.
        /// </summary>
        T GetRequest<T>(GraphQLRequest request, EnumQLType enumQLType = EnumQLType.Query)
        {

            // Auth runs when there is no token yet or when the call is within 30 seconds of the
            // stored expiry. If the expiry header failed to parse, ExpiryTime stays
            // DateTime.MinValue and every call logs in again.
            if (String.IsNullOrEmpty(AuthToken))
                Auth();

            if (DateTime.Now.AddSeconds(30) >= ExpiryTime)
                Auth();

            // The header is set on the shared client, so it remains for later calls, including the
            // login request in Auth; a null token sends an empty Bearer value.
            graphQLClient.HttpClient
                .DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", AuthToken ?? "");

            var answer = GetLowRequest<T>(request, enumQLType);

            if (answer != null)
                return answer.Data;

            return default; // same as just null
        }

        /// <summary>
        /// Returns quietly for a null or empty error list. Otherwise it builds a report of the
        /// variables and each error's message, extensions, locations and path, numbered 001, 002
        /// and so on between 80-dash lines, and throws it for GetLowRequest to retry.
        /// </summary>
        void ThrowErrors(object Query, GraphQLError[] errors)
        {
            if (errors == null || errors.Length == 0)
                return;


            string ErrorString = "Error in request";

            // Masked requests pass null here, which serializes as the text null.
            ErrorString += "Request:\n" + JsonConvert.SerializeObject(Query, Formatting.Indented) +
                          "\n";

            ErrorString += "Errors:\n";
            for (int i = 0; i < errors.Length; i++)
            {
                ErrorString += new string('-', 80) + "\n";
                ErrorString += $"  Error {i + 1:000} :\n";
                ErrorString += "    Message : " + errors[i].Message + "\n";
                if (errors[i].Extensions != null)
                    ErrorString += "    Extensions : " +
                                  JsonConvert.SerializeObject(errors[i].Extensions) + "\n";

                if (errors[i].Locations != null)
                    ErrorString += "    Locations : " +
                                     JsonConvert.SerializeObject(errors[i].Locations) + "\n";

                if (errors[i].Path != null)
                    ErrorString += "      Path : " +
                                  JsonConvert.SerializeObject(errors[i].Path) + "\n";
            }
            ErrorString += new string('-', 80) + "\n";
            throw new GraphQlUploaderException(ErrorString);
        }

        #endregion

        /// <summary>
        /// Releases the HTTP client currently held in graphQLClient.
        /// </summary>
        public void Dispose()
        {
            this.graphQLClient.Dispose();
        }
    }
}
