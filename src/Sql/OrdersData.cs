/*
 * Keeps a local database file of sales, each order row with its child merchant reference rows,
 * through a LINQ to SQL DataContext. CreateDB must run first: it builds the file path and
 * connection string, creates the one shared context through GetInstance, publishes it on
 * PluginHelpers.OrdersData and creates the file when it is absent. The helper methods then read
 * and write through that shared instance, each inside one common lock and a wrapper that logs any
 * failure and rethrows a generic error. MerchantRef and OrdersSale are the mapped row classes, and
 * their link properties keep both sides of the parent–child relation in step.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using Brarovo.Front.Api.Exceptions;
using System.Data;
using System;
using System.Linq;
using Brarovo.Front.Api.UseTogglePlugin.PaymentProcessor;
using System.ComponentModel;

namespace Brarovo.Front.Api.UseTogglePlugin.Sql
{
    public class OrdersData : DataContext
    {
        /// <summary>
        /// Shared context, assigned once by GetInstance and never replaced in this code; volatile
        /// so a thread that checks it outside the lock sees a fully assigned reference.
        /// </summary>
        private static volatile OrdersData _instance;
        private static readonly object _lock = new object();
        /// <summary>
        /// The file name includes PluginHelpers.VersionDB, so a different value points at a
        /// separate file, and CreateDB then creates a new empty database instead of reusing the old
        /// one.
        /// </summary>
        private static readonly string dbName = $@"ut_sales_{PluginHelpers.VersionDB}.sdf";

        public static void CreateDB()
        {
            // CreateDirectory leaves an existing directory as it is, so this is harmless when the
            // path is already there.
            var storagePath = SQLCompact.SQL40.EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath());
            Directory.CreateDirectory(storagePath);
            PluginContext.Log.Info($"Database path : {storagePath}");
            var ourFullPath = Path.Combine(storagePath, dbName);
            // Data Source is quoted so a path with spaces stays one value; the other settings go
            // to the database provider unchanged.
            string dataConnection = $@"Persist Security Info = False; Data Source = ""{ourFullPath}""; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";

            // Only the first call's connection string takes effect; if the context already exists,
            // this string is ignored and the existing context is returned.
            PluginHelpers.OrdersData = GetInstance(dataConnection);

            try
            {
                if (!PluginHelpers.OrdersData.DatabaseExists())
                {
                    PluginHelpers.OrdersData.CreateDatabase();
                    PluginHelpers.OrdersData.SubmitChanges();
                    PluginContext.Log.Info($"Database {dbName} v.{PluginHelpers.VersionDB} not found and created successful.");
                }

                // Logged on both paths, including right after the database was created.
                PluginContext.Log.Info("Database found. Connection successful.");
            }
            catch (Exception e)
            {
                // Only the message is kept; the original exception and its stack trace are not
                // attached as the inner exception.
                throw new CannotCreateEntityException(e.Message);
            }
        }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the context exists, and the
        /// inner test stops a second thread that waited on the lock from building another context.
        /// </summary>
        public static OrdersData GetInstance(string connection)
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new OrdersData(connection);
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// Every constructor passes the shared attribute mapping, so the Table, Column and
        /// Association attributes on the row classes define both the queries and the schema made by
        /// CreateDatabase.
        /// </summary>
        public OrdersData(string connection) : base(connection, mappingSource)
        {
        }

        public OrdersData(IDbConnection connection) : base(connection, mappingSource)
        {
        }

        public OrdersData(string connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }

        public OrdersData(IDbConnection connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }

        /// <summary>
        /// Declared after the constructors but initialized with the other static fields before any
        /// instance is built, so the constructors never receive null.
        /// </summary>
        private static readonly MappingSource mappingSource = new AttributeMappingSource();

        public Table<MerchantRef> MerchantRef
        {
            get
            {
                return this.GetTable<MerchantRef>();
            }
        }

        public Table<OrdersSale> OrdersSale
        {
            get
            {
                return this.GetTable<OrdersSale>();
            }
        }

        #region /// Helpers

        private static ILog Log => PluginContext.Log;

        /// <summary>
        /// One static lock for every helper, so calls through any instance are serialized against
        /// each other on the shared context.
        /// </summary>
        private static readonly object lockShiftControlStaticDBContext = new object();

        /// <summary>
        /// Sets one transaction id on the order row: the D id wins when both are given, and P is
        /// written only when D is null. With neither id, the row is left unchanged.
        /// </summary>
        public void UpdateTransaction(Guid orderId, Guid? transactionIdP = null, Guid? transactionIdD = null)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Helpers use _instance, not this, so GetInstance must have run first. If no row
                // has the order id and an id is given, the null dereference surfaces as the
                // generic Database Error.
                var o = _instance.OrdersSale.FirstOrDefault(l => l.OrderId == orderId);

                if (transactionIdD != null)
                {
                    o.TransactionIdD = transactionIdD;
                }
                else if (transactionIdP != null)
                {
                    o.TransactionIdP = transactionIdP;
                }

                _instance.SubmitChanges();
            });
        }

        /// <summary>
        /// Returns the line item and reference only for a merchant entry not yet refunded; a
        /// missing order, no matching entry or an already refunded entry all give null.
        /// </summary>
        public ToggleAdditionalData GetTransactionRef(Guid orderId, string merchantRef, long lineItemId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                ToggleAdditionalData result = null;

                var m = _instance.OrdersSale.FirstOrDefault(x => x.OrderId == orderId);
                if (m != null)
                {
                    // Runs in memory over the order's loaded child set, so the string match is an
                    // ordinal, case-sensitive String.Equals.
                    var r = m.MerchantRef.FirstOrDefault(t => t.MerchantRef1.Equals(merchantRef) && t.LineItemId == lineItemId && t.IsRefunded == false);
                    if (r != null)
                    {
                        result = new ToggleAdditionalData()
                        {
                            LineItemId = r.LineItemId,
                            MerchantRef = merchantRef,
                        };
                    }
                }

                return result;

            });
        }

        /// <summary>
        /// Adds a merchant entry, creating the parent order row on first use. No duplicate check is
        /// made, so saving the same reference and line item twice stores two entries.
        /// </summary>
        public void SaveTransaction(Guid orderId, string merchantRef, long lineItemId)
        {


            ExecuteDatabaseOperation(() =>
            {
                var d = _instance.OrdersSale.FirstOrDefault(x => x.OrderId == orderId);
                if (d == null)
                {
                    // Assigning the child set links the new entry to this row, so one
                    // SubmitChanges inserts both and fills the child's parent key from the
                    // generated identity.
                    _instance.OrdersSale.InsertOnSubmit(new OrdersSale()
                    {
                        OrderId = orderId,
                        OperDate = DateTime.Now,
                        MerchantRef = new EntitySet<MerchantRef>() {
                            new MerchantRef() {
                                IsRefunded = false,
                                LineItemId = lineItemId,
                                MerchantRef1 = merchantRef
                            }
                        }
                    });
                }
                else
                {
                    // Adding to the tracked set attaches the entry to the existing row, which sets
                    // its parent key.
                    d.MerchantRef.Add(new MerchantRef()
                    {
                        IsRefunded = false,
                        LineItemId = lineItemId,
                        MerchantRef1 = merchantRef
                    });
                }

                _instance.SubmitChanges();
            });
        }

        /// <summary>
        /// Filters by order id plus at most one transaction id: P takes precedence over D, and with
        /// neither only the order id is matched. Returns null when nothing matches.
        /// </summary>
        public OrdersSale GetTransaction(Guid orderId, Guid? transactionIdP = null, Guid? transactionIdD = null)
        {
            return ExecuteDatabaseOperation(() =>
            {
                OrdersSale o = null;

                if (transactionIdP != null)
                {
                    o = _instance.OrdersSale.FirstOrDefault(s => s.OrderId == orderId && s.TransactionIdP == transactionIdP);
                }
                else if (transactionIdD != null)
                {
                    o = _instance.OrdersSale.FirstOrDefault(s => s.OrderId == orderId && s.TransactionIdD == transactionIdD);
                }
                else
                {
                    o = _instance.OrdersSale.FirstOrDefault(s => s.OrderId == orderId);
                }

                return o;
            });
        }

        public void MarkAsRefunded(long LineItemId)
        {


            ExecuteDatabaseOperation(() =>
            {
                // Matches on line item id alone, across all orders, and flags only the first
                // match; nothing is submitted when there is none.
                var m = _instance.MerchantRef.FirstOrDefault(o => o.LineItemId == LineItemId);
                if (m != null)
                {
                    m.IsRefunded = true;
                    _instance.SubmitChanges();
                }
            });
        }

        /// <summary>
        /// Deletes only the row that matches all three values, with its merchant entries. With no
        /// match, the data is left as is.
        /// </summary>
        public void DeleteTransaction(Guid orderId, Guid? transactionIdP, Guid? transactionIdD)
        {


            ExecuteDatabaseOperation(() =>
            {
                var o = _instance.OrdersSale.FirstOrDefault(s => s.OrderId == orderId && s.TransactionIdP == transactionIdP && s.TransactionIdD == transactionIdD);

                if (o != null)
                {
                    // Children are queued explicitly because the association declares NO ACTION,
                    // so deleting the parent alone would leave them; both deletions go in one
                    // SubmitChanges.
                    _instance.MerchantRef.DeleteAllOnSubmit(o.MerchantRef);
                    _instance.OrdersSale.DeleteOnSubmit(o);
                    _instance.SubmitChanges();
                }
            });
        }


        /// <summary>
        /// Runs the query under the shared lock. Any exception is logged with its full inner chain
        /// and replaced by a plain Exception whose message is only "Database Error" and which has
        /// no inner exception, so callers must read the log for the cause.
        /// </summary>
        private T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            try
            {
                lock (lockShiftControlStaticDBContext)
                {
                    return func();
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Database operation failed: {0}", ExceptionMessages(e));
                throw new Exception("Database Error");
            }
        }

        private static void ExecuteDatabaseOperation(Action action)
        {
            try
            {
                lock (lockShiftControlStaticDBContext)
                {
                    action();
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Database operation failed: {0}", ExceptionMessages(e));
                throw new Exception("Database Error");
            }
        }

        /// <summary>
        /// Joins the ToString of each exception down the inner chain with two spaces; an error
        /// wrapping one inner exception gives "outer  inner".
        /// </summary>
        private static string ExceptionMessages(Exception ex)
        {
            return ex.InnerException == null ? ex.ToString() : ex + "  " + ExceptionMessages(ex.InnerException);
        }

        #endregion
    }

    /// <summary>
    /// Row class for merchant entries; the Table attribute gives no name, so the table is named
    /// after the class.
    /// </summary>
    [Table()]
    public class MerchantRef : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private int _Id;

        private int _Id_OrdersSale;

        private string _MerchantRef1;

        private long _LineItemId;

        private bool _IsRefunded;

        /// <summary>
        /// Holds the parent row; left default until assigned or loaded, so HasLoadedOrAssignedValue
        /// starts false.
        /// </summary>
        private EntityRef<OrdersSale> _OrdersSale;


        public MerchantRef()
        {
            this._OrdersSale = default(EntityRef<OrdersSale>);
        }

        /// <summary>
        /// Identity key made by the database; AutoSync.OnInsert copies the generated value back
        /// into the object after insert.
        /// </summary>
        [Column(Storage = "_Id", AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                // The setters raise PropertyChanging before a change and PropertyChanged after it,
                // and only when the value differs, so change tracking sees only real edits.
                if ((this._Id != value))
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// Foreign key to the parent's Id, stored in column id_OrdersSale and normally set through
        /// the OrdersSale property.
        /// </summary>
        [Column(Storage = "_Id_OrdersSale", Name = "id_OrdersSale", DbType = "Int NOT NULL")]
        public int Id_OrdersSale
        {
            get
            {
                return this._Id_OrdersSale;
            }
            set
            {
                if ((this._Id_OrdersSale != value))
                {
                    this.SendPropertyChanging();
                    this._Id_OrdersSale = value;
                    this.SendPropertyChanged("Id_OrdersSale");
                }
            }
        }

        /// <summary>
        /// The property name differs from the class name; the column is MerchantRef, nullable, up
        /// to 300 characters.
        /// </summary>
        [Column(Storage = "_MerchantRef1", Name = "MerchantRef", DbType = "NVarChar(300)")]
        public string MerchantRef1
        {
            get
            {
                return this._MerchantRef1;
            }
            set
            {
                if ((this._MerchantRef1 != value))
                {
                    this.SendPropertyChanging();
                    this._MerchantRef1 = value;
                    this.SendPropertyChanged("MerchantRef1");
                }
            }
        }

        [Column(Storage = "_LineItemId", DbType = "BigInt NOT NULL")]
        public long LineItemId
        {
            get
            {
                return this._LineItemId;
            }
            set
            {
                if ((this._LineItemId != value))
                {
                    this.SendPropertyChanging();
                    this._LineItemId = value;
                    this.SendPropertyChanged("LineItemId");
                }
            }
        }

        [Column(Storage = "_IsRefunded", DbType = "Bit NOT NULL")]
        public bool IsRefunded
        {
            get
            {
                return this._IsRefunded;
            }
            set
            {
                if ((this._IsRefunded != value))
                {
                    this.SendPropertyChanging();
                    this._IsRefunded = value;
                    this.SendPropertyChanged("IsRefunded");
                }
            }
        }

        /// <summary>
        /// Keeps both sides in step: it leaves the old parent's set, joins the new one and copies
        /// the parent key. Adding to the new set calls back into this setter, which stops because
        /// the entity already equals the value and counts as assigned.
        /// </summary>
        [Association(Name = "FK__OrdersSale", Storage = "_OrdersSale", ThisKey = "Id_OrdersSale", OtherKey = "Id", IsForeignKey = true)]
        public OrdersSale OrdersSale
        {
            get
            {
                return this._OrdersSale.Entity;
            }
            set
            {
                var previousValue = this._OrdersSale.Entity;
                if (((previousValue != value)
                            || (this._OrdersSale.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // Cleared before Remove so the Detach callback, which sets this property
                        // to null, finds null already in place and does nothing more.
                        this._OrdersSale.Entity = null;
                        previousValue.MerchantRef.Remove(this);
                    }
                    this._OrdersSale.Entity = value;
                    if ((value != null))
                    {
                        value.MerchantRef.Add(this);
                        // A parent not yet inserted still has Id 0 here; the real key is filled in
                        // at SubmitChanges.
                        this._Id_OrdersSale = value.Id;
                    }
                    else
                    {
                        this._Id_OrdersSale = default(int);
                    }
                    this.SendPropertyChanged("OrdersSale");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(string propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// One shared argument object with an empty property name serves every changing event of
        /// this class.
        /// </summary>
        private static readonly PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);
    }

    /// <summary>
    /// Row class for orders; each row owns a set of MerchantRef children joined by Id and
    /// Id_OrdersSale.
    /// </summary>
    [Table()]
    public class OrdersSale : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private int _Id;

        private DateTime _OperDate;

        private Guid _OrderId;

        private Guid? _TransactionIdP;

        private Guid? _TransactionIdD;

        private readonly EntitySet<MerchantRef> _MerchantRef;

        public OrdersSale()
        {
            // The callbacks run whenever an entry is added to or removed from the set, setting or
            // clearing that entry's parent link.
            this._MerchantRef = new EntitySet<MerchantRef>(new Action<MerchantRef>(this.Attach_MerchantRef), new Action<MerchantRef>(this.Detach_MerchantRef));
        }

        [Column(Storage = "_Id", AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                if ((this._Id != value))
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        [Column(Storage = "_OperDate", DbType = "DateTime NOT NULL")]
        public DateTime OperDate
        {
            get
            {
                return this._OperDate;
            }
            set
            {
                if ((this._OperDate != value))
                {
                    this.SendPropertyChanging();
                    this._OperDate = value;
                    this.SendPropertyChanged("OperDate");
                }
            }
        }

        [Column(Storage = "_OrderId", DbType = "UniqueIdentifier NOT NULL")]
        public Guid OrderId
        {
            get
            {
                return this._OrderId;
            }
            set
            {
                if ((this._OrderId != value))
                {
                    this.SendPropertyChanging();
                    this._OrderId = value;
                    this.SendPropertyChanged("OrderId");
                }
            }
        }

        [Column(Storage = "_TransactionIdP", DbType = "UniqueIdentifier")]
        public Guid? TransactionIdP
        {
            get
            {
                return this._TransactionIdP;
            }
            set
            {
                if ((this._TransactionIdP != value))
                {
                    this.SendPropertyChanging();
                    this._TransactionIdP = value;
                    this.SendPropertyChanged("TransactionIdP");
                }
            }
        }

        [Column(Storage = "_TransactionIdD", DbType = "UniqueIdentifier")]
        public Guid? TransactionIdD
        {
            get
            {
                return this._TransactionIdD;
            }
            set
            {
                if ((this._TransactionIdD != value))
                {
                    this.SendPropertyChanging();
                    this._TransactionIdD = value;
                    this.SendPropertyChanged("TransactionIdD");
                }
            }
        }

        /// <summary>
        /// DeleteRule NO ACTION means the database does not remove children with their parent,
        /// which is why DeleteTransaction removes them itself.
        /// </summary>
        [Association(Name = "FK__OrdersSale", Storage = "_MerchantRef", ThisKey = "Id", OtherKey = "Id_OrdersSale", DeleteRule = "NO ACTION")]
        public EntitySet<MerchantRef> MerchantRef
        {
            get
            {
                return this._MerchantRef;
            }
            set
            {
                // Assign replaces the whole contents, running Detach for old entries and Attach
                // for new ones.
                this._MerchantRef.Assign(value);
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(string propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void Attach_MerchantRef(MerchantRef entity)
        {
            this.SendPropertyChanging();
            // Setting the child's parent property also copies this row's Id into its key.
            entity.OrdersSale = this;
        }

        private void Detach_MerchantRef(MerchantRef entity)
        {
            this.SendPropertyChanging();
            entity.OrdersSale = null;
        }
        private static readonly PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);
    }
}
