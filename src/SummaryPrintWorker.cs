/*
 * Turns an order's products into system-generated summary prints and thermal receipt images,
 * running as a COM-visible worker. DoTask loads the order's cart and pricing, then dispatches on
 * the task name to one of four paths: delete local summary prints, add a summary per destination,
 * add one whole-order summary, or render a thermal receipt into receipt products. The summary
 * paths share per-task state on the instance, which ProcessDestination and its helpers read and
 * DoTask clears after each task: mOrderID, mOrder, mProducts, mDestination (null selects
 * whole-order mode), mPrintDestination and mSummaryPrintIdentifier. ProcessDestination picks the
 * print product, builds grouped LineItem rows, paginates them and fills each new page through
 * TextHole objects; the QR path also writes barcode bitmaps, CTS spec files and thumbnail images
 * under the content folder. Settings come from Cfg, and product, destination and text-hole data
 * come from business-object collections queried with filter strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

using RpWorkerWrapper;


using Kodak.RetailPlatform.Logging;
using Kodak.RetailPlatform.BusinessObjects;
using Kodak.RetailPlatform.Config;
using Kodak.RetailPlatform.ShoppingCart;
using Kodak.RetailPlatform.ShoppingCart.Conversion;
using Kodak.RetailPlatform.Pricing;

using ThoughtWorks.QRCode.Codec;
using Kodak.RetailPlatform.ReceiptPrinting;
using Kodak.RetailPlatform.LabOrderIDGen;
using System.Reflection;
using Kodak.RetailPlatform.Imaging;
using Kodak.RetailPlatform.Imaging.ImageObjects;
using Kodak.RetailPlatform.Input;
using Kodak.RetailPlatform.Media;

using Kodak.RetailPlatform.MultiheadHelper;


namespace RpSummaryPrintWorker
{
	/// <summary>
	/// Exposed to COM with a fixed GUID and no generated class interface, so callers reach it
	/// through IWorkerComponent. Per-task data lives in instance fields and is shared by almost
	/// every private method, so DoTask calls on one instance must not overlap.
	/// </summary>
	[ComVisible(true)]
	[Guid("0A66EAE7-BEFC-4eea-96E7-A62940FD2EC8")]
    [ClassInterface(ClassInterfaceType.None)]
    public class SummaryPrintWorker : Kodak.RetailPlatform.ReceiptPrinting.ReceiptBlockBuilderBase, IWorkerComponent
    {
        /// <summary>
        /// Created lazily by the Log property and used for every log message of the component.
        /// </summary>
        private string mComponentName = "SummaryPrintWorker";
        private LoggingHelper mLog;
        /// <summary>
        /// Product-row column names used both in filter strings and as row indexers;
        /// mDestinationField is also the column passed to GetUniqueFieldList to list the distinct
        /// destinations of an order.
        /// </summary>
        private const string mDestinationField = "fulfilleddestination";
        private const string mProductIDField = "fulfilledproductidentifier";
        private const string mProductNameField = "name";

        private IWorkerCB mWorkerCB;
        /// <summary>
        /// Holds -1 between tasks. Each Do* method sets it before opening the order, because
        /// GetOrder and the fulfill lookups read it instead of taking a parameter, and DoTask
        /// resets it afterwards.
        /// </summary>
        private int mOrderID = -1;
        /// <summary>
        /// Set only through WorkerWrapperCallback. DoTask calls it after every task outside its try
        /// block, so it must be assigned before the first task runs.
        /// </summary>
        private IWorkerCB3 _callbackPtr;

        private IBOFactory mBOFactory;
        private IRow mOrder;
        private IRowCollection mProducts;
        private IRowCollectionBase mProductDestinationProps;
        /// <summary>
        /// ProductFulfill rows for this worker's print fulfiller. It is loaded lazily by
        /// DoDeleteLocalSummaryPrints or ThereAreProductsThatWillPrintAtThisDestination and set
        /// back to null by DoTask.
        /// </summary>
        private IProductCollection mLocalPrintsCollection;
        /// <summary>
        /// Null selects whole-order summary mode; otherwise it names the destination currently
        /// being summarized. SummaryPrintsAllowed, GetSummaryPrintIdentifier,
        /// GetSortedProductRecordsForCurrDestination, BuildLineItemList, SummaryPrintType and
        /// TextHole all branch on it.
        /// </summary>
        private string mDestination;
        /// <summary>
        /// Destination that receives the printed page. For destination summaries it equals
        /// mDestination; for order summaries it is the one chosen by
        /// GetOrderSummaryPrintDestination.
        /// </summary>
        private string mPrintDestination;
        private string mSummaryPrintIdentifier;
        /// <summary>
        /// Read from config at the start of each task. When true, GetQuantity reports
        /// numberofcopies minus numberfulfilled instead of the full copy count.
        /// </summary>
        private bool mReportOnlyUnfulfilledQuantities;
        private Kodak.RetailPlatform.ReceiptPrintExporterDevice.ReceiptPrintExporterDevice mReceiptPrinterDevice;
        private IReceiptPrinter mReceiptPrinter;

        //Added to support localization in ProductNameModifiers
        public SortedDictionary<string, SortedDictionary<string, string>> ProductNameModifiers
        {
            // The dictionary is created on first use and filled by InitComponent. Keys are
            // ProductNameModifiers config section names, which GetProductIdentifier compares
            // against a product's fulfilled identifier; each value holds that section's
            // ModifierItemName and NewProductName.
            get
            {
                if (mProductNameModifiers == null)
                {
                    mProductNameModifiers = new SortedDictionary<string, SortedDictionary<string, string>>();
                }
                return mProductNameModifiers;
            }
        }
        private SortedDictionary<string, SortedDictionary<string, string>> mProductNameModifiers = null;
        /// <summary>
        /// Signalled by MyReceiptPrinter_OnReceiptProgress when printing ends or fails.
        /// DoThermalReceipt resets it before printing and then waits on it.
        /// </summary>
        private AutoResetEvent mReceiptDoneEvent = new AutoResetEvent(false);
        /// <summary>
        /// Default worker name. InitComponent replaces it when the configuration item exists, and
        /// it selects this worker's rows in the ProductFulfill collection.
        /// </summary>
        private string _printFulfillerWorkerName = "PFW";

        private PricingCalculator _pricingCalc = null;
        private ShoppingCartOrderAccessor _OrderAccessor = null;
        private DatabaseOrderAccessor _DatabaseOrdAcc = new DatabaseOrderAccessor();

        private SecureTransferHelper _secTransHelper = new SecureTransferHelper();
        /// <summary>
        /// Digit alphabet for ToBase62 and the sat62 barcode token: index 0..61 maps to the
        /// character at that position, so 10 gives 'A' and 36 gives 'a'.
        /// </summary>
        private const string lexicon = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        /// <summary>
        /// Folder holding the CTS templates, the generated spec files, the QR bitmaps and the
        /// retailer images used by the QR layouts.
        /// </summary>
        private string _contentPath = PathAccessor.Qualify(@"{system-base}\Content\CTS\OrderSummary\");

        //Special vars for new OrderSummary layout
        private string mSummaryQRPrintIdentifier = null;
        /// <summary>
        /// Reads and writes the PricingSettingsValues\PricingEnabled config value, which defaults
        /// to true. The setter changes configuration for every reader, not just this worker.
        /// </summary>
        public static bool PricingEnabled
        {
            get
            {
                bool pricingEnabled = (Cfg.GetBool("PricingSettingsValues", "PricingEnabled", true) ? true : false);
                if (pricingEnabled == true)
                    return true;
                return false;
            }
            set
            {
                Cfg.SetBool("PricingSettingsValues", "PricingEnabled", value);
            }
        }
        /// <summary>
        /// Override pair read by GetLineItems: when mOverridePricingEnabled is true,
        /// mPricingEnabledOverrideValue takes the place of PricingEnabled.
        /// </summary>
        bool mOverridePricingEnabled = false;
        bool mPricingEnabledOverrideValue = false;
        /// <summary>
        /// _secondSheet is recomputed on every ProcessDestination run. It tells
        /// GetTextHoleInformation, AddSummaryPrint and CreateQRCode that the last page is the extra
        /// QR sheet, and _numPagesNeeded counts pages with that sheet included.
        /// </summary>
        private bool _secondSheet = false;
        private int _numPagesNeeded = 0;
        /// <summary>
        /// makeQRCode is read from config at the start of each task and switches on the portrait QR
        /// layouts, the forced print identifiers, the thumbnails and the barcode data. orderPrePaid
        /// is set by GetLineItems and read by orderType.
        /// </summary>
        private bool makeQRCode = false;
        private bool orderPrePaid = false;

        /// <summary>
        /// Barcode counters that ReplaceTokens writes for the totalbcs and currentbc tokens: the
        /// number of barcodes the items are split into, and the 1-based index of the barcode being
        /// built.
        /// </summary>
        private struct MiscInfo
        {
            public int totalbcs;
            public int currentbc;
        }

        /// <summary>
        /// Appended to portrait spec file names so that two portrait summaries of one order get
        /// different files. It lives on the instance, and DoTask does not reset it between tasks.
        /// </summary>
        private int summaryPrintIndex = 0;

        // Added list for new first to last thumbnail behavior
        private List<string> _firstToLastCatIDs = null;
        /// <summary>
        /// All three lists are split from comma-separated config in InitComponent. Entries are
        /// compared as exact strings, so a space after a comma stays part of the next entry and
        /// would then fail to match a category or product name.
        /// </summary>
        private List<string> _separateCatIDs = null;  // For DPS, if thumbnails shouldn't be first to last but specified category products <> or >
        private List<string> _separatePCodeIDs = null;  // For N2R, if thumbnails shouldn't be first to last but specified product <> or >
        /// <summary>
        /// Returns false only for the single pricing mechanism tested here. For every other
        /// mechanism, GetLineItems passes line tags and product names through MediaSupport
        /// localization.
        /// </summary>
        public bool LineItemsNeedTranslation(ShoppingCartOrderAccessor _OrderAccessor)
        {
            if (_OrderAccessor.OrderPricingMechanism == tagOrderPricingMechanism.OPM_ORACLE_FUSIONMIDDLEWARE)
                return false;

            return true;
        }

        /// <summary>
        /// One priced line read from the PricingCalculator and used to build barcode text. amount
        /// is the line total, solePrice the unit price, and serviceLevel starts at
        /// INVALID_SERVICE_LEVEL until a caller copies a real value in.
        /// </summary>
        public struct PricingLineItem
        {
            public const int INVALID_SERVICE_LEVEL = -1;

            public enum LineType
            {
                Undefined = 0,
                Product = 1,
                Fee = 2,
                Charge = 3,
                Tax = 4,
                InclusiveTax = 5,
            };

            public enum SubLineType
            {
                Undefined = 0,
                ProductProper = 1,
                Promotion = 2,
                Charge = 3,
                Creative = 4
            };

            public LineType type;
            public string name;
            public string tag;
            public string identifier;
            public int quantity;	// unit
            public decimal amount;	// originalprice * quantity

            //Added fields for data that we didn't have previously in the price line items
            public string sku;   //  indentifier
            public decimal bandPrice;   //for price in/price out
            public decimal solePrice;  //for price by quantity
            public int serviceLevel; 
            public string destination; 
            public SubLineType subType; 
            public List<UsageInfo> usageInfos; 

            public PricingLineItem(LineType _type)
            {
                type = _type;
                name = "";
                tag = "";
                identifier = "";
                quantity = 0;
                amount = 0;

                //Adding fields for data that we didn't have previously in the price line items
                sku = "";   //  indentifier
                bandPrice = 0.00M;   //for price in/price out
                solePrice = 0.00M;  //for price by quantity
                serviceLevel = PricingLineItem.INVALID_SERVICE_LEVEL; 
                destination = ""; 
                subType = PricingLineItem.SubLineType.Undefined; 
                usageInfos = null; 
            }

            /// <summary>
            /// Full constructor used by GetLineItems. Service level, destination, subtype and usage
            /// data are left unset here and assigned by the caller afterwards where it has them.
            /// </summary>
            public PricingLineItem(LineType _type, string _name, string _tag, string _identifier, int _quantity, decimal _amount, string _sku, decimal _bandPrice, decimal _solePrice)
            {
                type = _type;
                name = _name;
                tag = _tag;
                identifier = _identifier;
                quantity = _quantity;
                amount = _amount;

                //Adding fields for data that we didn't have previously in the price line items
                sku = _sku;   //  indentifier
                bandPrice = _bandPrice;   //for price in/price out
                solePrice = _solePrice;  //for price by quantity
                serviceLevel = PricingLineItem.INVALID_SERVICE_LEVEL; 
                destination = ""; 
                subType = PricingLineItem.SubLineType.Undefined; 
                usageInfos = null; 
            }
        };

        /// <summary>
        /// Filled by GetLineItems: mSubtotal and mTotal receive the pricing calculator's subtotal
        /// and total lines through ref arguments.
        /// </summary>
        PricingLineItem[] mLineItems = null;
        decimal mSubtotal = 0;
        decimal mTotal = 0;

        /// <summary>
        /// Builds a seven-character order label from the last four digits of the id, zero-padded on
        /// the left when shorter. With slot 0 (unknown) or the host slot the result is a space, the
        /// digits and two spaces, so 123 gives " 0123  ". Otherwise the slot, right-aligned in two
        /// characters, comes before a dash: id 1234567 on slot 3 gives " 3-4567". Both forms fit
        /// the {abbrOrderid,7:s7} token of the default barcode format for slots below 100.
        /// </summary>
        public static string AbbreviateOrderId(int orderId)
        {
            string abbrOrderId = "";
            string hostNameOfLEAP;

            uint slotNumber = 0;

            // The slot lookup is tried a second time when the first call throws; an exception from
            // the second call propagates to the caller.
            try
            {
                MultiheadHelper.GetSlotInfoFromBoId(orderId, out slotNumber, out hostNameOfLEAP);
            }
            catch (Exception)
            {
                MultiheadHelper.GetSlotInfoFromBoId(orderId, out slotNumber, out hostNameOfLEAP);
            }

            String orderIdLeft3Digits = "";
            string stringOrderId = orderId.ToString();
            if (stringOrderId.Length < 4)
            {
                orderIdLeft3Digits = stringOrderId.PadLeft(4, '0');
            }
            else
            {
                orderIdLeft3Digits = stringOrderId.Substring(stringOrderId.Length - 4);
            }

            if (slotNumber == 0 || MultiheadHelper.HostSlot == slotNumber)
            {
                //Always say host render if slotNumber is 0 because we don't know.                
                abbrOrderId = String.Format(" {0}  ", orderIdLeft3Digits);
            }
            else
            {
                string slotString = slotNumber.ToString().PadLeft(2, ' ');

                abbrOrderId = String.Format("{0}-{1}", slotString, orderIdLeft3Digits);
            }

            return abbrOrderId;
        }


        public SummaryPrintWorker()
        {
        }

        /// <summary>
        /// Runs once at start-up. It reads the print fulfiller's worker name, the product name
        /// modifiers and the three thumbnail lists. DoTask and its helpers rely on these lists
        /// being non-null, so this must run before any task.
        /// </summary>
        public void InitComponent(string bstrInitString)
        {
            EPXCONFIGLib.IEpxConfig epxConfig = null;

            // what's my name in this multi-worker environment?
            try
            {
                // The worker name is read from the EpxConfig COM store only when the item exists;
                // any error is logged and keeps the default name.
                String attribute = @"COMPONENTS\FULFILLMENT_WORKERS\EpxPrintFulfillerWorker\WorkerName";
                epxConfig = new EPXCONFIGLib.EpxConfigClass();
                if (((EPXCONFIGLib.IEpxConfigMaintenance)epxConfig).DataItemExists(attribute))
                {
                    Log.LogDebug("Reading config value: \"{0}\"", attribute);
                    _printFulfillerWorkerName = (string)(epxConfig.GetValue(attribute));
                }
            }
            catch (Exception x)
            {
                Log.LogWarn("Exception in InitComponent when trying to get configured name for PrintFulfillerWorker: {0}", x.ToString());
            }
            finally
            {
                // The COM config object is released repeatedly until its reference count reaches
                // zero, so no wrapper reference stays alive after this method.
                if (epxConfig != null && Marshal.IsComObject(epxConfig))
                {
                    while (Marshal.ReleaseComObject(epxConfig) > 0)
                    {
                    }
                }
            }

            // Each enabled subsection that has both ModifierItemName and NewProductName becomes an
            // entry keyed by the subsection name; sections missing either value are ignored.
            // Dictionary Add throws on a repeated key, so this expects to run once per instance.
            string[] modifierSections = Cfg.GetSubKeyNames(@"SummaryPrintWorker\ProductNameModifiers");
            foreach (string modifierSection in modifierSections)
            { 
                bool IsEnabled = Cfg.GetBool(@"SummaryPrintWorker\ProductNameModifiers\"+modifierSection, "Enabled", false);
                if (IsEnabled)
                {
                    String ModifierItemName = Cfg.GetString(@"SummaryPrintWorker\ProductNameModifiers\"+modifierSection, "ModifierItemName", "");
                    String NewProductName = Cfg.GetString(@"SummaryPrintWorker\ProductNameModifiers\"+modifierSection, "NewProductName", "");

                    if (ModifierItemName != "" && NewProductName != "")
                    {
                        SortedDictionary<string, string> attributesHash = new SortedDictionary<string, string>();
                        attributesHash.Add("ModifierItemName", ModifierItemName);
                        attributesHash.Add("NewProductName", NewProductName);
                        ProductNameModifiers.Add(modifierSection, attributesHash);
                    }
                }
            }

            // Added new config value for list of categories that are first to last for thumbnails on order summaries
            String catNames = Cfg.GetString("SummaryPrintWorker", "FirstToLastThumbCategories");
            Log.LogInfo("InitComponenet: first to last thumbnail categories = {0}", catNames);

            string[] catNameArray = catNames.Split(',');
            _firstToLastCatIDs = new List<string>(catNameArray);

            // Added new config value for list of categories that are <> and > thumbnails on order summaries
            catNames = Cfg.GetString("SummaryPrintWorker", "SeparateThumbCategories");
            Log.LogInfo("InitComponenet: separate thumbnail categories = {0}", catNames);

            catNameArray = catNames.Split(',');
            _separateCatIDs = new List<string>(catNameArray);                        

            // Added new config value for list of N2R specific P-Codes that separate thumbnails for order summaries
            string pcodes = Cfg.GetString("SummaryPrintWorker", "QRCodeN2RSeparateThumbCodes");
            Log.LogInfo("InitComponenet: separate thumbnail P-Codes (N2R) = {0}", pcodes);
            string[] pcodeArray = pcodes.Split(',');
            _separatePCodeIDs = new List<string>(pcodeArray);

            Log.LogInfo("PrintFulfillerWorker name = \"{0}\"", _printFulfillerWorkerName);
        }
		/// <summary>
		/// Values that do not implement IWorkerCB3 are ignored without a message, leaving any
		/// earlier callback in place.
		/// </summary>
		public object WorkerWrapperCallback
		{
			get
			{
				return this._callbackPtr;
			}
			set 
			{
				if(value is IWorkerCB3)
					this._callbackPtr = (IWorkerCB3)value;
			}
		}

        /// <summary>
        /// This method and the two after it are required by IWorkerComponent. Every task here
        /// finishes synchronously, so they only log an error and change nothing.
        /// </summary>
        public void NotifyTaskInfo(int nOrderID, string bstrTaskName, string bstrTaskInfo)
        {
            Log.LogErr("SummaryPrintWorker.NotifyTaskInfo({0},\"{1}\",\"{2}\") called, but this class does not expect task information messages", nOrderID, bstrTaskName, bstrTaskInfo);
        }

        public void QuitTask(int nOrderID, string bstrTaskName, bool bStopImmediately)
        {
            Log.LogErr("SummaryPrintWorker.QuitTask({0},\"{1}\",{2}) called, but this class does not implement asynchronous tasks", nOrderID, bstrTaskName, bStopImmediately);
        }

        public void ChangeOrderPriority(int nOrderID, int nNewPriority)
        {
            Log.LogErr("SummaryPrintWorker.ChangeOrderPriority({0},{1}) called, but this class does not implement asynchronous tasks", nOrderID, nNewPriority);
        }

        /// <summary>
        /// Entry point for every task. A fresh ShoppingCart, accessor and PricingCalculator are
        /// loaded for the order before dispatching, so every task type pays that cost, and a load
        /// failure is caught below as a failed task. The work methods report through the out
        /// parameters, and bWorkingAsync always stays false.
        /// </summary>
        public void DoTask(int nOrderID, string bstrTaskName, out bool bWorkingAsync, out bool bSuccess, out int reason)
        {
            bWorkingAsync = false;
            bSuccess = false;
            reason = 0;

            Log.LogDebug("SummaryPrintWorker.DoTask({0},\"{1}\") called", nOrderID, (bstrTaskName != null ? bstrTaskName : "[null reference]"));
            try
            {
                _OrderAccessor = new ShoppingCartOrderAccessor();
                ShoppingCart _shoppingCart = new ShoppingCart();
                _shoppingCart.LoadFromOrderSynchronously(nOrderID);
                _pricingCalc = new PricingCalculator();
                _OrderAccessor.InitFromOrder(_shoppingCart);
                _pricingCalc.InitFromOrder(_OrderAccessor);

                // QR mode is decided per task before dispatch, because print identifiers, product
                // filters, layouts and barcode creation further down all read makeQRCode.
                makeQRCode = Cfg.GetBool(@"ThermalSettingsValues\", "PrintOSPQRCode", false); //Set default to false in code, mcfg last resort for a default.                
                orderPrePaid = false;

                // Set current language at the beginning of each task (it could get reset in the shared rpworkerwrapper process on multi-head systems)
                SetCurrentLanguage();
                // LineItem.StripNewlines is static, so this setting applies to every LineItem
                // built until the next task sets it again.
                mReportOnlyUnfulfilledQuantities = Cfg.GetBool("SummaryPrintWorker", "ReportOnlyUnfulfilledQuantities", false);
                LineItem.StripNewlines = Cfg.GetBool("SummaryPrintWorker", "RemoveNewlinesFromProductNames", false);

                // Task names are matched exactly and case-sensitively, and Summary and
                // DestinationSummary run the same code. An unknown or null name leaves bSuccess
                // false.
                if (bstrTaskName == null)
                {
                    Log.LogErr("SummaryPrintWorker passed a null task name");
                }
                else if (bstrTaskName == "DeleteLocalSummaryPrints")
                {
                    DoDeleteLocalSummaryPrints(nOrderID, bstrTaskName, out bWorkingAsync, out bSuccess, out reason);
                }
                else if (bstrTaskName == "Summary" || bstrTaskName == "DestinationSummary")
                {
                    DoDestinationSummaries(nOrderID, bstrTaskName, out bWorkingAsync, out bSuccess, out reason, _pricingCalc);
                }
                else if (bstrTaskName == "OrderSummary")
                {
                    DoOrderSummary(nOrderID, bstrTaskName, out bWorkingAsync, out bSuccess, out reason, _pricingCalc, _OrderAccessor);
                }
                else if (bstrTaskName == "ThermalReceipt")
                {
                    DoThermalReceipt(nOrderID, bstrTaskName, out bWorkingAsync, out bSuccess, out reason);
                }
                else
                {
                    Log.LogErr("SummaryPrintWorker does not recognize task name: \"{0}\"", bstrTaskName);
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught in SummaryPrintWorker when working on order with ID {0}: {1}", nOrderID, x.ToString());
            }

            // Cleanup runs whether the task succeeded, failed or threw. The order and the cached
            // destination properties are disposed and all per-task fields cleared, so the next
            // task starts again from GetOrder. mBOFactory, the receipt printer and the lists from
            // InitComponent survive between tasks.
            if (mOrder != null)
                try { mOrder.Dispose(); } catch { }

            if (mProductDestinationProps != null)
                try { mProductDestinationProps.Dispose(); } catch { }

            mOrderID = -1;
            mOrder = null;
            mProducts = null;
            mLocalPrintsCollection = null;
            mDestination = null;
            mSummaryPrintIdentifier = null;
            mProductDestinationProps = null;
            // NeverFail only turns a failure into a reported success; it does not undo or change
            // anything the task already did to the order.
            if (!bSuccess)
            {
                // in some cases we don't want a failure of this task to stop the order from completing
                // example: this task was created by RPGateway itself, and failure is likely not the fault of the customer,
                //          yet the order is considered failed if this task fails
                bSuccess = Cfg.GetBool("SummaryPrintWorker", "NeverFail", false);
                if (bSuccess)
                {
                    Log.LogWarn("Suppressing failure of task \"{0}\" for order {1}", bstrTaskName, nOrderID);
                }
            }

            Log.LogDebug("setSetShouldRefreshRecipe to true");
            // This call is outside the try block, so an exception here, for example with no
            // callback assigned, escapes DoTask and the final log line is not written.
            _callbackPtr.SetShouldRefreshRecipe(true); 

            Log.LogDebug("SummaryPrintWorker.DoTask({0},\"{1}\") has {2}", nOrderID, bstrTaskName, (bSuccess ? "completed successfully" : "failed"));
        }

        /// <summary>
        /// Removes this worker's local ProductFulfill rows built by the SummaryPrintSpec factory
        /// and saves the order. Finding none counts as success; an exception during the save leaves
        /// bSuccess false.
        /// </summary>
        private void DoDeleteLocalSummaryPrints(int nOrderID, string bstrTaskName, out bool bWorkingAsync, out bool bSuccess, out int reason)
        {
            bWorkingAsync = false; // always complete the task quickly
            bSuccess = false;
            reason = 0;

            // Stored on the instance because GetOrder and the fulfill lookup read mOrderID rather
            // than taking the id as an argument.
            mOrderID = nOrderID;

            // open the order
            mOrder = GetOrder();
            if (mOrder == null)
            {
                return;
            }
			
            // The fulfill collection is fetched only when not already loaded. If
            // GetProductFulfillCollection returns null, the search below throws and DoTask logs
            // the task as failed.
            if(this.mLocalPrintsCollection == null)
            {
                RpBOOrderHelper tmpHelper = new RpBOOrderHelper();
                this.mLocalPrintsCollection = tmpHelper.GetProductFulfillCollection(this.mBOFactory, this.mOrderID, this._printFulfillerWorkerName);
            }			

            // search the ProductFulfill collection to find local print fulfillment products that represent summary prints
            string filter = @"factoryid = 'SummaryPrintSpec'";
            Kodak.RetailPlatform.BusinessObjects.IRow[] obj = null;
            // IsGetAllRowsCollection decides between FindRows and GetRows(true, filter); the same
            // choice is made wherever this collection or the product map is searched.
            if (mLocalPrintsCollection.IsGetAllRowsCollection)
            {
                obj = mLocalPrintsCollection.FindRows(filter);
            }
            else
            {
                obj = mLocalPrintsCollection.GetRows(true, filter);
            }
            if (obj == null || obj.Length == 0)
            {
                 Log.LogInfo("SummaryPrintWorker.DoDeleteLocalSummaryPrints - no summary prints found for local print fulfillment (order id = {0})", mOrderID);
                 bSuccess = true;
            }
            else
            {
                // delete the ProductFulfill records that represent the summary prints
                for (int i = 0; i < obj.Length; i++)
                {
					// The id is read before DeleteRow so that it can still be logged once the row
					// is gone.
					int obj_i_ProductID = ((int)obj[i]["productID"]);
                    mLocalPrintsCollection.DeleteRow( obj[i] );
                    Log.LogInfo("SummaryPrintWorker.DoDeleteLocalSummaryPrints - deleted summary print product (order id = {0}) (product id = {1})", mOrderID, obj_i_ProductID);
                }
                // finally, save the order with the changes
                try
                {
                    mOrder.Update(true);
                    bSuccess = true;
                }
                catch (Exception x)
                {
                    Log.LogErr("SummaryPrintWorker.DoDeleteLocalSummaryPrints - exception caught when updating order with ID {0} after deleting summary prints: {1}", mOrderID, x.ToString());
                }
            }
        }
        /// <summary>
        /// Runs ProcessDestination once for each distinct destination in the product collection,
        /// skipping null entries. The first destination that fails stops the loop, but changes made
        /// for earlier destinations are still saved before the method reports failure.
        /// </summary>
        private void DoDestinationSummaries(int nOrderID, string bstrTaskName, out bool bWorkingAsync, out bool bSuccess, out int reason, PricingCalculator _pricingCalc)
        {
            bWorkingAsync = false; // always complete the task quickly
            bSuccess = false;
            reason = 0;

            mOrderID = nOrderID;

            // open the order
            mOrder = GetOrder();
            if (mOrder == null)
            {
                return;
            }

            // get the product collection
            mProducts = GetProductCollection();
            if (mProducts == null)
            {
                return;
            }

            // get the list of destinations in the product collection (includes empty string if missing from one or more products)
            string[] destinations = GetDestinations();
            if (destinations == null)
            {
                return;
            }

            // bChanges is shared across all destinations so that a single Update(true) saves
            // everything at the end.
            bool bChanges = false;
            bool res = true;
            for (int i = 0; i < destinations.Length; i++)
                if (destinations[i] != null)
                {     
                    // do the print summary for this destination
                    mDestination = destinations[i];
                    Log.LogDebug("SummaryPrintWorker is starting work on destination \"{0}\" for order {1}", mDestination, mOrderID);
                    res = ProcessDestination(ref bChanges, _pricingCalc, _OrderAccessor);
                    Log.LogDebug("SummaryPrintWorker is done work on destination \"{0}\" for order {1}", mDestination, mOrderID);
                    if (!res) break;
                }

            // save the order if necessary
            if (bChanges)
            {
                try
                {
                    mOrder.Update(true);
                }
                catch (Exception x)
                {
                    Log.LogErr("Exception caught when updating order with ID {0} at end of summary print insertion: {1}", mOrderID, x.ToString());
                    return;
                }
            }

            // did we have any errors along the way?
            if (!res) return;

            // done
            bSuccess = true;
        }


        /// <summary>
        /// Whole-order variant: mDestination is set to null, so the helpers choose order-summary
        /// config names, identifiers and product filters, and ProcessDestination picks the print
        /// destination itself. A disabled order summary counts as success.
        /// </summary>
        private void DoOrderSummary(int nOrderID, string bstrTaskName, out bool bWorkingAsync, out bool bSuccess, out int reason, PricingCalculator _pricingCalc, ShoppingCartOrderAccessor _OrderAccessor)
        {
 
            bWorkingAsync = false; // always complete the task quickly
            bSuccess = false;
            reason = 0;

            mOrderID = nOrderID;

            // open the order
            mOrder = GetOrder();
            if (mOrder == null)
            {
                return;
            }

            // this is not a destination it is for the entire order
            mDestination = null;

            // check if this is enabled, return if not
            if (!SummaryPrintsAllowed())
            {
                bSuccess = true; // success since we are not doing it
                return;
            }

            // get the product collection
            mProducts = GetProductCollection();
            if (mProducts == null)
            {
                return;
            }

            //Proceed with checking if order summary printed, build list of products.
            bool bChanges = false;
            bool res = ProcessDestination(ref bChanges, _pricingCalc, _OrderAccessor);

            // save the order if necessary
            if (bChanges)
            {
                try
                {
                    mOrder.Update(true);
                }
                catch (Exception x)
                {
                    Log.LogErr("Exception caught when updating order with ID {0} at end of order summary print insertion: {1}", mOrderID, x.ToString());
                    return;
                }
            }

            // did we have any errors along the way?
            if (!res) return;

            // done
            bSuccess = true;
        }

        /// <summary>
        /// Renders the receipt layout into page images under the order's customer-assets folder,
        /// then adds each page image to the order as a thermal receipt product. A disabled thermal
        /// receipt or a failed CreateReceipt leaves bSuccess false.
        /// </summary>
        private void DoThermalReceipt(int nOrderID, string bstrTaskName, out bool bWorkingAsync, out bool bSuccess, out int reason)
        {
            bWorkingAsync = false; // always complete the task quickly
            bSuccess = false;
            reason = 0;

            mOrderID = nOrderID;

            // open the order
            mOrder = GetOrder();
            if (mOrder == null)
            {
                return;
            }

            // get the product collection
            mProducts = GetProductCollection();
            if (mProducts == null)
            {
                return;
            }

            // Checked only after the order and products are open. When disabled the task ends with
            // bSuccess false, so unless NeverFail is set the task is reported as failed.
            if (!ThermalReceiptEnabled)
            {
                return;
            }

            // make the receipt
            string outputDir = PathAccessor.Qualify(String.Format(@"{{customer-assets-root}}\Order_{0}", mOrderID));
            MyReceiptPrinterDevice.OutputDirectory = outputDir;
            // Arguments for CreateReceipt: the order id, a freshly loaded cart, one entry per
            // configured block builder, and the secondary-receipt flag set to false.
            Hashtable args = new Hashtable();
            args.Add("database-orderid", mOrderID);
            ShoppingCart cart = new ShoppingCart();
            cart.LoadFromOrderSynchronously(mOrderID);
            args.Add("shopping-cart", cart);

            // Each subkey of ReceiptBlockBuilderData names a builder. The subkey name becomes the
            // argument key, and its value is the instance CreateBlockBuilderHelper makes, or null
            // when creation failed.
            string key = @"SummaryPrintWorker\ReceiptBlockBuilderData";
            foreach (string child in Cfg.GetSubKeyNames(key))
                args.Add(child, CreateBlockBuilderHelper(key + @"\" + child, cart));

            args.Add("secondary-receipt", false);
            MyReceiptPrinter.ReceiptLayoutDataStore = Cfg.GetString("SummaryPrintWorker", "ThermalReceiptLayoutFile");
            // Layout file and copy count are set again for every receipt because the printer
            // object is cached and reused across tasks.
            MyReceiptPrinter.Copies = 1;

            ConversionErrorType err = default(ConversionErrorType);
            try
            {
                // The handler is attached only after a successful CreateReceipt and detached in
                // finally; removing a new delegate instance works because delegates compare by
                // target and method. The event is reset before printing so that a signal left from
                // an earlier receipt cannot end the wait early, and WaitOne has no timeout, so the
                // task blocks until a done or error progress event arrives.
                if (MyReceiptPrinter.CreateReceipt(args))
                {
                    MyReceiptPrinter.OnReceiptProgress += new ReceiptProgressEventHandler(MyReceiptPrinter_OnReceiptProgress);
                    try
                    {
                        mReceiptDoneEvent.Reset();
                        MyReceiptPrinter.PrintReceipt();
                        mReceiptDoneEvent.WaitOne();
                    }
                    finally
                    {
                        MyReceiptPrinter.OnReceiptProgress -= new ReceiptProgressEventHandler(MyReceiptPrinter_OnReceiptProgress);
                    }
                    Log.LogDebug("DoThermalReceipt: receipt pages generated");

                    // Pages are collected by probing page_image_1.jpg, page_image_2.jpg and so on
                    // until the first missing number, so a gap ends the scan. Each page becomes a
                    // separate ProductInfo with a SystemGenerated file input.
                    for (int p = 1; System.IO.File.Exists(outputDir + @"\page_image_" + p + ".jpg"); p++)
                    {
                        string imageFile = outputDir + @"\page_image_" + p + ".jpg";
                        ProductInfo pi = AddThermalReceipt();
                        InputMedia inputMedia = new InputMedia();
                        inputMedia.MediaFormat = "SystemGenerated";
                        FileImageSource fis = new FileImageSource();
                        fis.OriginalFileName = imageFile;
                        fis.MediaObj = inputMedia;
                        ImageEdits imageEdits = new ImageEdits(fis);
                        ProductEdits ed = new ProductEdits(imageEdits);
                        pi.AddInput(ed);
                        // A failed add returns at once without calling Update, so pages added
                        // before it are not saved by this method.
                        if (pi.AddObjectToOrder(mOrder, null, new DummyCheck(), ref err) == null)
                        {
                            Log.LogErr("DoThermalReceipt: ProductInfo failed to add itself to the order: err={0}", err);
                            return;
                        }
                    }

                    mOrder.Update();
                    bSuccess = true;
                }
                else
                {
                    Log.LogErr("DoThermalReceipt: CreateReceipt failed");
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught in SummaryPrintWorker.DoThermalReceipt for order {0}: {1}", mOrderID, x.ToString());
            }
        }

        /// <summary>
        /// Any of the three terminal events (done, feed error or print error) releases the waiting
        /// DoThermalReceipt; other progress events are ignored. The print result is not passed on,
        /// so an error still lets the task go on to look for page images.
        /// </summary>
        void MyReceiptPrinter_OnReceiptProgress(object sender, ReceiptProgressEventArgs e)
        {
            ProgressEventType progEventType = e.EventType;

            switch (progEventType)
            {
                case ProgressEventType.RECEIPT_DONE:
                case ProgressEventType.RECEIPT_FEED_ERROR:
                case ProgressEventType.RECEIPT_PRINT_ERROR:
                    mReceiptDoneEvent.Set();
                    break;
            }
            return;
        }

        /// <summary>
        /// Call a ReceiptBlockBuilderBase-derived class public constructor that takes one argument of type ShoppingCart.
        /// </summary>
        /// <param name="key">configuration key holding the assembly and type of the desired builder</param>
        /// <param name="cart">sole argument for builder constructor</param>
        /// <returns></returns>
        private object CreateBlockBuilderHelper(string key, ShoppingCart cart)
        {
            object instance = null;

            // Each step logs its own failure and the next step then fails as well: a failed load
            // leaves asm null so GetType throws, and a null type makes CreateInstance throw. Any
            // failure therefore ends with null being returned.
            string asm_name = Cfg.GetString(key, "Assembly");
            string type_name = Cfg.GetString(key, "Type");
            Assembly asm = null;
            Type type = null;
            try
            {
                asm = Assembly.Load(asm_name);
            }
            catch (Exception x)
            {
                Log.LogErr("CreateBlockBuilderHelper: exception while loading assembly {0}: {1}", asm_name, x.ToString());
            }

            try
            {
                type = asm.GetType(type_name, true, false);
            }
            catch (Exception x)
            {
                Log.LogErr("CreateBlockBuilderHelper: exception while getting type {0} from assembly {1}: {2}", type_name, asm_name, x.ToString());
            }

            try
            {
                instance = Activator.CreateInstance(type, new object[] { cart });
            }
            catch (Exception x)
            {
                Log.LogErr("CreateBlockBuilderHelper: exception creating instance of {0}: {1}", type_name, x.ToString());
            }

            return instance;
        }

		/// <summary>
		/// Created on first use with the component name, so logging also works from InitComponent
		/// before any task has run.
		/// </summary>
		private LoggingHelper Log
		{
			get
			{
				if(mLog == null)
				{
                    mLog = new LoggingHelper(mComponentName);
				}
				return mLog;
			}
		}

        // doubles single quotes so that a value can be placed inside a quoted filter literal
        private static string QuoteFilterValue(string value)
        {
            // O'Brien becomes O''Brien, so the value can sit between the single quotes of a filter
            // without ending the literal early. Null passes through as null.
            return (value == null) ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Opens the order business object for mOrderID, creating the shared BOFactory on first
        /// use; the factory is kept for later tasks. Returns null after logging when the factory,
        /// the lookup or the cast to IRow fails, and every caller treats null as a failed task.
        /// </summary>
        private IRow GetOrder()
        {
            // get BO factory, used to create task object
            try
            {
                if (mBOFactory == null)
                {
                    mBOFactory = new BOFactory();
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception thrown when creating BO Factory: {0}", x.ToString());
                return null;
            }

            // get the order object
            IBusinessObj tempOrder = null;
            try
            {
                tempOrder = mBOFactory.GetBO("order", mOrderID, true);
                if (tempOrder == null)
                {
                    Log.LogErr("BOFactory returned null for order with ID {0}", mOrderID);
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception thrown when getting order object for ID {0}: {1}", mOrderID, x.ToString());
                return null;
            }

            // OK if we got it, then try to down-cast it to row
            IRow retval = tempOrder as IRow;
            // When GetBO returned null, the cast also yields null, so a second error is logged for
            // the same failure.
            if (retval == null)
            {
                Log.LogErr("Error when casting order BO to IRow for order with ID {0}", mOrderID);
            }

            // done
            return retval;
        }

        /// <summary>
        /// Returns null after logging on failure, and every caller stops the task on null.
        /// </summary>
        private IRowCollection GetProductCollection()
        {
            IRowCollection retval = null;
            try
            {
                // While we could get the entire Order object and work with that,
                // we do not have to do that.  The product collection is a child of the
                // order object, and we can work directly with the product collection as long
                // as we have the the order object's database key.  For this reason, we do
                // not get the entire order.
                retval = (IRowCollection)mOrder.GetChild("ProductCollection", true);
                if (retval == null)
                {
                    Log.LogErr("Null returned when trying to get product collection from order for order id {0}", mOrderID);
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught when getting product collection from order for order with ID {0}: {1}", mOrderID, x.ToString());
            }
            return retval;
        }

        /// <summary>
        /// Cached in mProductDestinationProps for the rest of the task, and DoTask disposes and
        /// clears it. A failed fetch logs and returns null, which makes the next GetRows on it
        /// throw inside the caller's try.
        /// </summary>
        private IRowCollectionBase GetProductDestinationProps()
        {
            if (mProductDestinationProps != null)
                return mProductDestinationProps;

            try
            {
                // While we could get the entire ProductDestinationProperty object and work with that,
                // we do not have to do that.  We can work directly with the product destination collection.
                // For this reason, we do not get the entire destination object.
                mProductDestinationProps = (IRowCollectionBase)mBOFactory.GetBO("ProductDestinationPropertyCollection", true);
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught when getting ProductDestinationProperty collection: {0}", x.ToString());
            }

            return mProductDestinationProps;
        }

        /// <summary>
        /// Copies the distinct fulfilleddestination values into a string array. A null result from
        /// GetUniqueFieldList becomes an empty array, and an exception yields null, which
        /// DoDestinationSummaries treats as failure.
        /// </summary>
        private string[] GetDestinations()
        {
            string[] retval = null;
            try
            {
                object[] destinations = mProducts.GetUniqueFieldList(mDestinationField);
                //Destinations returns an empty array if every record is empty.  
                //Based on TFS-147645.
                if (destinations == null)
                {
                    retval = new string[] { };
                }
                else
                {
                    retval = new string[destinations.Length];
                    for (int i = 0; i < destinations.Length; i++)
                    {
                        retval[i] = (string)destinations[i];
                    }
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught when getting unique destinations from product collection from order for order with ID {0}: {1}", mOrderID, x.ToString());
            }
            return retval;
        }

        /// <summary>
        /// Makes the summary pages for the current mode. The return value means "no error":
        /// skipping (disabled, no identifier, nothing to print, summary made elsewhere) returns
        /// true, while lookup or build failures return false. The steps run in order: pick
        /// mPrintDestination, get the print identifier, fetch sorted product rows, build line items
        /// and collect stale summary rows, delete the stale rows, paginate, then add and fill one
        /// product per page. bChanges is set once anything was added or removed.
        /// </summary>
        private bool ProcessDestination(ref bool bChanges, PricingCalculator _pricingCalc, ShoppingCartOrderAccessor _OrderAccessor)
        {
            if (mDestination != null && (!SummaryPrintsAllowed()))
            {
                // if we are processing a specific destination, then check if summary prints are allowed
                // (if called for specific destinations, then skip that destination)
                Log.LogDebug("Destination Summary Prints disabled for destination \"{0}\"", mDestination);
                return true;
            }

            // determine destination, product ID
            if (mDestination != null)
            {
                mPrintDestination = mDestination;
            }
            else
            {
                // DPS systems by their nature will render all their orders, so don't check 
                // DPS systems for where the products will ultimately be rendered
                if (MultiheadHelper.IsDPS)
                {
                    Log.LogInfo("Order summary will be added on this system as this is a DPS system");
                }
                else
                {
                    // non DPS systems at times will not render all the products so we 
                    // need to check which products will be rendered on this system
                    Log.LogInfo("Determine if the order summary will be added on this system as this is not a DPS system");
                    bool allProductsFulfilledHere = true;

                    // A product with servicelevel above 1 means part of the order is fulfilled on
                    // another system, which is left to add the summary. Rows with a null
                    // servicelevel count as local.
                    IRow[] productRows = mProducts.FindRows();
                    foreach (IRow productRow in productRows)
                    {
                        object serviceLevelObj = productRow["servicelevel"];
                        if (serviceLevelObj != null && (int)serviceLevelObj > 1)
                        {
                            Log.LogInfo("Found product in order with service level {0} > 1, indicate that not all products are going to be fulfilled on this system", (int)serviceLevelObj);
                            allProductsFulfilledHere = false;
                            break;
                        }
                    }

                    if (allProductsFulfilledHere)
                    {
                        Log.LogInfo("All products will be fulfilled on this system, will attempt to add an Order Summary Print Product to the order");
                    }
                    else
                    {
                        Log.LogInfo("Not adding an Order Summary Print Product since it will be added on another system");
                        return true;
                    }
                }
                // determine the Summary Print Product Identifier (and decide if it should be generated)

                mPrintDestination = GetOrderSummaryPrintDestination();

	            if (mPrintDestination == null)
	            {
                    // an error occurred
                    return false;
	            }
                else if (mPrintDestination.Length == 0)
                {
                    // Order Summary prints have been disabled
                    Log.LogInfo("Skipping Order Summary Print generation, because no destination is configured to receive order summary prints");
                    return true;
                }
            }

            // Same convention as for the destination: null is an error, while an empty identifier
            // means no summary product is configured here, so it is skipped without failing.
            mSummaryPrintIdentifier = GetSummaryPrintIdentifier(mPrintDestination);
            if (mSummaryPrintIdentifier == null)
            {
                // SummaryPrintType and the second argument only feed the log text; the second
                // argument is empty for destination summaries.
                Log.LogWarn("Skipping {0}, because there was a problem getting the {1} Summary Print Product Identifier", SummaryPrintType(), (mDestination == null ? "Order" : ""));
                return false;
            }
            else if (mSummaryPrintIdentifier.Length == 0)
            {
                Log.LogInfo("Skipping {0}, because the {1} Summary Print Product Identifier is empty", SummaryPrintType(), (mDestination == null ? "Order" : ""));
                return true;
            }

            // search the product collection to find the product records that should appear in the Summary Print
            IRow[] productRecords = GetSortedProductRecordsForCurrDestination();
            if (productRecords == null)
            {
                Log.LogWarn("Skipping {0}, because we failed to get a sorted list of products to summarize", SummaryPrintType());
                return false;
            }

            // get line item list
            ArrayList lineItems = null;
            ArrayList recordsToDelete = null;
            int mediaSurface = -1; // may be set in call to method implemented for Order Summaries
            // mediaSurface comes back from BuildLineItemList as -1 when unknown and is copied onto
            // every page product by AddProduct.
            if (!BuildLineItemList(productRecords, out lineItems, out recordsToDelete, out mediaSurface, _pricingCalc))
            {
                Log.LogWarn("Skipping {0}, because there was an error while trying to build the line item list", SummaryPrintType());
                return false;
            }

            // remove old summary prints (if any)
            if (recordsToDelete != null && recordsToDelete.Count > 0)
            {
                // Stale summary rows are removed even when the new line list turns out empty, so a
                // re-run with nothing left to summarize still clears the old pages.
                foreach (IRow prod in recordsToDelete)
                {
                    try
                    {
                        Log.LogInfo("Removing stale summary print product (order id = {0}) (product id = {1}) (productidentifier = '{2}') (destination = '{3}')", mOrderID, prod.Id, prod[mProductIDField], prod[mDestinationField]);
                    }
                    catch { }
                    RemoveProduct(prod);
                    if (!bChanges)
                        bChanges = true;
                }
            }

            // check line item list size, return if nothing to do
            if (lineItems == null || lineItems.Count == 0)
            {
                Log.LogInfo("Skipping {0}, because line item list is empty", SummaryPrintType());
                return true;
            }

            // get text hole defn
            int entriesPerPage = 0;
            ArrayList textHoles = null;
            // entriesPerPage becomes the largest N among the product's ProductIdN text holes, and
            // textHoles holds every other hole. The line item count is passed through for tokens
            // whose text depends on it.
            if (!GetTextHoleInformation(out entriesPerPage, out textHoles, _pricingCalc, mSummaryPrintIdentifier, lineItems.Count))
            {
                Log.LogWarn("Skipping {0}, because we failed to get text hole information for product \"{1}\"", SummaryPrintType(), mSummaryPrintIdentifier);
                return false;
            }

            // Orders with more than 4 line items on a QR code summary get an extra second sheet.
            _numPagesNeeded = (lineItems.Count + entriesPerPage - 1) / entriesPerPage;
            if (makeQRCode && (lineItems.Count > 4))
            {
                _secondSheet = true;
                _numPagesNeeded++;
            }
            else
            {
                _secondSheet = false;
            }
            for (int pageNum = 0; pageNum < _numPagesNeeded; pageNum++ )
            {
                // In the example above page 0 takes items 0 to 4 and page 1 items 5 and 6. On the
                // extra QR page firstIndex is 10, so lineCount becomes 7 - 10 = -3 and no line
                // items are written there.
                int firstIndex = pageNum * entriesPerPage;
                int lineCount = entriesPerPage;

                //Incase the page already has at least one check in it, and there are extra lines see below.
                if ((firstIndex + lineCount) > lineItems.Count)
                {
                    lineCount = lineItems.Count - firstIndex;
                }

                // create product for this page
                IRow newProd = AddSummaryPrint(mediaSurface, _pricingCalc, _OrderAccessor, (pageNum+1 == _numPagesNeeded), productRecords);
                if (newProd == null)
                {
                    Log.LogWarn("Skipping {0}, because we failed to add the summary print product to the order", SummaryPrintType());
                    return false;
                }

                // mSummaryQRPrintIdentifier is assigned inside AddSummaryPrint, so this reload of
                // text holes has to follow that call. It replaces entriesPerPage and textHoles
                // with the second sheet's definitions for this last page only.
                if ((_secondSheet) && ((pageNum+1) == _numPagesNeeded) && ( mSummaryQRPrintIdentifier != null ))
                {
                    //QR code second page has only N2R helpful info
                    if (!GetTextHoleInformation(out entriesPerPage, out textHoles, _pricingCalc, mSummaryQRPrintIdentifier, lineItems.Count))
                    {
                        Log.LogWarn("Skipping {0}, because we failed to get text hole information for product \"{1}\"", SummaryPrintType(), mSummaryQRPrintIdentifier);
                        return false;
                    }
                }

                // set line item text
                bChanges = true;

                // The page product already sits in the collection, so bChanges is set before its
                // text is filled; any failure below deletes that row again and returns false.
                bool useNewFormat = true;

                INameValueCollection textLineCollection = GetTextLineCollection(newProd);
                if (textLineCollection == null)
                {
                    useNewFormat = false;
                }

                if (useNewFormat)
                {
                    for (int onPage = 0; onPage < lineCount; onPage++)
                    {
                        LineItem item = (LineItem)lineItems[onPage + firstIndex];
                        // Slot numbers on the page are 1-based to match the ProductId1, Quantity1
                        // and ProductPrice1 text holes. Thumbnails are only added in QR mode and
                        // only when BuildLineItemList recorded a product row id for the item.
                        if(!(SetLineItemText(textLineCollection, onPage + 1, item)))
                        {
                            useNewFormat = false;
                            break;
                        }
                        if (makeQRCode && useNewFormat && item.FirstProductRecordID != 0 )
                        {
                            AddThumbnailsToLineItem(newProd, item, onPage + 1);

                        }
                    }
                }

                //Fill in Page number, dates, and TEXTLINE data for OSP generation

                if (useNewFormat && textHoles != null)
                {
                    // The other text holes get their values here, and those may include this
                    // page's number and the total count, for example page 2 of 3.
                    for (int i = 0; i < textHoles.Count; i++)
                    {
                        TextHole textHole = (TextHole)textHoles[i];
                        if (!(SetTextHoleText(textLineCollection, textHole, pageNum + 1, _numPagesNeeded)))
                        {
                            useNewFormat = false;
                            break;
                        }
                    }
                }

                if (!useNewFormat)
                {
                    // something went wrong when setting up the text lines
                    // attempt to undo what we just did
                    try
                    {
                        mProducts.DeleteRow(newProd);
                    }
                    catch
                    {
                    }

                    Log.LogWarn("Skipping {0}, because we had an error setting text hole values on the Summary Print Product", SummaryPrintType());
                    return false;
                }

                // if we made it to here, then it all was a success
                Log.LogInfo("{0} successfully added to order ({1} of {2})", SummaryPrintType(), pageNum + 1, _numPagesNeeded);
            } //End of pagination loop.

            // done
            return true;
        }

        /// <summary>
        /// Reads the order's Net2Retail flag on every access; a missing field or a failed cast logs
        /// a warning and counts as false. Many methods use it repeatedly, and each use reads the
        /// order row again.
        /// </summary>
        private bool OrderIsNet2Retail
        {
            get
            {
                bool orderIsNet2Retail = false;
                try
                {
                    orderIsNet2Retail = ((bool)mOrder["Net2Retail"]);
                }
                catch (Exception x)
                {
                    Log.LogWarn("Exception caught when trying to access Net2Retail field of order {0}: {1}", mOrderID, x.ToString());
                }
                return orderIsNet2Retail;
            }
        }

        /// <summary>
        /// Chooses the Net2Retail-prefixed config names when the order has that flag set.
        /// </summary>
        private bool SummaryPrintsAllowed()
        {
            return SummaryPrintsAllowed(OrderIsNet2Retail);
        }

        /// <summary>
        /// Decides in two steps: a SummaryPrintWorker setting names another config value, and that
        /// value's boolean decides. The setting is EnabledValueName for destination summaries or
        /// OrderSummaryEnabledValueName for order summaries, each optionally prefixed with
        /// Net2Retail. An unset setting, or an exception anywhere, leaves the answer true.
        /// </summary>
        private bool SummaryPrintsAllowed(bool useNet2RetailConfigValues)
        {
            bool retVal = true;
            int placeholder = -1;
            string subNamePrefix = (useNet2RetailConfigValues ? "Net2Retail" : "");
            //Added to determine which enabled value to use if its a N2R order.
            try
            {
                string allowedValueName = null;
                if (mDestination != null)
                {
                    subNamePrefix += "EnabledValueName";

                    allowedValueName = Cfg.GetString("SummaryPrintWorker", subNamePrefix);
                }
                else
                {
                    subNamePrefix += "OrderSummaryEnabledValueName";

                    allowedValueName = Cfg.GetString("SummaryPrintWorker", subNamePrefix);
                }
                if ((allowedValueName == null) || (allowedValueName.Length == 0))
                {
                    // (i.e.) this value has not been set so assume we should proceed with generating summary prints
                    return true;
                }
                // either the product identifier or the destination might be specified in the name of the variable
                if (mDestination != null)
                {
                    // Every [destination] in the name is replaced by the current destination, so
                    // "Dest\[destination]\Enabled" with destination Lab1 becomes
                    // "Dest\Lab1\Enabled". The three branches handle the placeholder at the start,
                    // at the end and in the middle.
                    placeholder = allowedValueName.IndexOf("[destination]");

                    while (placeholder >= 0)
                    {
                        if (placeholder == 0)
                        {
                            allowedValueName = mDestination + allowedValueName.Substring(13); // 13 == length of "[destination]"
                        }
                        else if (placeholder == allowedValueName.Length - 13)
                        {
                            allowedValueName = allowedValueName.Substring(0, placeholder) + mDestination;
                        }
                        else
                        {
                            allowedValueName = allowedValueName.Substring(0, placeholder) + mDestination + allowedValueName.Substring(placeholder + 13);
                        }
                        placeholder = allowedValueName.IndexOf("[destination]");
                    }
                }

                // perform the test
                retVal = CheckConfigValue(allowedValueName);
            }
            catch (Exception x)
            {
                Log.LogWarn("Exception caught when trying to decide whether summary printing is enabled for {0}: {1}", SummaryPrintType(), x.ToString());
            }

            return retVal;
        }

        /// <summary>
        /// Splits a config path at its last backslash and reads that boolean. A name without a
        /// backslash is read with an empty node name, and a trailing backslash gives an empty value
        /// name. A failed read logs and returns false, so unlike SummaryPrintsAllowed this defaults
        /// to disabled.
        /// </summary>
        private bool CheckConfigValue(string configValName)
        {
            bool retVal = false;

            // separate the name of the variable into a node name and a boolean value name
            // ex: "SummaryPrint\IsEnabled" becomes nodeName = "SummaryPrint" and boolValueName = "IsEnabled"
            int lastIndexOfBackslash = configValName.LastIndexOf(@"\");
            string nodeName = null;
            string boolValueName = null;
            if (lastIndexOfBackslash < 0)
            {
                nodeName = "";
                boolValueName = configValName;
            }
            else if (lastIndexOfBackslash == configValName.Length - 1)
            {
                nodeName = configValName.Substring(0, lastIndexOfBackslash);
                boolValueName = "";
            }
            else
            {
                nodeName = configValName.Substring(0, lastIndexOfBackslash);
                boolValueName = configValName.Substring(lastIndexOfBackslash + 1);
            }

            // first check the enabled status for the specified destination
            try
            {
                retVal = Cfg.GetBool(nodeName, boolValueName);
            }
            catch (Exception x)
            {
                Log.LogWarn("While checking whether summary prints are enabled for {0}, an exception was caught when calling Cfg.GetBool(\"{1}\",\"{2}\"): {3}", SummaryPrintType(), nodeName, boolValueName, x.ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Same indirection as SummaryPrintsAllowed but through ThermalReceiptEnabledValueName, and
        /// the name goes straight to CheckConfigValue, so there is no [destination] substitution
        /// and a failed read means disabled.
        /// </summary>
        private bool ThermalReceiptEnabled
        {
            get
            {
                string subNamePrefix = (OrderIsNet2Retail ? "Net2Retail" : "");
                string enabledValueName = Cfg.GetString("SummaryPrintWorker", subNamePrefix + "ThermalReceiptEnabledValueName");

                return CheckConfigValue(enabledValueName);
            }
        }

        /// <summary>
        /// Chooses which destination on this system should receive a system-generated print. Rows
        /// with destinationPropertyName set to 'true' give candidates, each kept only if its own
        /// 'enabled' property is 'true' and ranked by the integer in preferencePropertyName,
        /// default 100. Returns "" when nothing qualifies and null when an exception is caught.
        /// </summary>
        private string GetPrintDestination(string destinationPropertyName, string preferencePropertyName, Func<string, string> getPrintIdentifier)
        {
            string retval = null;
            try
            {
                // while we could get the entire ProductDestinationProperty object, parse it, and work with its child ProductDestinationProperties,
                // we do not have to do that.  We can work directly with the ProductDestinationProperties collection.
                // For this reason, we do not get the entire ProductDestinationProperty object
                IRowCollectionBase productDestinationProps = GetProductDestinationProps();

                // get the rows that are set to indicate target destinations for summary prints
                string propDestFilter = "propertyname = '" + destinationPropertyName + "' AND propertyvalue = 'true'";

                IRow[] propDestRows = productDestinationProps.GetRows(true, propDestFilter);
                if (propDestRows == null || propDestRows.Length == 0)
                {
                    // Order Summary prints are entirely disabled
                    retval = "";
                }
                else
                {
                    // go through possible destinations, decide which one is on this system and has the highest preference
                    // (it is possible that printing the Order Summary is targeted at more than one destination, but any given system should just choose one)

                    CandidateDestination candidate = null;
                    // The list is keyed by preference, then by row order, so that two enabled
                    // destinations with the same preference are both kept.
                    SortedList<Tuple<int, int>, CandidateDestination> candidateList = new SortedList<Tuple<int, int>, CandidateDestination>(propDestRows.Length);
                    for (int i = 0; i < propDestRows.Length; i++)
                    {
                        // One CandidateDestination object is reused until it proves enabled; only
                        // enabled ones are stored, so the next row then gets a new object.
                        if (candidate == null)
                        {
                            candidate = new CandidateDestination();
                        }

                        candidate.Init(propDestRows[i], productDestinationProps, preferencePropertyName, propDestFilter, Log);
                        if (candidate.Enabled)
                        {
                            // Keys sort by preference ascending, then by row position: preferences
                            // 10 and 5 put the 5 first, and two candidates both at 100 keep their
                            // row order.
                            candidateList.Add(Tuple.Create(candidate.PreferredOrder, i), candidate);
                            candidate = null;
                        }
                    }

                    if (candidateList.Count == 0)
                    {
                        // Order Summary prints are entirely disabled
                        retval = "";
                    }
                    else if (candidateList.Count == 1)
                    {
                        // take the only one
                        foreach (var candKeyValue in candidateList)
                        {
                            retval = candKeyValue.Value.Destination;
                        }
                    }
                    else
                    {
                        // pick the highest one
                        string firstDestination = null;
                        // Walks candidates from the lowest preference number upward and takes the
                        // first where ThereAreProductsThatWillPrintAtThisDestination finds
                        // unfinished products other than the summary itself; the media surface it
                        // reports is discarded here. If none qualifies, the lowest-numbered
                        // candidate is used.
                        foreach (var rec in candidateList)
                        {
                            if (firstDestination == null)
                            {
                                firstDestination = rec.Value.Destination;
                            }

                            int ignore = 0;
                            // get the summary print identifier for this destination
                            string sumPrintIdent = getPrintIdentifier(rec.Value.Destination);
                            // if we don't generate this Order Summary, then skip this one
                            if (ThereAreProductsThatWillPrintAtThisDestination(rec.Value.Destination, sumPrintIdent, out ignore))
                            {
                                retval = rec.Value.Destination;
                                break;
                            }
                        }
                        // Because pricing overrides were added not every product is mapped properly in the outgoingproductmap, by adding this configuration values like "Discount, Adjustment, etc" aren't
                        // messed up if it goes down this code path.  Picks up the first destination in the list for these avenues.
                        if (retval == null)
                        {
                            retval = firstDestination;
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught in SummaryPrintWorker.GetOrderSummaryPrintDestination order summary prints will not be generated for order {0}: {1}", mOrderID, x.ToString());
            }
            return retval;
        }

        private string GetOrderSummaryPrintDestination()
        {
            return GetPrintDestination("OrderSummaryPrintDestination", "OrderSummaryPrintPreference", GetSummaryPrintIdentifier);
        }

        private string GetThermalReceiptPrintDestination()
        {
            return GetPrintDestination("ThermalReceiptPrintDestination", "ThermalReceiptPrintPreference", GetThermalReceiptPrintIdentifier);
        }

        /// <summary>
        /// Reads SummaryPrintIdentifier for destination summaries or OrderSummaryPrintIdentifier
        /// for order summaries. It is also the identifier lookup handed to GetPrintDestination,
        /// where it runs with mDestination null.
        /// </summary>
        private string GetSummaryPrintIdentifier(string printDestination)
        {
            string propertyName = null;
            if (mDestination != null)
            {
                propertyName = "SummaryPrintIdentifier";
            }
            else
            {
                propertyName = "OrderSummaryPrintIdentifier";
            }

            return GetPrintIdentifier(printDestination, propertyName);
        }

        /// <summary>
        /// Returns "" when the destination has no such property, null when more than one row
        /// matches or on an exception, and otherwise the property's string value.
        /// </summary>
        private string GetPrintIdentifier(string printDestination, string propertyName)
        {
            string retval = null;
            try
            {
                // while we could get the entire ProductDestinationProperty object, parse it, and work with its child ProductDestinationProperties,
                // we do not have to do that.  We can work directly with the ProductDestinationProperties collection.
                // For this reason, we do not get the entire ProductDestinationProperty object
                IRowCollectionBase productDestinationProps = GetProductDestinationProps();

                // check the row for the destination
                string filter = "destination = '" + QuoteFilterValue(printDestination) + "' AND propertyname = '" + QuoteFilterValue(propertyName) + "'";
                // Both values pass through QuoteFilterValue, so destinations containing an
                // apostrophe still match their rows.
                IRow[] arrayOfRows = productDestinationProps.GetRows(true, filter);
                if (arrayOfRows == null || arrayOfRows.Length == 0)
                {
                    retval = "";
                }
                else if (arrayOfRows.Length > 1)
                {
                    // retval stays null here, which callers treat as an error rather than as "not
                    // configured".
                    Log.LogErr("More than one record in ProductDestinationProperty collection matches this filter: \"{0}\"", filter);
                }
                else
                {
                    object retValAsObject = arrayOfRows[0]["propertyvalue"];

                    // force QR code format selection for order summary print

                    if (makeQRCode)
                    {
                        // In QR mode the stored value is ignored and a portrait layout forced:
                        // 5x7ThermalLP gets OrderSummaryPortrait5, every other destination
                        // OrderSummaryPortrait4. This happens for any propertyName, the thermal
                        // receipt one included, but only after exactly one row matched.
                        if (printDestination == "5x7ThermalLP")
                        {
                            retval = "OrderSummaryPortrait5";
                        }
                        else
                        {
                            retval = "OrderSummaryPortrait4";
                        }
                    }
                    else
                    {
                        // A stored null or DBNull value reads as "", the "not configured" answer.
                        if ((retValAsObject == null) || (Convert.IsDBNull(retValAsObject)))
                        {
                            retval = "";
                        }
                        else
                        {
                            retval = (string)retValAsObject;
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught in SummaryPrintWorker.GetPrintIdentifier({0},{1}): {2}", printDestination, propertyName, x.ToString());
            }
            return retval;
        }

        private string GetThermalReceiptPrintIdentifier(string printDestination)
        {
            return GetPrintIdentifier(printDestination, "ThermalReceiptPrintIdentifier");
        }

        /// <summary>
        /// Loads the text hole names defined for a print product. Names ProductIdN, QuantityN and
        /// ProductPriceN with an integer N are filled per line by SetLineItemText and get no
        /// TextHole; the largest ProductId N becomes numProductEntries, so holes ProductId1 to
        /// ProductId6 give six lines per page. Every other name becomes a TextHole whose value is
        /// worked out right away.
        /// </summary>
        private bool GetTextHoleInformation(out int numProductEntries, out ArrayList textHoles, PricingCalculator _pricingCalc, string summaryPrintIdentifier, int lineItemCnt)
        {
            numProductEntries = 0;
            textHoles = null;

            IRowCollectionBase textHoleToProdCollection = null;
            try
            {
                // while we could get the entire TextHoleToProduct object and work with that,
                // we do not have to do that.  The TextHoleToProductRef child is contained within the
                // TextHoleToProductCollectionRef collection, where we can work directly with the collection.
                // For this reason, we do not get the entire TextHoleToProduct object.
                textHoleToProdCollection = (IRowCollectionBase)mBOFactory.GetBO("TextHoleToProductXRefCollection", true);
				string filter = "productidentifier = '" + QuoteFilterValue(summaryPrintIdentifier) + "'";
                IRow[] rows = ((IRowCollectionBase)textHoleToProdCollection).GetRows(true, filter);
                // An empty array is not an error at this point; it ends with numProductEntries at
                // 0 and the check below.
                if (rows == null)
                {
                    Log.LogErr("Call to get text hole definitions for product \"{0}\" returned no rows", summaryPrintIdentifier);
                    return false;
                }

                for (int i = 0; i < rows.Length; i++)
                {
                    object textHoleNameObj = rows[i]["textholename"];
                    // Rows without a usable name are skipped without failing the product.
                    if (textHoleNameObj == null || Convert.IsDBNull(textHoleNameObj))
                    {
                        Log.LogWarn("Attempt to retrieve \"textholename\" from TextHoleToProductXRef for product \"{0}\" returned null", summaryPrintIdentifier);

                        // continue and skip this text hole
                        continue;
                    }

                    string textHoleName = textHoleNameObj.ToString();
                    if (textHoleName == null || textHoleName.Length == 0)
                    {
                        Log.LogWarn("Attempt to retrieve \"textholename\" from TextHoleToProductXRef for product \"{0}\" returned null or empty string", summaryPrintIdentifier);

                        // continue and skip this text hole
                        continue;
                    }

                    // A name such as ProductIdentifier starts with ProductId, but its suffix does
                    // not parse, so it falls through and becomes an ordinary TextHole.
                    if (textHoleName.IndexOf("ProductId") == 0)
                    {
                        string suffix = textHoleName.Substring(9); // 9 == strlen("ProductId")
                        try
                        {
                            int val = Int32.Parse(suffix);
                            if (val > numProductEntries)
                                numProductEntries = val;
                            // these are handled by the SummaryPrintRow, so continue
                            continue;
                        }
                        catch
                        {
                            /* can get here if error parsing result of textHoleName.substring(9), for instance on a text hole name of "ProductIdentifier" */
                        }
                    }

                    if (textHoleName.IndexOf("Quantity") == 0)
                    {
                        string suffix = textHoleName.Substring(8); // 8 == strlen("Quantity")
                        try
                        {
                            int val = Int32.Parse(suffix);

                            // these are handled by the SummaryPrintRow, so continue
                            continue;
                        }
                        catch
                        {
                        }
                    }

                    if (textHoleName.IndexOf("ProductPrice") == 0)
                    {
                        string suffix = textHoleName.Substring(12); // 12 == strlen("ProductPrice")
                        try
                        {
                            int val = Int32.Parse(suffix);
                            // these are handled by the SummaryPrintRow, so continue
                            continue;
                        }
                        catch
                        {
                        }
                    }

                    if (textHoles == null)
                    {
                        textHoles = new ArrayList();
                    }

                    // TextHole reads its config and order data in its constructor, so every value
                    // is fixed for all pages built from this list except the page-number and
                    // page-count arguments.
                    TextHole textHole = new TextHole(textHoleName, mOrder, mOrderID, mDestination, Log, _pricingCalc, lineItemCnt);
                    textHoles.Add(textHole);
                }

                // The QR second sheet may have no product lines, so zero ProductId holes is an
                // error only when no second sheet is being built; ProcessDestination sets
                // _secondSheet before the first call here.
                if ((numProductEntries == 0) && (!_secondSheet))
                {
                    Log.LogErr("Did not find any text hole definitions for product \"{0}\" with text hole names of the form \"ProductIdN\", where N is an integer.  We cannot generate a summary print using this product.", summaryPrintIdentifier);
                    return false;
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught in SummaryPrintWorker.GetTextHoleInformation for summary print product \"{0}\": {1}", summaryPrintIdentifier, x.ToString());
                return false;
            }
            finally
            {
                if (textHoleToProdCollection != null)
                    textHoleToProdCollection.Dispose();
            }

            return true;
        }//End of GetTextHoleInformation

        /// <summary>
        /// Destination mode filters on the one destination plus an optional extra filter from
        /// config and sorts by fulfilledproductidentifier. Order mode ORs together every
        /// destination whose IncludeInOrderSummaryPrint property is 'true', e.g.
        /// (fulfilleddestination = 'A' OR fulfilleddestination = 'B') AND extra, picks the extra
        /// filter by makeQRCode, and sorts Net2Retail orders by name. BuildLineItemList only merges
        /// adjacent rows, so the sort matters. Returns null on failure.
        /// </summary>
        private IRow[] GetSortedProductRecordsForCurrDestination()
        {
            IRow[] retval = null;
            try
            {
                if (mDestination != null)
                {
                    StringBuilder destinationFilter = new StringBuilder();
                    destinationFilter.Append(mDestinationField);
                    destinationFilter.Append(" = '");
                    destinationFilter.Append(QuoteFilterValue(mDestination));
                    destinationFilter.Append("'");

                    // allow for extra filter string (if any)
                    string extraFilter = Cfg.GetString("SummaryPrintWorker", "DestinationSummaryPrint-ProductFilter", "");
                    // The extra filter is appended as raw filter text; it is not quoted or wrapped
                    // in parentheses.
                    if (extraFilter.Length > 0)
                    {
                        destinationFilter.Append(" AND ");
                        destinationFilter.Append(extraFilter);
                    }
                    Log.LogDebug("SummaryPrintWorker.GetSortedProductRecordsForCurrDestination - Filter string = \"{0}\"", destinationFilter.ToString());
                    retval = mProducts.FindRows(destinationFilter.ToString(), mProductIDField);
                    if (retval == null)
                    {
                        Log.LogErr("Destination \"{0}\" was listed as a destination that appeared in the product list of order with ID {1}, but an attempt to find product rows for this order and destination returned null.  Filter was {2}", mDestination, mOrderID, destinationFilter.ToString());
                    }
                }
                else
                {
                    // while we could get the entire ProductDestinationProperty object, parse it, and work with its child ProductDestinationProperties,
                    // we do not have to do that.  We can work directly with the ProductDestinationProperties collection.
                    // For this reason, we do not get the entire ProductDestinationProperty object
                    IRowCollectionBase productDestinationProps = GetProductDestinationProps();

                    // get the rows that are set to indicate target destinations for summary prints
                    string propDestFilter = "propertyname = 'IncludeInOrderSummaryPrint' AND propertyvalue = 'true'";

                    IRow[] propDestRows = productDestinationProps.GetRows(true, propDestFilter);
                    if (propDestRows != null)
                    {
                        StringBuilder orderFilter = new StringBuilder();
                        for (int i = 0; i < propDestRows.Length; i++)
                        {
                            // Rows with a null or empty destination are skipped and add nothing to
                            // the OR list.
                            string destination = (propDestRows[i]["destination"] as string);
                            if (destination != null && destination.Length > 0)
                            {
                                if (orderFilter.Length == 0) orderFilter.Append("(");
                                else orderFilter.Append(" OR ");

                                orderFilter.Append(mDestinationField);
                                orderFilter.Append(" = '");
                                orderFilter.Append(QuoteFilterValue(destination));
                                orderFilter.Append("'");
                            }
                        }
                        if (orderFilter.Length > 0) orderFilter.Append(")");

                        // add the extra filter (if any)
                        string extraFilter = "";
                        if (makeQRCode)
                        {
                            extraFilter = Cfg.GetString("SummaryPrintWorker", "QROrderSummaryPrint-ProductFilter", "");
                        }
                        else
                        {
                            extraFilter = Cfg.GetString("SummaryPrintWorker", "OrderSummaryPrint-ProductFilter", "");
                        }
                        if (extraFilter.Length > 0)
                        {
                            if (orderFilter.Length > 0) orderFilter.Append(" AND ");
                            orderFilter.Append(extraFilter);
                        }

                        Log.LogDebug("SummaryPrintWorker.GetSortedProductRecordsForCurrDestination - Filter string = \"{0}\"", orderFilter.ToString());
                        // get the product records
                        if (OrderIsNet2Retail)
                        {
                            //Change sort from fulfilledproductidentifier to name if it is a net2retail order
                            retval = mProducts.FindRows(orderFilter.ToString(), mProductNameField);
                        }
                        else
                        {
                            retval = mProducts.FindRows(orderFilter.ToString(), mProductIDField);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught in SummaryPrintWorker.GetSortedProductRecordsForCurrDestination, called for {0}: {1}", SummaryPrintType(), x.ToString());
            }
            return retval;
        }

        /// <summary>
        /// True when this worker's fulfill collection holds at least one row at printDestination
        /// that is not the summary product, has copies ordered and is not fully fulfilled.
        /// mediaSurface becomes the first non-negative MediaSurface among those rows, or -1. Any
        /// failure returns false.
        /// </summary>
        private bool ThereAreProductsThatWillPrintAtThisDestination(string printDestination, string summaryPrintIdentifier, out int mediaSurface)
        {
            mediaSurface = -1;
            try
            {
                if (mLocalPrintsCollection == null)
                {
                    RpBOOrderHelper tmpHelper = new RpBOOrderHelper();
                    mLocalPrintsCollection = tmpHelper.GetProductFulfillCollection(mBOFactory, mOrderID, _printFulfillerWorkerName);
                }
                if (mLocalPrintsCollection == null)
                {
                    Log.LogErr("IRPBOOrderHelper.GetProductFulfillCollection returned null for order id = {0} and worker name = \"{1}\"", mOrderID, _printFulfillerWorkerName);
                    return false;
                }

                // search the product fulfill collection for products that
                // 1) are not the summary print product for this destination
                // 2) are destined for this destination
                // 3) still need to be produced
                // 4) have a nontrivial quantity associated with them
                StringBuilder filter = new StringBuilder();
                filter.Append(mProductIDField);
                filter.Append(" <> ");
                filter.Append("'");
                filter.Append(QuoteFilterValue(summaryPrintIdentifier));
                filter.Append("'");
                filter.Append(" AND ");
                filter.Append(mDestinationField);
                filter.Append(" = ");
                filter.Append("'");
                filter.Append(QuoteFilterValue(printDestination));
                filter.Append("'");
                filter.Append(" AND ");
                filter.Append("numberofcopies > 0");
                filter.Append(" AND ");
                filter.Append("(");
                filter.Append("numberfulfilled is NULL");
                filter.Append(" OR ");
                filter.Append("numberfulfilled < numberofcopies");
                filter.Append(")");

                IRow[] fulfQRecords = null;
                if (mLocalPrintsCollection.IsGetAllRowsCollection)
                {
                    fulfQRecords = mLocalPrintsCollection.FindRows(filter.ToString());
                }
                else
                {
                    fulfQRecords = mLocalPrintsCollection.GetRows(true, filter.ToString());
                }

                if (fulfQRecords == null || fulfQRecords.Length == 0)
                {
                    Log.LogInfo("The ProductFulfillCollection for order id = {0} and worker name = \"{1}\" has no rows that match the filter \"{2}\"", mOrderID, _printFulfillerWorkerName, filter.ToString());
                    return false;
                }
                Log.LogDebug("The ProductFulfillCollection for order id = {0} and worker name = \"{1}\" has {2} row(s) that match the filter \"{3}\"", mOrderID, _printFulfillerWorkerName, fulfQRecords.Length, filter.ToString());

                // Stops at the first matching row that reports a known media surface.
                for (int i = 0; i < fulfQRecords.Length && mediaSurface < 0; i++)
                {
                    mediaSurface = GetMediaSurface(fulfQRecords[i]);
                }
                return true;
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught in SummaryPrintWorker.ThereAreProductsThatWillPrintAtThisDestination(\"{0}\",\"{1}\",...): {2}", printDestination, summaryPrintIdentifier, x.ToString());
            }

            return false;
        }

        /// <summary>
        /// Rows already in the product collection with the current summary identifier and print
        /// destination, i.e. pages from an earlier run. Returns null when there are none or the
        /// search fails.
        /// </summary>
        private ArrayList GetOldSummaryPrintsToDelete()
        {
            ArrayList retval = null;
            try
            {
                // search the product collection to find any row that record a previously made summary print
                // 1) that row's product ID is this type of summary print product
                // 2) that row's destination is equal the destination of this print
                StringBuilder orderFilter = new StringBuilder();
                orderFilter.Append(mProductIDField);
                orderFilter.Append(" = ");
                orderFilter.Append("'");
                orderFilter.Append(QuoteFilterValue(mSummaryPrintIdentifier));
                orderFilter.Append("'");
                orderFilter.Append(" AND ");
                orderFilter.Append(mDestinationField);
                orderFilter.Append(" = ");
                orderFilter.Append("'");
                orderFilter.Append(QuoteFilterValue(mPrintDestination));
                orderFilter.Append("'");

                IRow[] oldProducts = mProducts.FindRows(orderFilter.ToString());
                if (oldProducts != null && oldProducts.Length > 0)
                {
                    retval = new ArrayList(oldProducts.Length);
                    foreach (IRow prod in oldProducts)
                    {
                        retval.Add(prod);
                    }
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught in SummaryPrintWorker.GetOldSummaryPrintsToDelete(), called for {0}: {1}", SummaryPrintType(), x.ToString());
            }
            return retval;
        }

        /// <summary>
        /// Returns -1 when the productid field is null or unreadable; the id is only used in log
        /// messages.
        /// </summary>
        private int GetRecordID(Kodak.RetailPlatform.BusinessObjects.IRow productRecord)
        {
            try
            {
                object val = productRecord["productid"];
                if (val == null || Convert.IsDBNull(val))
                {
                    Log.LogWarn("Null returned when getting record id of product record");
                }
                else
                {
                    return (int)val;
                }
            }
            catch (Exception x)
            {
                Log.LogWarn("Exception caught when getting record id of product record: {0}", x.ToString());
            }
            return -1;
        }

        /// <summary>
        /// Gives the key used to group records into lines. Ordinary orders use
        /// fulfilledproductidentifier, replaced by a modifier's NewProductName when
        /// ProductNameModifiers has that identifier and the product's ModifierCollection holds a
        /// row with the configured ModifierItemName. Net2Retail orders use the record's name when
        /// it differs from externalproductname, else the localized text of
        /// orderedproductidentifier. Any failure returns null, and BuildLineItemList then skips the
        /// record.
        /// </summary>
        private string GetProductIdentifier(Kodak.RetailPlatform.BusinessObjects.IRow productRecord)
        {
            try
            {
                if (OrderIsNet2Retail == false)
                {
                    object val = productRecord[mProductIDField];
                    if (val == null || Convert.IsDBNull(val))
                    {
                        Log.LogWarn("Null returned when getting product identifier field \"{0}\" of product record with record id {1}", mProductIDField, GetRecordID(productRecord));
                    }
                    else
                    {
                        string productID = val.ToString();
                        if (productID == null || productID.Length == 0)
                        {
                            Log.LogWarn("Null or empty string resulted from converting product identifier field \"{0}\" of product record with record id {1} to a string", mProductIDField, GetRecordID(productRecord));
                        }
                        else
                        {
                            if (ProductNameModifiers.ContainsKey(productID))
                            {
                                //OFM productidentifier is passed through but we want the aliased identifier from MCF, so rewrite productid accordingly if necessary.
                                //This extends to the non-fulfilled 'Order' summary, but not the destination summaries.
                                IRowCollection ModifierCollection = productRecord.GetChild("ModifierCollection", false) as IRowCollection;
                                if ((null != ModifierCollection) &&
                                    (ModifierCollection.GetRows(true, "ModifierItemName = '" + QuoteFilterValue((String)ProductNameModifiers[productID]["ModifierItemName"]) + "'").Length != 0))
                                {
                                    productID = (String)ProductNameModifiers[productID]["NewProductName"];
                                }

                            }
                            return productID;
                        }
                    }
                }
                else
                {
                    if ((productRecord[mProductNameField] != null) && (productRecord[mProductNameField].ToString() != productRecord["externalproductname"].ToString()))
                    {
                        return productRecord[mProductNameField].ToString();
                    }
                    else
                    {
                        return MediaSupport.Instance.GetTextString(MediaSupport.Instance.GetMetricOrEnglishKey((string)(productRecord["orderedproductidentifier"])));
                    }
                }
            }
            catch (Exception x)
            {
                Log.LogWarn("Exception caught when getting product identifier field \"{0}\" of product record with record id {1}: {2}", mProductIDField, GetRecordID(productRecord), x.ToString());
            }
            return null;
        }

        /// <summary>
        /// With unfulfilled-only reporting, 5 copies with 2 fulfilled gives 3 and 5 fulfilled gives
        /// 0; a null numberfulfilled counts as none. Zero, negative, null or unreadable quantities
        /// return 0, which BuildLineItemList treats as nothing to list.
        /// </summary>
        private int GetQuantity(Kodak.RetailPlatform.BusinessObjects.IRow productRecord)
        {
            try
            {
                object val = productRecord["numberofcopies"];
                if (val == null || Convert.IsDBNull(val))
                {
                    Log.LogWarn("Null returned when getting \"numberofcopies\" field of product record with record id {0}", GetRecordID(productRecord));
                }
                else
                {
                    if (mReportOnlyUnfulfilledQuantities)
                    {
                        // only report quantities that have yet to be fulfilled
                        int unfulfilledQuantity = (int)val;
                        val = productRecord["numberfulfilled"];
                        if (val != null && !Convert.IsDBNull(val))
                            unfulfilledQuantity -= (int)val;
                        if (unfulfilledQuantity > 0)
                            return unfulfilledQuantity;
                    }
                    else
                    {
                        // report all quantity
                        int quantity = (int)val;
                        if (quantity > 0)
                            return quantity;
                    }
                }
            }
            catch (Exception x)
            {
                Log.LogWarn("Exeption caught when getting \"numberofcopies\" or \"numberfulfilled\" field of product record with record id {0}: {1}", GetRecordID(productRecord), x.ToString());
            }
            return 0;
        }

        //Changed this method to fetch the proper unit price for older orders, where service level could impact it.
        private string GetPrice(PricingCalculator _pricingCalc, string prodId, IRow prodRec, bool sepLineItem)
        {
            // Sums unit price times copies over the calculator's product lines whose id equals
            // prodId. For separate lines only entries whose info id equals the record's
            // servicelevel count, using the record's own copies: 0.50 with 4 copies adds 2.00. For
            // ids containing "Doc", a charge whose id is a SummaryPrintWorker value naming a
            // category that lists this product replaces the total with that charge's price. Output
            // is two-decimal currency in the current culture.
            string productPrice = "";

            try
            {
                decimal totalprice = 0.00M;
                // Both casts throw when the field is null, which ends in the catch and an empty
                // price string.
                int serviceLevel = (int)prodRec["servicelevel"];
                int prodRecNumCopies = (int)prodRec["numberofcopies"];

                int lineItemsCount = _pricingCalc.GetNumLineItemsForProducts();
                int lineItemsCountCharges = _pricingCalc.GetNumLineItemsForCharges();

                string lProdID = null;
                string lTag = null;
                string lSku = null;
                string lyLineItemInfo = null;
                int lNumCopies = 0;
                int lyLineItemInfoID = 0;
                decimal lUnitPrice = 0.00M, lBandPrice = 0.00M, lTotalPrice = 0.00M;

                if (lineItemsCount > 0)
                {
                    for (int i = 0; i < lineItemsCount; i++)
                    {
                        _pricingCalc.GetLineItem(eLineType.LT_PRODUCT, i, ref lProdID, ref lTag, ref lSku, ref lNumCopies, ref lUnitPrice, ref lBandPrice, ref lTotalPrice, ref lyLineItemInfoID, ref lyLineItemInfo);

                        if (lProdID == prodId && !sepLineItem)
                        {
                            totalprice += lUnitPrice * lNumCopies;
                            Log.LogInfo("GetPrice: Matching product line item; product ID of {0}, quantity of {1}, price of ${2}", prodId, lNumCopies.ToString(), totalprice.ToString());
                        }
                        else if (lProdID == prodId & sepLineItem & serviceLevel == lyLineItemInfoID)
                        {
                            totalprice += lUnitPrice * prodRecNumCopies;
                            Log.LogInfo("GetPrice: Matching product line item; product ID of {0}, quantity of {1}, price of ${2}", prodId, lNumCopies.ToString(), totalprice.ToString());
                        }
                    }

                }
                //Hard coded for now, seeing if configuration supports this as well later.
                if ((prodId.Contains("Doc")) && (lineItemsCountCharges > 0))
                {
                    for (int i = 0; i < lineItemsCountCharges; i++)
                    {
                        _pricingCalc.GetLineItemForCharges(i, ref lProdID, ref lTag, ref lSku, ref lNumCopies, ref lUnitPrice, ref lBandPrice, ref lTotalPrice);

                        String promoItemName = Cfg.GetString("SummaryPrintWorker", lProdID, "");
                        if (!String.IsNullOrEmpty(promoItemName))
                        {
                            IRowCollection chargeToPromoColl = (IRowCollection)mBOFactory.GetBO("CategoryToProductXRefCollection");
                            IRow[] promoCatRow = chargeToPromoColl.GetRows(true, "CategoryName = '" + QuoteFilterValue(promoItemName) + "' AND ProductIdentifier = '" + QuoteFilterValue(prodId) + "'");
                            if (promoCatRow.Length != 0)
                            {
                                totalprice = (lUnitPrice * lNumCopies);
                            }
                        }
                    }

                }

                String prodPrice = String.Format("{0:C2}", totalprice);
                productPrice = prodPrice;
            }
            catch (Exception x)
            {
                 Log.LogErr("Exception: {0}", x.ToString());
            }

            return productPrice;
        }

        //Split from Getprice as N2R deals in base price only.
        private string GetPriceForN2R(IRow prodRec)
        {
            // Base price for a Net2Retail record: unitprice times numberofcopies plus unitprice
            // times quantity for each row of its ChargeCollection, so 0.25 times 8 plus one 1.00
            // charge gives 3.00, shown as currency. A total of exactly zero gives "", so no price
            // is shown. There is no try block here, so exceptions propagate up to DoTask's
            // handler.
            string productPrice = "";
            decimal totalprice = 0.00M;

            //NOTE: We've removed the handling for overridden pricing, so we don't need to elaborate on any pricing available for this product, just pull from the cye content.
            object unitprice = prodRec["unitprice"];
            object numberofcopies = prodRec["numberofcopies"];
            if (unitprice != null && numberofcopies != null)
            {
                totalprice = (decimal)unitprice * (int)numberofcopies;
            }

            IRowCollection chargeColl = (IRowCollection)prodRec.GetChild("ChargeCollection");
            IRow[] chargeCollRow = chargeColl.GetRows(true);

            if (chargeCollRow.Length != 0)
            {
                foreach (IRow cRow in chargeCollRow)
                {
                    object lTotalPrice = cRow["unitprice"];
                    object lNumCopies = cRow["quantity"];
                    if (lTotalPrice != null && lNumCopies != null)
                    {
                        totalprice += (decimal)lTotalPrice * (int)lNumCopies;
                    }
                }
            }

            if (totalprice != 0.00M)
            {
                String prodPrice = String.Format("{0:C2}", totalprice);
                productPrice = prodPrice;
            }


            return productPrice;
        }

        /// <summary>
        /// Reads fulfilleddestination once per record: the ref argument caches it, so later calls
        /// for the same record return the cached text without another read. A null or unreadable
        /// field caches and returns "".
        /// </summary>
        private string GetDestination(Kodak.RetailPlatform.BusinessObjects.IRow productRecord, ref string destination)
        {
            if (destination != null)
                return destination;

            try
            {
                object val = productRecord[mDestinationField];
                if (val == null || System.Convert.IsDBNull(val))
                {
                    Log.LogWarn("Null returned when getting \"{0}\" field of product record with record id {1}", mDestinationField, GetRecordID(productRecord));
                }
                else
                {
                    destination = (string)val;
                    return destination;
                }
            }
            catch (Exception x)
            {
                Log.LogWarn("Exception caught when getting \"{0}\" field of product record with record id {1}: {2}", mDestinationField, GetRecordID(productRecord), x.ToString());
            }

            destination = "";
            return destination;
        }

        /// <summary>
        /// MediaSurface of a row, or -1 when the row or field is missing, null or unreadable; -1
        /// makes AddProduct leave the field unset.
        /// </summary>
        private int GetMediaSurface(IRow productRecord)
        {
            if (productRecord == null)
            {
                return -1;
            }
            try
            {
                object val = productRecord["MediaSurface"];
                if (val == null || System.Convert.IsDBNull(val))
                {
                    return -1;
                }
                else
                {
                    return (int)val;
                }
            }
            catch (Exception x)
            {
                Log.LogWarn("Exception caught when getting \"{0}\" field of product record with record id {1}: {2}", "MediaSurface", GetRecordID(productRecord), x.ToString());
            }
            return -1;
        }

        /// <summary>
        /// Turns the sorted product records into LineItem rows and also returns the stale summary
        /// rows to delete. Records are skipped when they have no identifier or are the summary
        /// product at the print destination. A record joins the previous line when its identifier
        /// matches (for Net2Retail the unit price too) and that line is not separate; otherwise a
        /// new line starts. Returns true even with no lines, and takes mediaSurface from the first
        /// record at the print destination that has one.
        /// </summary>
        private bool BuildLineItemList(Kodak.RetailPlatform.BusinessObjects.IRow[] productRecords, out ArrayList lineItems, out ArrayList recordsToDelete, out int mediaSurface, PricingCalculator _pricingCalc)
        {
            // go through all the product records that are due for this print and build a list
            // of strings that will be used to define (1) the print title, (2) the print layout and
            // (3) the count of prints by product type

            lineItems = null;
            recordsToDelete = null;
            mediaSurface = -1;

            // Collected before any early return, so stale summary rows are deleted even when no
            // new page gets built.
            recordsToDelete = GetOldSummaryPrintsToDelete();

            // test if there are any other products on this order that still have to print that will
            // use this fulfillment destination, if none are found, then return empty list which means
            // there is no print to make
            bool testIfOtherProductTypesAreAvailableForSummaryPrint = true;
            // For order summaries a page is made only when other unfinished products print at the
            // chosen destination, unless OrderSummaryPrintCanBeOnlyProductForItsDestination is
            // true; that check also supplies mediaSurface.
            if (mDestination == null)
            {
                // this value is false by default and its value can be turned on if needed
                // basically, if there is exactly one product with a given summary print identifier, then no Order Summary page will be added (task is a no-op)
                testIfOtherProductTypesAreAvailableForSummaryPrint = Cfg.GetBool("SummaryPrintWorker", "OrderSummaryPrintCanBeOnlyProductForItsDestination", false);
                if (!testIfOtherProductTypesAreAvailableForSummaryPrint)
                {
                    testIfOtherProductTypesAreAvailableForSummaryPrint = ThereAreProductsThatWillPrintAtThisDestination(mPrintDestination, mSummaryPrintIdentifier, out mediaSurface);
                }
            }
            if (!testIfOtherProductTypesAreAvailableForSummaryPrint)
            {
                Log.LogInfo("Clearing order summary line item list for order {0}, because there are no other products that will print at destination \"{1}\" and we are configured to skip summary prints in this case", mOrderID, mPrintDestination);
                return true; // no-op
            }

            // go through the products
            LineItem prevLineItem = null;
            string prevProdId = "";
            string prevProdName = "";
            decimal prevProdPrice = 0.00M;

            Log.LogInfo("prodRecords.Length = {0}",productRecords.Length);
            for (int i = 0; i < productRecords.Length; i++)
            {
                string prodId = GetProductIdentifier(productRecords[i]);
                string prodName = (string)( productRecords[i]["externalproductname"] ?? "");
                object unitprice = productRecords[i]["unitprice"];
                decimal prodPrice = 0.00M;
                if (unitprice != null)
                {
                    prodPrice = (decimal)unitprice;
                }

                if (prodId != null && prodId.Length > 0)
                {
                    string productRecordDestination = null;

                    // The summary product's own row at the print destination is left out, so a
                    // re-run does not list an earlier summary page as a line.
                    if (prodId == mSummaryPrintIdentifier && GetDestination(productRecords[i], ref productRecordDestination) == mPrintDestination)
                    {
                        // ignore the summary print record (if any)
                    }
                    else
                    {
                        // Only adjacent records merge here. A record whose identifier matches a
                        // line further back starts a new line and may then fold into that earlier
                        // line by display name below.
                        bool sameAsPrevious = ((prodId == prevProdId) && (OrderIsNet2Retail == false)) || ((OrderIsNet2Retail == true) && (prodId == prevProdId) && (prodPrice == prevProdPrice));
                        if (sameAsPrevious && prevLineItem != null && (!prevLineItem.SeparateLineItem))
                        {
                            // this record applies to the prior item
                            int quant = GetQuantity(productRecords[i]);
                            prevLineItem.Add(quant);
                            // Net2Retail prices are kept as strings, so the earlier line's price
                            // is parsed back as currency and added: 1.50 plus 2.00 becomes 3.50.
                            // Parsing uses the current culture, the same one that produced the
                            // string with {0:C2]. An empty string counts as zero, and a zero sum
                            // leaves the earlier price unchanged.
                            if (OrderIsNet2Retail) 
                            {
                                string newPrice = GetPriceForN2R(productRecords[i]);

                                decimal prevPrice = 0.00M;
                                decimal newPriceD = 0.00M;
                                decimal combPrice = 0.00M;
                                if (prevLineItem.ProductPrice != "")
                                {
                                    prevPrice = Decimal.Parse(prevLineItem.ProductPrice, System.Globalization.NumberStyles.Currency | System.Globalization.NumberStyles.AllowThousands);
                                }

                                if (newPrice != "")
                                {
                                    newPriceD = Decimal.Parse(newPrice, System.Globalization.NumberStyles.Currency | System.Globalization.NumberStyles.AllowThousands);
                                }
                                combPrice = prevPrice + newPriceD;

                                if (combPrice != 0.00M)
                                {                                    
                                    prevLineItem.ProductPrice = String.Format("{0:C2}", combPrice);
                                }
                            }

                            //Support 'first to last' thumbnail display
                            int prevProductId = (Int32)(productRecords[i]["productID"]);
                            // When the line already shows a thumbnail, the merged record becomes
                            // its last thumbnail; for bundles the row at index 1 of the bundle's
                            // MultiPageGroupNumber group is used instead.
                            if ((prevLineItem.FirstProductRecordID != 0) && ((productRecords[i]["factoryid"]).ToString() == "BundleSpec"))
                            {
                                // special code path for bundles
                                IRow[] matchRowsBundle = mProducts.GetRows(true, ("MultiPageGroupNumber = '" + QuoteFilterValue(((productRecords[i])["MultiPageGroupNumber"]).ToString()) + "'"));
                                if (matchRowsBundle != null)
                                {
                                    // bundle has to have more than one product
                                    Log.LogInfo("ProcessDestination - adding second thumbnail to product with name = {0}", prevProdId);
                                    prevLineItem.LastProductRecordID = (int)(matchRowsBundle[1]["productid"]);  // second product in bundle
                                }
                            }
                            else if (prevLineItem.FirstProductRecordID != 0)
                            {
                                prevLineItem.LastProductRecordID = prevProductId;
                            }

                            if (mediaSurface < 0 && GetDestination(productRecords[i], ref productRecordDestination) == mPrintDestination)
                            {
                                mediaSurface = GetMediaSurface(productRecords[i]);
                            }
                        }
                        else
                        {
                            int quant = GetQuantity(productRecords[i]);
                            if (quant > 0)
                            {
                                string productPrice = "";
                                // LineItem resolves its display name in the constructor, which may
                                // query the product map; the price starts empty and is filled
                                // after the checks below.
                                prevLineItem = new LineItem(mBOFactory, prodId, quant, productPrice, Log, makeQRCode, OrderIsNet2Retail);
                                int productRecordId = (int)(productRecords[i]["productID"]);
                                if (lineItems == null)
                                {
                                    lineItems = new ArrayList();
                                }

                                // QR mode looks up the product's categories. A separate category,
                                // or for Net2Retail a listed externalProductName, marks the line
                                // separate with its own thumbnail, while a first-to-last category
                                // records only the first thumbnail so later merged records can add
                                // the last. Bundles take thumbnail ids from their
                                // MultiPageGroupNumber group rows. The first matching category row
                                // ends the search.
                                if (makeQRCode)
                                {
                                    IRowCollection chargeToCatColl = (IRowCollection)mBOFactory.GetBO("CategoryToProductXRefCollection");
                                    IRow[] chargeCatRow;
                                    if ( OrderIsNet2Retail )
                                    {
                                        chargeCatRow = chargeToCatColl.GetRows(true, "ProductIdentifier = '" + QuoteFilterValue((String)productRecords[i][mProductIDField]) + "'");
                                    }
                                    else
                                    {
                                        chargeCatRow = chargeToCatColl.GetRows(true, "ProductIdentifier = '" + QuoteFilterValue(prevLineItem.ProductIdentifier) + "'");
                                    }
                                    foreach (IRow cRow in chargeCatRow)
                                    {                                        

                                        if (_separateCatIDs.Contains((string)cRow["CategoryName"]) || (OrderIsNet2Retail && productRecords[i]["externalProductName"] != null && _separatePCodeIDs.Contains((string)(productRecords[i]["externalProductName"]))))
                                        {
                                            // test for bundle
                                            if ((productRecords[i]["factoryid"]).ToString() == "BundleSpec")
                                            {
                                                // get the product rows associated with the bundle
                                                IRow[] matchRowsBundle = mProducts.GetRows(true, ("MultiPageGroupNumber = '" + QuoteFilterValue(((productRecords[i])["MultiPageGroupNumber"]).ToString()) + "'"));
                                                if (matchRowsBundle == null)    // this should not happen
                                                {
                                                    continue;
                                                }
                                                // found something: two product part of a bundle
                                                Log.LogInfo("ProcessDestination - adding separate bundle thumbnails for category with name = {0}", (string)cRow["CategoryName"]);
                                                prevLineItem.FirstProductRecordID = (int)(matchRowsBundle[1]["productid"]);  // First product in bundle
                                                if (matchRowsBundle.Length > 2) // three or more product in a bundle
                                                {
                                                    prevLineItem.LastProductRecordID = (int)(matchRowsBundle[matchRowsBundle.Length - 1]["productid"]);
                                                }
                                                prevLineItem.SeparateLineItem = true;
                                                break;
                                            }
                                            // this is not a bundles
                                            Log.LogInfo("ProcessDestination - adding separate thumbnails for category with name = {0}", (string)cRow["CategoryName"]);
                                            prevLineItem.FirstProductRecordID = productRecordId;
                                            prevLineItem.SeparateLineItem = true;
                                            break;
                                        }
                                        else if (_firstToLastCatIDs.Contains((string)cRow["CategoryName"]))
                                        {
                                            // test for bundle
                                            if ((productRecords[i]["factoryid"]).ToString() == "BundleSpec")
                                            {
                                                // get the product rows associated with the bundle
                                                IRow[] matchRowsBundle = mProducts.GetRows(true, ("MultiPageGroupNumber = '" + QuoteFilterValue(((productRecords[i])["MultiPageGroupNumber"]).ToString()) + "'"));
                                                if (matchRowsBundle == null)    // this should not happen
                                                {
                                                    continue;
                                                }
                                                // found something: two product part of a bundle
                                                Log.LogInfo("ProcessDestination - adding first to last bundle product thumbnail for category with name = {0}", (string)cRow["CategoryName"]);
                                                prevLineItem.FirstProductRecordID = (int)(matchRowsBundle[1]["productid"]);  // First product in bundle
                                                if (matchRowsBundle.Length > 2) // three or more product in a bundle
                                                {
                                                    prevLineItem.LastProductRecordID = (int)(matchRowsBundle[matchRowsBundle.Length - 1]["productid"]);
                                                }
                                                break;
                                            }
                                            // this is not a bundles
                                            Log.LogInfo("ProcessDestination - adding first to last product thumbnail for category with name = {0}", (string)cRow["CategoryName"]);
                                            prevLineItem.FirstProductRecordID = productRecordId;
                                            break;
                                        }

                                    }
                                    chargeToCatColl.Dispose();

                                    // For Net2Retail the product-name list is checked again after
                                    // the category loop, so a listed name marks the line separate
                                    // even when no category row matched.
                                    if ( OrderIsNet2Retail )
                                    {

                                        if ((productRecords[i]["externalProductName"] != null) && (_separatePCodeIDs.Contains((string)(productRecords[i]["externalProductName"]))))
                                        {
                                            // test for bundle
                                            if ((productRecords[i]["factoryid"]).ToString() == "BundleSpec")
                                            {
                                                // get the product rows associated with the bundle
                                                IRow[] matchRowsBundle = mProducts.GetRows(true, ("MultiPageGroupNumber = '" + QuoteFilterValue(((productRecords[i])["MultiPageGroupNumber"]).ToString()) + "'"));
                                                if (matchRowsBundle != null)
                                                {
                                                    // found something: two product part of a bundle
                                                    Log.LogInfo("ProcessDestination - adding separate bundle thumbnails for product with name = {0}", (string)productRecords[i]["externalProductName"]);
                                                    prevLineItem.FirstProductRecordID = (int)(matchRowsBundle[1]["productid"]);  // First product in bundle
                                                    if (matchRowsBundle.Length > 2) // three or more product in a bundle
                                                    {
                                                        prevLineItem.LastProductRecordID = (int)(matchRowsBundle[matchRowsBundle.Length - 1]["productid"]);
                                                    }
                                                    prevLineItem.SeparateLineItem = true;
                                                }
                                            }
                                            else
                                            {
                                                // this is not a bundles
                                                Log.LogInfo("ProcessDestination - adding separate thumbnails for product with name = {0}", (string)productRecords[i]["externalProductName"]);
                                                prevLineItem.FirstProductRecordID = productRecordId;
                                                prevLineItem.SeparateLineItem = true;
                                            }
                                        }
                                    }
                                }

                                if (prevLineItem.FirstProductRecordID == prevLineItem.LastProductRecordID && prevLineItem.LastProductRecordID != 0)
                                {
                                    // if there is only one thumbnail, then use the first rather than last value
                                    prevLineItem.LastProductRecordID = 0;
                                }
                                //GetPrice from MCF Info
                                if (OrderIsNet2Retail == false)
                                {
                                    // GetPrice uses the SeparateLineItem flag set above, so the
                                    // price has to be computed after the category checks.
                                    prevLineItem.ProductPrice = GetPrice(_pricingCalc, prodId, productRecords[i], prevLineItem.SeparateLineItem);
                                }
                                else
                                {
                                    prevLineItem.ProductPrice = GetPriceForN2R(productRecords[i]);                                    
                                }

                                // Don't display something if it is in the list twice with different service levels, if separateitemlineitem is false.
                                // This must be a different service level on an item that has been separated on the summary print. TFS 144548
                                // No products are added under separateorders because the prior behavior of the product summaries causes
                                // a headache with Image/Pdf counts on the summaries.
                                bool duplicateFormat = false;
                                if (!prevLineItem.SeparateLineItem)
                                {
                                    // Matching is on the localized display name: a record with a
                                    // different identifier that resolves to the same name adds its
                                    // quantity to the earlier line, which then becomes the merge
                                    // target for following records, and the new line's price is
                                    // dropped.
                                    String prodName2 = prevLineItem.ProductName;
                                    if (prodName2 != null)
                                    {
                                        foreach (LineItem li in lineItems)
                                        {
                                            String prodName1 = (String)li.ProductName;
                                            if (prodName1 != null && prodName1 == prodName2)
                                            {
                                                duplicateFormat = true;
                                                prevLineItem = li;
                                                prevLineItem.Add(quant);
                                                break;
                                            }
                                        }
                                    }
                                }

                                if (!duplicateFormat)
                                    lineItems.Add(prevLineItem);

                                // These values drive the adjacency check for the next record; they
                                // are not updated when a record merges into the previous line or
                                // is skipped.
                                prevProdId = prodId;
                                prevProdName = prodName;
                                prevProdPrice = prodPrice;

                                if (mediaSurface < 0)
                                {
                                    if (GetDestination(productRecords[i], ref productRecordDestination) == mPrintDestination)
                                    {
                                        mediaSurface = GetMediaSurface(productRecords[i]);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // remove any zero quantity lines
            if (lineItems != null)
            {
                // Walks backwards so that RemoveAt does not shift the indices still to be visited.
                // A line whose quantity stayed below 1 is dropped.
                for (int i = lineItems.Count - 1; i >= 0; i--)
                {
                    LineItem item = (lineItems[i] as LineItem);
                    if (item == null)
                    {
                        // should not happen
                        lineItems.RemoveAt(i);
                    }
                    else if (item.Quantity < 1)
                    {
                        // will happen: just don't list products with zero quantity
                        lineItems.RemoveAt(i);
                    }
                }
            }
            return true;
        }

        private void RemoveProduct(IRow prod)
        {
            try
            {
                mProducts.DeleteRow(prod);
            }
            catch (Exception x)
            {
                Log.LogWarn("Exception caught when deleting old summary print product for {0}: {1}", SummaryPrintType(), x.ToString());
            }
        }

        /// <summary>
        /// Looks up the business-object factory id for a print product in ProductInfoCollection.
        /// Returns null unless exactly one row with a non-empty bofactoryid matches.
        /// </summary>
        private string GetFactoryID(string productIdentifier)
        {
            string retval = null;
            IRowCollectionBase productInfoRows = null;
            try
            {
                // while we could get the entire ProductInfo object and work with that,
                // we do not have to do that.  The ProductInfo child is contained within the
                // ProductInfoCollectionRef collection, where we can work directly with the collection.
                // For this reason, we do not get the entire ProductInfo object.
                productInfoRows = (IRowCollectionBase)mBOFactory.GetBO("ProductInfoCollection", true);
                IRow[] arrayOfProductInfo = productInfoRows.GetRows(true, "productidentifier = '" + QuoteFilterValue(productIdentifier) + "'");
                if (arrayOfProductInfo == null || arrayOfProductInfo.Length == 0)
                {
                    Log.LogErr("Could not find ProductInfo entry for summary print product with productidentifier = \"{0}\"", productIdentifier);
                }
                else if (arrayOfProductInfo.Length > 1)
                {
                    Log.LogErr("more than one record in ProductInfo collection with productidentifier = \"{0}\"", productIdentifier);
                }
                else
                {
                    object retValAsObject = arrayOfProductInfo[0]["bofactoryid"];
                    if (retValAsObject == null || System.Convert.IsDBNull(retValAsObject))
                    {
                        Log.LogErr("Could not find bofactoryid in product info record for product with identifier = \"{0}\"", productIdentifier);
                    }
                    else
                    {
                        retval = (string)retValAsObject;
                        if (retval == null || retval.Length == 0)
                        {
                            Log.LogErr("Got null or empty string when retrieving bofactoryid in product info record for product with identifier = \"{0}\"", productIdentifier);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught in SummaryPrintWorker.GetFactoryID(\"{0}\"): {1}", productIdentifier, x.ToString());
            }
            finally
            {
                if (productInfoRows != null)
                    productInfoRows.Dispose();
            }

            return retval;
        }

        /// <summary>
        /// Adds one system-ordered summary row: one copy, no revenue, nothing fulfilled, not yet
        /// attempted. Identifiers with a known layout also get a specfilename, and the portrait
        /// ones a newly written spec file. On any exception the partly filled row is deleted and
        /// null returned.
        /// </summary>
        private IRow AddProduct(string productId, string destination, int mediaSurface)
        {
            IRow retval = null;
            try
            {
                string factoryID = GetFactoryID(productId);
                if (factoryID == null || factoryID.Length == 0)
                {
                    return null;
                }

                // Null when the destination has no usable SummaryPrintServiceLevel, in which case
                // servicelevel is left unset below.
                object serviceLevel = GetServiceLevel(destination);

                // add the order summary print to the order
                retval = mProducts.AddRow(factoryID);

                // update the fields of the order summary print
                retval["numberofcopies"] = 1;
                retval["orderedproductidentifier"] = productId;
                // The ordered and fulfilled identifiers, and the original and fulfilled
                // destinations, get the same values; GetOldSummaryPrintsToDelete finds this row on
                // a later run by the fulfilled pair.
                retval[mProductIDField] = productId;
                retval["systemordered"] = true;
                retval["originaldestination"] = destination;
                retval[mDestinationField] = destination;
                retval["creatorid"] = "SummaryPrintWorker";
                retval["revenue"] = 0;
                retval["priceoverride"] = 0;
                retval["numberfulfilled"] = 0;
                retval["madeover"] = false;
                retval["completionstatus"] = CompletionStatus.CS_NOT_YET_ATTEMPTED;

                // these products need to be configured in mcf/mcflocal for the QR code layouts to work.
                switch (productId)
                {
                    case "OrderSummary4":
                        string specfilepath = Path.Combine(_contentPath, "OrderSummary4x6.xml");
                        retval["specfilename"] = specfilepath;
                        break;
                    case "OrderSummary5":
                        specfilepath = Path.Combine(_contentPath, "OrderSummary5x7.xml");
                        retval["specfilename"] = specfilepath;
                        break;
                    case "DPSOrderSummary4":
                        specfilepath = Path.Combine(_contentPath, "DPSOrderSummary4x6.xml");
                        retval["specfilename"] = specfilepath;
                        break;
                    case "DPSOrderSummary5":
                        specfilepath = Path.Combine(_contentPath, "DPSOrderSummary5x7.xml");
                        retval["specfilename"] = specfilepath;
                        break;
                    case "OrderSummaryPortrait4":
                        // Example name: order 1234 with index 0 gives
                        // OrderSummaryPortrait4x6_12340.xml. CreateSpecFile then copies the
                        // template there and points its Image3 layer at this order's QR bitmap.
                        specfilepath = Path.Combine(_contentPath, "OrderSummaryPortrait4x6_" + mOrderID.ToString() + summaryPrintIndex.ToString() + ".xml");
                        retval["specfilename"] = specfilepath;
                        CreateSpecFile("OrderSummary4x6Portrait.xml", (string)retval["specfilename"], false);
                        summaryPrintIndex++; //Need a more unique file name to uniquely reference the PN images per order.  Two portrait menus can generate for one order, apparently.
                        break;
                    case "OrderSummaryPortrait5":
                        specfilepath = Path.Combine(_contentPath, "OrderSummaryPortrait5x7_" + mOrderID.ToString() + summaryPrintIndex.ToString() + ".xml");
                        retval["specfilename"] = specfilepath;
                        CreateSpecFile("OrderSummary5x7Portrait.xml", (string)retval["specfilename"], false);
                        summaryPrintIndex++; //Need a more unique file name to uniquely reference the PN images per order.  Two portrait menus can generate for one order, apparently.
                        break;
                    // Second-sheet files carry only the order id, so a later summary of the same
                    // order overwrites them; their Image3 layer points at qrcode2<orderid>.bmp.
                    case "OrderSummaryPortraitQR4":
                        specfilepath = Path.Combine(_contentPath, "OrderSummaryPortraitQR4x6_" + mOrderID.ToString() + ".xml");
                        retval["specfilename"] = specfilepath;
                        CreateSpecFile("OrderSummary4x6Portrait2nd.xml", (string)retval["specfilename"], true);
                        break;
                    case "OrderSummaryPortraitQR5":
                        specfilepath = Path.Combine(_contentPath, "OrderSummaryPortraitQR5x7_" + mOrderID.ToString() + ".xml");
                        retval["specfilename"] = specfilepath;
                        CreateSpecFile("OrderSummary5x7Portrait2nd.xml", (string)retval["specfilename"], true);
                        break;
                    // Unlisted identifiers are still added to the order, only without a
                    // specfilename.
                    default:
                        Log.LogErr("You're adding an order summary product that we do not currently support. Not good.");
                        break;
                }

                
                if (OrderIsNet2Retail)
                {
                    // omit the inovice line item for this product
                    retval["omitfrominvoice"] = true;
                }

                // set the service level
                if (serviceLevel != null)
                {
                    retval["servicelevel"] = serviceLevel;
                }

                // if the media surface is known, set it
                if (mediaSurface >= 0) retval["MediaSurface"] = mediaSurface;
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught when adding product of type \"{0}\" to order with id {1}: {2}", productId, mOrderID, x.ToString());

                // delete the product on error, just in case
                if (retval != null)
                {
                    try { mProducts.DeleteRow(retval); } catch { }
                    retval = null;
                }

                return null;
            }

            return retval;
        }

        /// <summary>
        /// Creates the product row for one page. In QR mode it first writes the barcode bitmap for
        /// this page; on the extra last page of a second-sheet order it also copies
        /// RetailerImage.png to RetailerImage2.png and adds the QR second-sheet product instead of
        /// the normal one. Outside QR mode a transparent placeholder bitmap is written. The
        /// customer id is then added as a backprint line when enabled.
        /// </summary>
        private IRow AddSummaryPrint(int mediaSurface, PricingCalculator _pricingCalc, ShoppingCartOrderAccessor _OrderAccessor, bool isLastPage, IRow[] productRecords)
        {
            IRow retval = null;

            if (makeQRCode)
            {
                // Barcode data is rebuilt from the pricing calculator for every page, and
                // GetLineItems also resets the stored subtotal and total each time.
                string qrCodeData = createBarcodeData(_pricingCalc, _OrderAccessor, productRecords);
                CreateQRCode(qrCodeData);
                // the second sheet is added on the last page only
                if ((_secondSheet) && (isLastPage))
                {
                    //Duplicate file in anticipation of the second print as modifying the image for the first page modifes the second page's QR code image.
                    System.IO.FileInfo fi = new System.IO.FileInfo(_contentPath + @"\RetailerImage.png");
                    // The source is made writable first, and an existing RetailerImage2.png is
                    // deleted, because File.Copy without overwrite throws when the target exists.
                    fi.IsReadOnly = false;
                    if (System.IO.File.Exists(_contentPath + @"\RetailerImage2.png"))
                    {
                        System.IO.File.Delete(_contentPath + @"\RetailerImage2.png");
                    }

                    System.IO.File.Copy(_contentPath + @"\RetailerImage.png", _contentPath + @"\RetailerImage2.png");

                    // add the summary print sheet type
                    //Overriding this behavior forcefully for the 2nd page because it cannot be any other value.
                    if (mPrintDestination == "5x7ThermalLP")
                    {
                        mSummaryQRPrintIdentifier = "OrderSummaryPortraitQR5";
                    }
                    else
                    {
                        mSummaryQRPrintIdentifier = "OrderSummaryPortraitQR4";
                    }

                    retval = AddProduct(mSummaryQRPrintIdentifier, mPrintDestination, mediaSurface);
                }
            }
            else
            {
                //This here is just creating a transparent image to delete any previous orders that were put on a specific HF for reuse.
                createTransparentImage();
            }

            if (retval == null)
            {
                retval = AddProduct(mSummaryPrintIdentifier, mPrintDestination, mediaSurface);
            }

            try
            {
                // add TEXTLINE in the BackPrintLineCollection
                if (mDestination != null || Cfg.GetBool("SummaryPrintWorker", "AddBackprintStringToOrderSummaryPrints", true))
                {
                    // Destination summaries always get the backprint; order summaries only when
                    // AddBackprintStringToOrderSummaryPrints is true, its default. The customer
                    // record's customerid is preferred, with the order's own customerid as
                    // fallback. A null retval makes GetChild throw here, which is caught and
                    // logged, and null still goes back to the caller.
                    object obj = null;
                    IRow customer = (IRow)mOrder.GetChild("Customer", false);
                    if (customer != null)
                    {
                        obj = customer["customerid"];
                    }
                    if (obj == null || Convert.IsDBNull(obj))
                    {
                        obj = mOrder["customerid"];
                    }
                    if (obj != null && (Convert.IsDBNull(obj) == false))
                    {
                        IRowCollection backprintCollection = (IRowCollection)retval.GetChild("BackPrintLineCollection");
                        IRow line = backprintCollection.AddRow();
                        line["Line"] = (string)obj;
                        line.Update();
                    }
                }
            }
            catch (Exception x)
            {
                Log.LogWarn("Exception caught when adding backprint text to product of type \"{0}\" to order with id {1}: {2}", mSummaryPrintIdentifier, mOrderID, x.ToString());
            }
            return retval;
        }

        /// <summary>
        /// Describes one receipt page as a ProductInfo for the thermal receipt destination and
        /// identifier, with one copy and the ThermalReceiptServiceLevel value; the caller attaches
        /// the page image and adds it to the order. Both lookups run again for every page.
        /// </summary>
        private ProductInfo AddThermalReceipt()
        {
            string thermalReceiptPrintDestination = GetThermalReceiptPrintDestination();
            string thermalReceiptPrintIdentifier = GetThermalReceiptPrintIdentifier(thermalReceiptPrintDestination);

            ProductInfo pi = new ProductInfo();
            pi.ProductTag = thermalReceiptPrintIdentifier;
            pi.ProductDestinationTag = thermalReceiptPrintDestination;
            pi.NumberOfCopies = 1;
            pi.SetAttribute("ServiceLevel", GetServiceLevel(thermalReceiptPrintDestination, "ThermalReceiptServiceLevel"));
            pi.SetAttribute("creatorid", "SummaryPrintWorker");

            return pi;
        }

        /// <summary>
        /// Returns null after logging when the page product has no text line collection;
        /// ProcessDestination then deletes the page and fails.
        /// </summary>
        private INameValueCollection GetTextLineCollection(IRow product)
        {
            INameValueCollection retval = null;
            try
            {
                retval = (INameValueCollection)product.GetChild("TextLineCollection", true);
                if (retval == null)
                {
                    Log.LogErr("Null returned when getting text line collection from product of type \"{0}\" for destination \"{1}\" in order with order ID {2}", mSummaryPrintIdentifier, mPrintDestination, mOrderID);
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught when getting text line collection from product of type \"{0}\" for destination \"{1}\" in order with order ID {2}: {3}", mSummaryPrintIdentifier, mPrintDestination, mOrderID, x.ToString());
            }
            return retval;
        } //End of GetTextLineCollection

        /// <summary>
        /// Writes the three per-line values under names ending in the 1-based slot, e.g.
        /// ProductId3, Quantity3 and ProductPrice3 for the third line, which are the holes
        /// GetTextHoleInformation kept out of textHoles.
        /// </summary>
        private bool SetLineItemText(INameValueCollection textLineCollection, int onPageIndex, LineItem item)
        {
            try
            {
                textLineCollection.AddValue("ProductId" + onPageIndex, item.ProductName);
                textLineCollection.AddValue("Quantity" + onPageIndex, item.Quantity);
                textLineCollection.AddValue("ProductPrice" + onPageIndex, item.ProductPrice);
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught when adding text to summary print page for product/quantity line item  (#{0} on page) -- for summary print product \"{1}\", destination \"{2}\", and order ID {3}: {4}", onPageIndex, mSummaryPrintIdentifier, mPrintDestination, mOrderID, x.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any failure returns false, which makes ProcessDestination delete the page and stop.
        /// </summary>
        private bool SetTextHoleText(INameValueCollection textLineCollection, TextHole textHole, int pageNum, int pageCount)
        {
            string value = "";
            try
            {
                // GetValue receives the 1-based page number and the page count for holes whose
                // format uses them.
                value = textHole.GetValue(pageNum, pageCount, Log);
            }
            catch (Exception x)
            {
                Log.LogErr("Exception caught when formatting text hole value for text hole named  \"{0}\" -- for summary print product \"{1}\", destination \"{2}\", and order ID {3}: {4}", textHole.Name, mSummaryPrintIdentifier, mPrintDestination, mOrderID, x.ToString());
                return false;
            }
            try
            {
                textLineCollection.AddValue(textHole.Name, value);
            }
            catch (Exception x)
            {
               Log.LogErr("Exception caught when adding text to summary print page for text hole \"{0}\" (value = \"{1}\") -- for summary print product \"{2}\", destination \"{3}\", and order ID {4}: {5}", textHole.Name, value, mSummaryPrintIdentifier, mPrintDestination, mOrderID, x.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Label used only in log messages, so the two summary kinds can be told apart.
        /// </summary>
        private string SummaryPrintType()
        {
            if (mDestination == null)
                return "Order Summary Print for order " + mOrderID;
            else
                return "Destination Summary Print for destination \"" + mDestination + "\" of order " + mOrderID;
        }
      
        /// <summary>
        /// LanguageValueName holds a config path of the form Node\Value, and the language string
        /// stored at that path becomes MediaSupport's current language. The path needs a backslash
        /// that is not its last character. Any problem only logs a warning and keeps the language
        /// already set.
        /// </summary>
        private void SetCurrentLanguage()
        {
            try
            {
                // parse the configured ValueName
				string valueName = Cfg.GetString("SummaryPrintWorker", "LanguageValueName", (string)null);
				if (valueName != null && valueName.Length > 0)
				{
					int lastIndexOfBackslash = valueName.LastIndexOf(@"\");
					if (lastIndexOfBackslash >= 0 && lastIndexOfBackslash < valueName.Length-1)
					{
						string nodeName   = valueName.Substring(0, lastIndexOfBackslash);
						string subValName = valueName.Substring(lastIndexOfBackslash+1);

						// is there a valid language string?
						string language = Cfg.GetString(nodeName, subValName, (string)null);
						if (language != null && language.Length > 0)
						{
                            Log.LogInfo("Setting current language to: \"{0}\"", language);
            				MediaSupport.Instance.CurrentLanguage = language;
						}
						else
						{
                            Log.LogWarn("Config value \"{0}\" is null or empty -- language to use for localization will not be set", valueName);
						}
					}
					else
					{
                        Log.LogWarn("Could not parse value of SummaryPrintWorker\\LanguageValueName, \"{0}\", into a key-part and a value-part -- language to use for localization will not be set", valueName);
					}
				}
				else
				{
                    Log.LogWarn("Config value SummaryPrintWorker\\LanguageValueName is not set -- language to use for localization will not be set");
				}
            }
            catch (Exception x)
            {
                Log.LogWarn("EXCEPTION caught in SummaryPrintWorker.SetCurrentLanguage: {0}", x.ToString());
            }
        }

		private object GetServiceLevel(string destination)
		{
			return GetServiceLevel(destination, "SummaryPrintServiceLevel");
		}

		/// <summary>
		/// Reads an integer-valued destination property, SummaryPrintServiceLevel by default, and
		/// returns it boxed. Returns null when the destination is null, no row matches, the value
		/// is null or not an integer, or the lookup fails; with several rows the first is used
		/// after a warning. It fetches and disposes its own collection rather than the cached one.
		/// </summary>
		private object GetServiceLevel(string destination, string propertyName)
		{
			if (destination == null)
			{
				Log.LogErr("null destination passed to RpSummaryPrintWorker.GetServiceLevel");
				return null;
			}

			IRowCollectionBase dpCollection = null;
			try
			{	
				dpCollection = (IRowCollectionBase)mBOFactory.GetBO("ProductDestinationPropertyCollection", true);

				string filter = "destination = '" + QuoteFilterValue(destination) + "' AND propertyname = '" + QuoteFilterValue(propertyName) + "'";

				IRow[] rows = dpCollection.GetRows(true, filter);
				if (rows == null || rows.Length == 0)
				{
					Log.LogWarn("Could not find ProductDestinationProperty entry with {0}", filter);
					return null;
				}
				else if (rows.Length > 1)
				{
					Log.LogWarn("More than one ProductDestinationProperty entry with {0}", filter);
				}

				object value = rows[0]["PropertyValue"];
				if (value == null || Convert.IsDBNull(value))
				{
					Log.LogWarn("Null PropertyValue for ProductDestinationProperty entry with {0}", filter);
					return null;
				}

				try
				{
					// Parsed from the value's text, so "2" gives 2 while a non-numeric value logs
					// a warning and the method returns null.
					int level = int.Parse(value.ToString());
					Log.LogInfo("Service level for summary print at destination \"{0}\" is {1}", destination, level);
					return level;
				}
				catch (Exception x)
				{
					Log.LogWarn("Could not parse PropertyValue \"{0}\" for ProductDestinationProperty entry with {1} (value should parse to an integer): {2}", value.ToString(), filter, x.ToString());
				}

			}
			catch (Exception x)
			{
				Log.LogErr("Exception caught in SummaryPrintWorker.GetServiceLevel(\"{0}\"): {1}", destination, x.ToString());
			}
			finally
			{
				if (dpCollection != null)
					dpCollection.Dispose();
			}

			return null;
		}

        /// <summary>
        /// Enables and fetches the receipt export device on first use and caches it. If it cannot
        /// be got or cast, null is returned and the next access tries again.
        /// </summary>
        private Kodak.RetailPlatform.ReceiptPrintExporterDevice.ReceiptPrintExporterDevice MyReceiptPrinterDevice
        {
            get
            {
                if (mReceiptPrinterDevice == null)
                {
                    Kodak.RetailPlatform.DeviceManager.DeviceManager.Instance2.EnableDevice("RECEIPTPRINTEXPORTERDEVICE");
                    Kodak.RetailPlatform.Device.IDevice device = Kodak.RetailPlatform.DeviceManager.DeviceManager.Instance2.GetDevice("RECEIPTPRINTEXPORTERDEVICE");
                    if (device == null)
                    {
                        Log.LogErr("MyReceiptPrinterDevice: Could not get RECEIPTPRINTEXPORTERDEVICE");
                    }
                    else
                    {
                        Kodak.RetailPlatform.ReceiptPrintExporterDevice.ReceiptPrintExporterDevice raprintExportDevice =
                            device as Kodak.RetailPlatform.ReceiptPrintExporterDevice.ReceiptPrintExporterDevice;
                        if (raprintExportDevice == null)
                        {
                            Log.LogErr("MyReceiptPrinterDevice: Got a RECEIPTPRINTEXPORTERDEVICE, but it can't cast to ReceiptPrintExporterDevice");
                        }
                        else
                        {
                            mReceiptPrinterDevice = raprintExportDevice;
                        }
                    }
                }

                return mReceiptPrinterDevice;
            }
        }

        /// <summary>
        /// Created once per instance; its language and device are fixed at creation, so a later
        /// SetCurrentLanguage does not reach an existing printer, and a device that was null at
        /// that moment stays null on this printer.
        /// </summary>
        private IReceiptPrinter MyReceiptPrinter
        {
            get
            {
                if (mReceiptPrinter == null)
                {
                    mReceiptPrinter = new ReceiptPrinter();
                    mReceiptPrinter.Language = MediaSupport.Instance.CurrentLanguage;
                    mReceiptPrinter.ReceiptPrinterDevice = MyReceiptPrinterDevice;
                }
                return mReceiptPrinter;
            }
        }

        /// <summary>
        /// Graphics for drawing into an image with smoothing off; text rendering is set through a
        /// virtual hook so a subclass can change it.
        /// </summary>
        protected System.Drawing.Graphics GetGraphics(System.Drawing.Image img, TextLineNode line)
        {
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(img);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            SetGraphicsTextRendering(g, line);
            return g;
        }

        protected virtual void SetGraphicsTextRendering(System.Drawing.Graphics g, TextLineNode line)
        {
            // Single-bit, grid-fitted text rendering draws glyphs without anti-aliased edges.
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
        }

        /// <summary>
        /// Splits a barcode format into the header before {items} and the per-item part between
        /// {items} and {/items}. For the default format the header is
        /// 250{orderId,10:D10}{abbrOrderid,7:s7} and the item part {sku,-12:s12}{qty:D4}{amt:D6}.
        /// Without {items} the whole string is the header; without {/items} the item part runs to
        /// the end; text after {/items} is dropped.
        /// </summary>
        private void ParseFormatString(string format, out string header, out string perItem)
        {
            const string ITEM_START = "{items}";
            int idx = format.IndexOf(ITEM_START, 0);
            header = (idx < 0) ? format : format.Substring(0, idx);
            perItem = "";
            if (idx >= 0)
            {
                int start = ITEM_START.Length;
                int end = format.IndexOf("{/items}");
                if (end < 0)
                    end = format.Length;
                perItem = format.Substring(idx + start, end - (idx + start));
            }
        }

        /// <summary>
        /// Writes val in base 62 with the lexicon digits. The first loop finds the largest power of
        /// 62 not above val, the second emits digits from that power down, and the third appends a
        /// '0' for each power left once val reaches zero. So 61 gives "z", 62 gives "10", 63 gives
        /// "11" and 3844 gives "100"; zero or a negative val gives "0".
        /// </summary>
        private string ToBase62(int val)
        {
            StringBuilder sb = new StringBuilder();
            uint noa = 1;
            uint temp;
            while ((temp = (noa * 62u)) <= val)
            {
                noa = temp;
            }
            while (val > 0)
            {
                int sigfig = (int)(val / noa);
                sb.Append(lexicon[sigfig]);
                val -= (int)((uint)sigfig * noa);
                noa = noa / 62u;
            }
            while (noa > 0)
            {
                sb.Append('0');
                noa = noa / 62u;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Expands {token,align:spec} placeholders in a lowercased copy of format, so literal text
        /// is lowercased too and token names match in any case. Each placeholder is turned into a
        /// composite format item by replacing its name with 0, e.g. {orderid,10:d10} becomes
        /// {0,10:d10}, and formatted with the token's value through MaxLengthFormatter. Unknown
        /// tokens log a warning and add nothing; a brace without an end stops expansion and returns
        /// the text built so far.
        /// </summary>
        private string ReplaceTokens(string format, PricingLineItem item, MiscInfo misc)
        {
            string lformat = format.ToLower();
            StringBuilder result = new StringBuilder();
            IFormatProvider provider = new MaxLengthFormatter();
            for (int i = 0; i < lformat.Length; )
            {
                if (lformat[i] == '{')
                {
                    string current = lformat.Substring(i);
                    // token end is the first of: comma, colon, OR close brace
                    int tokenend = current.IndexOfAny(new char[] { ',', ':', '}' });
                    string itoken;
                    string spec;
                    if (tokenend > 0)
                    {
                        itoken = current.Substring(1, tokenend - 1);
                        // Replace also changes later occurrences of the token text in the rest of
                        // the string, but only the part up to the first closing brace is kept.
                        spec = current.Replace(itoken, "0");
                        int t = spec.IndexOf('}');
                        if (t > 0)
                        {
                            spec = spec.Substring(0, t + 1);
                        }
                        else
                        {
                            Log.LogErr("ReplaceTokens: can't find closing brace in {0}", spec);
                            break;
                        }
                        Log.LogDebug("ReplaceTokens: token={0} spec={1}", itoken, spec);
                    }
                    else
                    {
                        Log.LogErr("ReplaceTokens: opening brace with no closing brace starting at {0}, format string: {1}", i, lformat);
                        break;
                    }
                    if (itoken == "abbrorderid")
                    {
                        result.AppendFormat(provider, spec, AbbreviateOrderId(mOrderID));
                    }
                    else if (itoken == "amt")
                    {
                        // The amount in whole cents: 12.34 becomes 1234, which {amt:D6} prints as
                        // 001234.
                        result.AppendFormat(provider, spec, (int)(item.amount * 100));
                    }
                    else if (itoken == "currentbc")
                    {
                        result.AppendFormat(provider, spec, misc.currentbc);
                    }
                    else if (itoken == "fnc1")
                    {
                        // Emits the ASCII group separator character (0x1D) and ignores any spec.
                        result.Append('\x1d');
                    }
                    else if (itoken == "orderid")
                    {
                        result.AppendFormat(provider, spec, mOrderID);
                    }
                    else if (itoken == "orderidlast4")
                    {
                        // The last four digits as a number, so 1230045 gives 45 before the spec
                        // pads it.
                        result.AppendFormat(provider, spec, mOrderID % 10000);
                    }
                    else if (itoken == "qty")
                    {
                        result.AppendFormat(provider, spec, item.quantity);
                    }
                    else if (itoken == "qty62")
                    {
                        result.AppendFormat(provider, spec, ToBase62(item.quantity));
                    }
                    else if (itoken == "sat62")
                    {
                        uint slotNumber;
                        string hostNameOfLEAP;
                        MultiheadHelper.GetSlotInfoFromBoId(mOrderID, out slotNumber, out hostNameOfLEAP);
                        // The slot number picks one lexicon character, so slot 3 gives '3' and
                        // slot 10 gives 'A'.
                        result.AppendFormat(provider, spec, lexicon[(int)slotNumber]);
                    }
                    else if (itoken == "sku")
                    {
                        result.AppendFormat(provider, spec, item.sku);
                    }
                    else if (itoken == "sku62")
                    {
                        int skuNum = Int32.MaxValue;
                        // TryParse sets skuNum to 0 when it fails, so an unparsable sku is written
                        // as "0".
                        if (!Int32.TryParse(item.sku, out skuNum))
                        {
                            Log.LogErr("ReplaceTokens: sku too large for int32: {0}", item.sku);
                        }
                        result.AppendFormat(provider, spec, ToBase62(skuNum));
                    }
                    else if (itoken == "totalbcs")
                    {
                        result.AppendFormat(provider, spec, misc.totalbcs);
                    }
                    else
                    {
                        Log.LogWarn("ReplaceTokens: unknown token {0}", itoken);
                    }
                    // Advance check: {orderid,10:d10} is 16 characters, itoken has 7 and spec
                    // {0,10:d10} has 10, so i moves by 1 + 7 + 10 - 2 = 16 and lands just past the
                    // closing brace.
                    Log.LogDebug("ReplaceTokens: result now {0}", result.ToString());
                    // i.Inc(token) + i.Inc(spec) - 2 because we started at the opening brace
                    // so we subtract the length of one brace and one spec
                    i = i + 1 + itoken.Length + spec.Length - 2;
                }
                else
                {
                    result.Append(lformat[i++]);
                }
            }
            Log.LogDebug("ReplaceTokens: returning {0}", result.ToString());
            return result.ToString();
        }

        /// <summary>
        /// Collects priced lines for the barcode and returns an empty list when the calculator has
        /// no product lines. Net2Retail orders take charge-subtype lines from the calculator plus
        /// one line per product record, merged by sku; other orders take every calculator product
        /// line. Fee, charge and discount lines follow, with discounts typed as Charge.
        /// </summary>
        public List<PricingLineItem> GetLineItems(PricingCalculator _pricingCalc, ShoppingCartOrderAccessor _OrderAccessor, IRow[] productRecords)
        {
            List<PricingLineItem> lineItems = new List<PricingLineItem>();
            mLineItems = null;
            mSubtotal = 0;
            mTotal = 0;

            string lIdentifier = null;
            string lTag = null;
            string lSku = null;
            string lUpc;
            int lQuantity = 0;
            decimal lSolePrice = 0.00M;
            decimal lBandPrice = 0.00M;
            decimal lAmount = 0.00M;
            object lClientObject = null;
            int lServiceLevel = -1;
            string lDestination = null;
            eLineItemSubType lSubType = default(eLineItemSubType);
            List<UsageInfo> lUsageInfos = null;
            string lConsumptionOrder = null;

            int numFees = 0;
            int numCharges = 0;
            int numDiscounts = 0;
            int numTaxes = 0;
            int numInclusiveTaxes = 0;

            bool pricingEnabled = PricingEnabled;
            int numProducts = _pricingCalc.GetNumLineItems(eLineType.LT_PRODUCT);
            if (numProducts < 1)
            {
                return lineItems;
            }

            if (mOverridePricingEnabled)
            {
                pricingEnabled = mPricingEnabledOverrideValue;
            }

            numCharges = _pricingCalc.GetNumLineItems(eLineType.LT_CHARGE);
            numDiscounts = _pricingCalc.GetNumLineItems(eLineType.LT_DISCOUNT);
            numFees = _pricingCalc.GetNumLineItems(eLineType.LT_FEE);

            // Subtotal and total are written straight into the fields through ref; the other ref
            // arguments are overwritten again by the reads below.
            _pricingCalc.GetLineItem(eLineType.LT_SUBTOTAL, 0, ref lIdentifier, ref lTag, ref lSku, ref lQuantity, ref lSolePrice, ref lBandPrice, ref mSubtotal);
            _pricingCalc.GetLineItem(eLineType.LT_TOTAL, 0, ref lIdentifier, ref lTag, ref lSku, ref lQuantity, ref lSolePrice, ref lBandPrice, ref mTotal);

            int totalLines = numProducts + numFees + numCharges + numDiscounts + numTaxes + numInclusiveTaxes;
            if (totalLines > 0)
            {
                IRowCollection productCollection = (IRowCollection)mOrder.GetChild("ProductCollection");
                if (OrderIsNet2Retail)
                {
                    // Sets orderPrePaid for the rest of the task; orderType reads it when spec
                    // files are written.
                    if ((string)mOrder["PaymentMethod"] == "PaidOnLine")
                    {
                        Log.LogInfo("RpSummaryPrintWorker: Order is prepaid. {0}", (string)mOrder["PaymentMethod"]);
                        orderPrePaid = true;
                    }

                    for (int i = 0; i < numProducts; i++)
                    {
                        _pricingCalc.GetLineItem(eLineType.LT_PRODUCT, i, ref lIdentifier, ref lTag, ref lSku, ref lQuantity, ref lSolePrice, ref lBandPrice, ref lAmount, ref lClientObject, ref lServiceLevel, ref lDestination, ref lSubType, ref lUsageInfos, ref lConsumptionOrder);
                        if (lSubType == eLineItemSubType.LIS_CHARGE)
                        {
                            string lineName = lTag;
                            if (LineItemsNeedTranslation(_OrderAccessor))
                            {
                                lineName = MediaSupport.Instance.GetTextString(MediaSupport.Instance.GetMetricOrEnglishKey(lTag));
                            }
                            // A missing sku gets eleven zeros, the same default used below for a
                            // missing UPC.
                            if (lSku == null)
                            {
                                lSku = "00000000000";
                            }
                            PricingLineItem chargeItem = new PricingLineItem(PricingLineItem.LineType.Product, lineName, lTag, lIdentifier, lQuantity, lAmount, lSku, lBandPrice, lSolePrice);
                            chargeItem.serviceLevel = lServiceLevel;
                            chargeItem.destination = lDestination;
                            chargeItem.subType = (PricingLineItem.SubLineType)lSubType;
                            chargeItem.usageInfos = lUsageInfos;
                            lineItems.Add(chargeItem);
                        }
                    }

                    foreach (IRow productRecord in productRecords)
                    {
                        string productName = (string)(productRecord[mProductNameField] ?? "");
                        if (LineItemsNeedTranslation(_OrderAccessor))
                        {
                            productName = MediaSupport.Instance.GetTextString(MediaSupport.Instance.GetMetricOrEnglishKey(productName));
                        }

                        // look up the UPC for this product
                        string identifier = @"\" + (string)productRecord["orderedproductidentifier"];
                        // The UPC is looked up in config by orderedproductidentifier and written
                        // onto the product record, and prepaid orders also get unit and total
                        // price set to zero on the record. Update is called on the order's product
                        // collection after every record.
                        lUpc = Cfg.GetString(@"N2RUPCLookup\" + identifier, "N2R_UPC", "00000000000");
                        productRecord["upc"] = lUpc;
                        if (orderPrePaid)
                        {
                            productRecord["unitprice"] = 0d;
                            productRecord["totalprice"] = 0d;
                        }
                        productCollection.Update();

                        // Quantity, prices, identifier and destination come from the record;
                        // service level and usage data are what the last calculator read left in
                        // lServiceLevel and lUsageInfos.
                        PricingLineItem productItem = new PricingLineItem(PricingLineItem.LineType.Product, productName, (string)(productRecord[mProductNameField] ?? ""), lIdentifier, lQuantity, lAmount, lUpc, lBandPrice, lSolePrice);
                        productItem.identifier = identifier;
                        productItem.solePrice = (decimal)(productRecord["unitprice"] ?? 0.00M);
                        productItem.amount = (decimal)(productRecord["totalprice"] ?? 0.00M);
                        productItem.quantity = (int)(productRecord["numberofcopies"] ?? 0);
                        productItem.serviceLevel = lServiceLevel;
                        productItem.destination = (string)(productRecord["originaldestination"] ?? "");
                        productItem.subType = PricingLineItem.SubLineType.ProductProper;
                        productItem.usageInfos = lUsageInfos;

                        // merge with an existing line of the same sku
                        if (!listContains(lineItems, productItem))
                        {
                            lineItems.Add(productItem);
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < numProducts; i++)
                    {
                        _pricingCalc.GetLineItem(eLineType.LT_PRODUCT, i, ref lIdentifier, ref lTag, ref lSku, ref lQuantity, ref lSolePrice, ref lBandPrice, ref lAmount, ref lClientObject, ref lServiceLevel, ref lDestination, ref lSubType, ref lUsageInfos, ref lConsumptionOrder);
                        string lineName = lTag;
                        if (LineItemsNeedTranslation(_OrderAccessor))
                        {
                            lineName = MediaSupport.Instance.GetTextString(MediaSupport.Instance.GetMetricOrEnglishKey(lTag));
                        }
                        PricingLineItem productItem = new PricingLineItem(PricingLineItem.LineType.Product, lineName, lTag, lIdentifier, lQuantity, lAmount, lSku, lBandPrice, lSolePrice);
                        productItem.serviceLevel = lServiceLevel;
                        productItem.destination = lDestination;
                        productItem.subType = (PricingLineItem.SubLineType)lSubType;
                        productItem.usageInfos = lUsageInfos;
                        lineItems.Add(productItem);
                    }
                }

                // Fees, charges and discounts are read by index through the short GetLineItem
                // overload and named by localizing their tag.
                for (int i = 0; i < numFees; i++)
                {
                    _pricingCalc.GetLineItem(eLineType.LT_FEE, i, ref lIdentifier, ref lTag, ref lSku, ref lQuantity, ref lSolePrice, ref lBandPrice, ref lAmount);
                    lineItems.Add(new PricingLineItem(PricingLineItem.LineType.Fee, MediaSupport.Instance.GetTextString(lTag), lTag, lIdentifier, lQuantity, lAmount, lSku, lBandPrice, lSolePrice));
                }

                for (int i = 0; i < numCharges; i++)
                {
                    _pricingCalc.GetLineItem(eLineType.LT_CHARGE, i, ref lIdentifier, ref lTag, ref lSku, ref lQuantity, ref lSolePrice, ref lBandPrice, ref lAmount);
                    lineItems.Add(new PricingLineItem(PricingLineItem.LineType.Charge, MediaSupport.Instance.GetTextString(lTag), lTag, lIdentifier, lQuantity, lAmount, lSku, lBandPrice, lSolePrice));
                }

                for (int i = 0; i < numDiscounts; i++)
                {
                    _pricingCalc.GetLineItem(eLineType.LT_DISCOUNT, i, ref lIdentifier, ref lTag, ref lSku, ref lQuantity, ref lSolePrice, ref lBandPrice, ref lAmount);
                    lineItems.Add(new PricingLineItem(PricingLineItem.LineType.Charge, MediaSupport.Instance.GetTextString(lTag), lTag, lIdentifier, lQuantity, lAmount, lSku, lBandPrice, lSolePrice));
                }

                for (int i = 0; i < numTaxes; i++)
                {
                    _pricingCalc.GetLineItem(eLineType.LT_TAX, i, ref lIdentifier, ref lTag, ref lSku, ref lQuantity, ref lSolePrice, ref lBandPrice, ref lAmount);
                    lineItems.Add(new PricingLineItem(PricingLineItem.LineType.Tax, MediaSupport.Instance.GetTextString(lTag), lTag, lIdentifier, lQuantity, lAmount, lSku, lBandPrice, lSolePrice));
                }

                for (int i = 0; i < numInclusiveTaxes; i++)
                {
                    _pricingCalc.GetLineItem(eLineType.LT_TAX, i, ref lIdentifier, ref lTag, ref lSku, ref lQuantity, ref lSolePrice, ref lBandPrice, ref lAmount);
                    lineItems.Add(new PricingLineItem(PricingLineItem.LineType.InclusiveTax, MediaSupport.Instance.GetTextString(lTag), lTag, lIdentifier, lQuantity, lAmount, lSku, lBandPrice, lSolePrice));
                }
            }

            return lineItems;
        }

        /// <summary>
        /// Merges by sku: each existing entry with the same sku has its quantity and amount added
        /// into the new line, which then replaces that entry. An existing sku with 2 copies for
        /// 4.00 plus a new line of 1 for 2.00 leaves one entry of 3 for 6.00. The struct is passed
        /// by value, so the caller's item is unchanged and is only added when no match was found.
        /// </summary>
        private bool listContains(List<PricingLineItem> lstLineItems, PricingLineItem lineItem)
        {
            bool found = false;
            for (int i = 0; i < lstLineItems.Count; i++)
            {
                if (lstLineItems[i].sku == lineItem.sku)
                {
                    lineItem.quantity += lstLineItems[i].quantity;
                    lineItem.amount += lstLineItems[i].amount;
                    lstLineItems[i] = lineItem;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Builds the QR text. Product, charge and fee lines are kept and split into groups of at
        /// most MaxItemsPerBarcode; each group is the expanded header followed by one expanded item
        /// part per line, and all groups are joined into one string. Seven lines with a maximum of
        /// three give totalbcs = 1 + 6 / 3 = 3 and groups of 3, 3 and 1. A maximum of zero or less
        /// keeps every line in one group. The format used is always DEFAULT_FORMAT.
        /// </summary>
        private string createBarcodeData(PricingCalculator _pricingCalc, ShoppingCartOrderAccessor _OrderAccessor, IRow[] productRecords)
        {
            const string DEFAULT_FORMAT = "250{orderId,10:D10}{abbrOrderid,7:s7}{items}{sku,-12:s12}{qty:D4}{amt:D6}{/items}";
            string qrCodeData = "";
            string ttlQrFormatCfg = ConfigUtil.MakePath(
                "KpkReceiptLineLayoutFile",
                "BarcodeDataFormats",
                @"QRLineItems\");
            string barcodeFormat = DEFAULT_FORMAT;
            int maxPerBarcode = Cfg.GetInt(ttlQrFormatCfg, "MaxItemsPerBarcode");
            List<PricingLineItem> pLine = new List<PricingLineItem>();
            List<PricingLineItem> filteredPLine = new List<PricingLineItem>();
            StringBuilder allQRAppend = new StringBuilder();
            StringBuilder earlierBarcodes = new StringBuilder();
            ArrayList QRBarcodes = new ArrayList();

            pLine = GetLineItems(_pricingCalc, _OrderAccessor, productRecords);
            Log.LogInfo("Create Barcode Data, Line items length: {0}", pLine.Count);

            try
            {
                for (int i = 0; i < pLine.Count; i++)
                {
                    if (pLine[i].type == PricingLineItem.LineType.Product ||
                        pLine[i].type == PricingLineItem.LineType.Charge ||
                        pLine[i].type == PricingLineItem.LineType.Fee)
                    {
                        Log.LogInfo("Line item info: {0} {1}, quantity {2}",
                                                           pLine[i].name,
                                                           pLine[i].type.ToString(),
                                                           pLine[i].quantity);
                        filteredPLine.Add(pLine[i]);
                    }
                }
                int curBarcodeIx = 1;
                // numInCurrentBarcode is one more than the lines already in the current group, so
                // a group closes when adding a line would exceed the maximum.
                int numInCurrentBarcode = 1;
                int summaryTotalBarcodes = 1;
                if (maxPerBarcode > 0)
                {
                    int numFilteredLines = filteredPLine.Count;
                    summaryTotalBarcodes = 1 + ((numFilteredLines - 1) / maxPerBarcode);
                }
                MiscInfo misc;
                misc.totalbcs = summaryTotalBarcodes;
                string totalFormat, eachFormat;
                ParseFormatString(barcodeFormat, out totalFormat, out eachFormat);
                for (int i = 0; i < filteredPLine.Count; i++)
                {
                    // When a barcode fills up its text is stored in QRBarcodes and a new one is
                    // started. The texts of all barcodes are returned one after the other.
                    if (maxPerBarcode > 0 && numInCurrentBarcode > maxPerBarcode)
                    {
                        QRBarcodes.Add(new Kodak.RetailPlatform.ReceiptPrinting.QRLineNode(_barcodeAttributes, allQRAppend.ToString()));
                        earlierBarcodes.Append(allQRAppend.ToString());
                        numInCurrentBarcode = 1;
                        curBarcodeIx++;
                    }
                    misc.currentbc = curBarcodeIx;
                    if (numInCurrentBarcode == 1)
                    {
                        allQRAppend.Clear();
                        // The header is expanded with an empty line item, so only order-level
                        // tokens give useful text there.
                        allQRAppend.Append(ReplaceTokens(totalFormat, new PricingLineItem(), misc));
                    }
                    allQRAppend.Append(ReplaceTokens(eachFormat, filteredPLine[i], misc));
                    numInCurrentBarcode++;
                }
                // Earlier full groups come first, followed by the group still being built.
                qrCodeData = earlierBarcodes.ToString() + allQRAppend.ToString();
            }

            catch (Exception x)
            {
                Log.LogErr("Exception has occured creating barcode data: {0}", x.ToString());
            }

            Log.LogInfo("BARCODE DATA STRING: {0}", qrCodeData);

            return qrCodeData;
        }

        /// <summary>
        /// Writes a 100 x 100 transparent bitmap, built by scaling one white pixel, over the QR
        /// image path: qrcode&lt;orderid&gt;.bmp in QR mode, qrcode.bmp otherwise.
        /// </summary>
        private void createTransparentImage()
        {
            System.Drawing.Bitmap img = new System.Drawing.Bitmap(1, 1);
            img.SetPixel(0, 0, System.Drawing.Color.White);
            System.Drawing.Bitmap transparentImage = new System.Drawing.Bitmap(img, 100, 100);
            transparentImage.MakeTransparent();
            if (makeQRCode)
                transparentImage.Save(_contentPath + @"qrcode" + mOrderID + ".bmp");
            else
                transparentImage.Save(_contentPath + @"qrcode.bmp");
            transparentImage.Dispose();
            img.Dispose();
        }

        /// <summary>
        /// Encodes qrData in alphanumeric mode at error correction level M with version 0 and scale
        /// 4, then saves the image. On a second-sheet order the code goes to
        /// qrcode2&lt;orderid&gt;.bmp and qrcode&lt;orderid&gt;.bmp is overwritten with a
        /// transparent image, so the first-sheet layouts show no code; otherwise the code goes to
        /// qrcode&lt;orderid&gt;.bmp. Failures are logged and leave any earlier file in place.
        /// </summary>
        private void CreateQRCode(string qrData)
        {
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(100, 100, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            QRCodeEncoder encoder = new QRCodeEncoder();
            encoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.ALPHA_NUMERIC;
            encoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;
            encoder.QRCodeVersion = 0;
            encoder.QRCodeScale = 4;
            System.Drawing.Image img = null;
            System.Drawing.Graphics g = null;
            try
            {
                img = encoder.Encode(qrData);
                // The 100 x 100 bitmap only supplies the DPI stamped onto the encoded image; the
                // encoded image, not the bitmap, is what gets saved.
                g = GetGraphics(bitmap, null);
                ((System.Drawing.Bitmap)img).SetResolution(g.DpiX, g.DpiY);
                int px = 0;
                px = bitmap.Width / 2 - img.Width / 2;
                if (px < 0) px = 0;
                g.DrawImageUnscaled(img, px, 0, img.Width, img.Height);
                if (_secondSheet)
                {
                    img.Save(_contentPath + @"qrcode2" + mOrderID + ".bmp");
                    createTransparentImage(); //The secret to doing two qr codes on the same order is to use a transparent image on one image after we've written the first out.
                }
                else
                {
                    img.Save(_contentPath + @"qrcode" + mOrderID + ".bmp");
                }
            }
            catch (Exception x)
            {
                Log.LogErr("Exception occured rendering the QR code as a bitmap. e: {0}", x.ToString());
            }
            finally
            {
                if (img != null) img.Dispose();
                if (g != null) g.Dispose();
                bitmap.Dispose();
            }
        }

        /// <summary>
        /// Copies a CTS template to newFile, overwriting, and points every image layer labelled
        /// Image3 that has a file source at this order's QR bitmap, qrcode2&lt;orderid&gt;.bmp for
        /// second pages. The bitmap is stored as a bare file name, not a full path.
        /// </summary>
        private void CreateSpecFile(string fileBase, string newFile, bool secondPage)
        {
            string bitmapLocation = "qrcode" + mOrderID + ".bmp";
            string orderSpecSuffix = orderType();
            if (secondPage)
            {
                bitmapLocation = "qrcode2" + mOrderID + ".bmp";
            }
            // The template's read-only flag is cleared first; File.Copy carries file attributes
            // over, so the copy can then be written back.
            System.IO.FileInfo fi = new System.IO.FileInfo(Path.Combine(_contentPath, fileBase));
            fi.IsReadOnly = false;
            // A spec file left by an earlier summary of this order is overwritten. The per-order
            // index in portrait names keeps two summaries of one order apart.
            System.IO.File.Copy(Path.Combine(_contentPath, fileBase), Path.Combine(_contentPath, newFile), true);

            Kodak.RetailPlatform.Imaging.Common.CTS.CTSFile ctso;

            ctso = Kodak.RetailPlatform.Imaging.Common.CTS.CTSFile.ReadFile(newFile);
            //Swap out the image in the CTS file for the QR code image of this order.
            foreach (Kodak.RetailPlatform.Imaging.Common.CTS.Canvas canvas in ctso.Canvas)
            {
                foreach (Kodak.RetailPlatform.Imaging.Common.CTS.Layer layer in canvas.Layer)
                {
                    if (layer.Item is Kodak.RetailPlatform.Imaging.Common.CTS.Image)
                    {
                        Kodak.RetailPlatform.Imaging.Common.CTS.Image Image1 = (Kodak.RetailPlatform.Imaging.Common.CTS.Image)layer.Item;

                        // Only Image3 layers with a file source change, and the file is written
                        // again after each such layer.
                        if (Image1.Label == "Image3")
                        {
                            if (Image1.ImageSource.Item is Kodak.RetailPlatform.Imaging.Common.CTS.ImageFile)
                            {
                                Kodak.RetailPlatform.Imaging.Common.CTS.ImageFile ImageFile1 = (Kodak.RetailPlatform.Imaging.Common.CTS.ImageFile)Image1.ImageSource.Item;
                                ImageFile1.Pathname = bitmapLocation;
                                Image1.ImageSource.Item = ImageFile1;
                                Kodak.RetailPlatform.Imaging.Common.CTS.CTSFile.WriteFile(ctso, Path.Combine(_contentPath, newFile));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks a localization key by order kind: Net2Retail paid online, Net2Retail paid in
        /// store, or the ServiceLevelSeconds key for every other order. orderPrePaid is only set by
        /// GetLineItems, so its value here depends on that having run earlier in the task.
        /// </summary>
        private string orderType()
        {
            string orderSpecPfix = "";
            if ((OrderIsNet2Retail) && (orderPrePaid == true)) //N2R order has been  paid online.
            {
                orderSpecPfix = "OrderSummaryPrint.N2RPaidOnline";

            }
            else if (OrderIsNet2Retail) //Prepay, pay in store N2R order
            {
                orderSpecPfix = "OrderSummaryPrint.N2RPayInStore";
            }
            else if (MultiheadHelper.IsDPS) //Print HF in store - maybe
            {
                orderSpecPfix = "OrderSummaryPrint.ServiceLevelSeconds";
            }
            else //Print HF in store
            {
                orderSpecPfix = "OrderSummaryPrint.ServiceLevelSeconds";
            }
            return orderSpecPfix;
        }

        // not used; return null
        protected override Kodak.RetailPlatform.ReceiptPrinting.IReceiptLineNode[] ProcessLine(string lineName, int currentPage, int numberOfPages, int currentCopy)
        {
            return null;
        }

        // not used
        protected override void GetCustomLineAttributes(string lineConfigLocation)
        {
            return;
        }

        /// <summary>
        /// Renders the line's thumbnail image and attaches it to the summary page at the line's
        /// slot. Failures only log, so the page is kept without a thumbnail.
        /// </summary>
        private void AddThumbnailsToLineItem(IRow summaryPrint, LineItem item, int lineItemIndex)
        {
            Log.LogInfo("AddFTLThumbnailsToLineItem entering method, line item index parameter = {0}", lineItemIndex);

            string thumbnailFile = RenderProductThumbnail(item.FirstProductRecordID, item.LastProductRecordID);
            if (thumbnailFile != null)
            {
                if (SetupThumbnailOnOSPPage(summaryPrint, thumbnailFile, lineItemIndex))
                {
                    Log.LogInfo("AddFTLThumbnailsToLineItem - the product preview image(s) were set up for use in the OPS CTS file");
                }
                else
                {
                    Log.LogErr("AddFTLThumbnailsToLineItem - setting up the thumbnail image file on the OSP failed.");
                }
            }
            else
            {
                Log.LogErr("AddFTLThumbnailsToLineItem - rendering the thumbnail image(s) failed.");
            }

            Log.LogInfo("AddFTLThumbnailsToLineItem exiting method");
        }

        /// <summary>
        /// Composes up to two product previews on a white 0.9 x 0.4 inch canvas, two 0.4 inch cells
        /// with a 0.1 inch gap, and renders it at 600 dpi, 540 x 240 pixels, to a new bitmap file.
        /// A prodId2 of 0 means one thumbnail centred on the whole canvas; otherwise each is
        /// centred in its own cell. Returns the file path, or null on any failure. It opens its own
        /// order through a new BOFactory and disposes it afterwards.
        /// </summary>
        private string RenderProductThumbnail(int prodId1, int prodId2)
        {
            Log.LogInfo("RenderProductThumbnail: entering method with product 1 ID = {0}, product 2 ID = {1}", prodId1, prodId2);

            // sizes in inches
            double cellWidth = 0.4;
            double cellHeight = 0.4;
            double cellGap = 0.1;
            double resolution = 600.0;

            IMXRESSELECTOPERATIONCTRLLib.IImxTransform productChain1 = null;
            IMXRESSELECTOPERATIONCTRLLib.IImxTransform productChain2 = null;
            IMXCONSTANTSOURCECTRLLib.IImxConstantSource background = null;
            IMXCOMPOSITEOPERATIONCTRLLib.IImxCompositeOperation composite1 = null;
            IMXCOMPOSITEOPERATIONCTRLLib.IImxCompositeOperation composite2 = null;
            IMXRESSELECTOPERATIONCTRLLib.IImxResSelectOperation resSelect = null;
            IMXCOMFILESINKCTRLLib.IImxComFileSink fileSink = null;
            string outputFilePath = null;
            IRow order = null;
            IRowCollectionBase productCollection = null;

            try
            {
                BOFactory boFactory = new BOFactory();
                order = (IRow)boFactory.GetBO("Order", mOrderID);
                productCollection = (IRowCollectionBase)order.GetChild("ProductCollection");

                object originalOrderIdObj = order["originalorderid"];
                int originalOrderId = -1;
                if (originalOrderIdObj != null)
                {
                    originalOrderId = (int)originalOrderIdObj;
                }

                outputFilePath = GetOutputPath(originalOrderId);
                Log.LogInfo("RenderProductThumbnail: Outfile string created, outputFilePath = {0}", outputFilePath);

                // white background that holds up to two thumbnails side by side
                background = new IMXCONSTANTSOURCECTRLLib.ImxConstantSourceClass();
                // Three 8-bit sRGB channels at 255 give a white background, and sizes are set in
                // inches.
                background.Label = "Background";
                background.Channels = 3;
                background.ColorSpace = IMXCONSTANTSOURCECTRLLib.ImxColorSpace.IMX_CS_SRGB;
                background.DataType = IMXCONSTANTSOURCECTRLLib.ImxDataType.IMX_DT_UINT8;
                background.Code0 = 255.0;
                background.Code1 = 255.0;
                background.Code2 = 255.0;
                background.UnitOfMeasure = IMXCONSTANTSOURCECTRLLib.ImxSpatialUnit.IMX_SU_INCH;
                background.ImageWidth = cellWidth + cellGap + cellWidth;
                background.ImageHeight = cellHeight;

                // FindRows(...)[0] throws when no row has that id, which ends in the catch and a
                // null result.
                IProductPreview preview1 = (IProductPreview)productCollection.FindRows(string.Format("productid = {0}", prodId1))[0];
                productChain1 = preview1.GetPreviewChain() as IMXRESSELECTOPERATIONCTRLLib.IImxTransform;
                double width1, height1;
                SetupResample(ref productChain1, cellWidth, cellHeight, "Resample1", out width1, out height1);

                double xPos1 = 0.0;
                double yPos1 = 0.0;
                if (prodId2 == 0)
                {
                    // a single thumbnail is centered on the background
                    xPos1 = cellWidth + 0.5 * cellGap - 0.5 * width1;
                    // For an image 0.4 inch wide: 0.4 + 0.05 - 0.2 = 0.25, leaving 0.25 inch on
                    // each side of the 0.9 inch canvas.
                    yPos1 = (cellHeight - height1) / 2.0;
                }
                else
                {
                    xPos1 = (cellWidth - width1) / 2.0;
                    yPos1 = (cellHeight - height1) / 2.0;
                }

                composite1 = new IMXCOMPOSITEOPERATIONCTRLLib.ImxCompositeOperationClass();
                composite1.Label = "Composition1";
                composite1.ImageSource = background.ControlName();
                composite1.ForegroundSource = productChain1.ControlName();
                composite1.XPos = xPos1;
                composite1.YPos = yPos1;
                string lastControlName = composite1.ControlName();

                if (prodId2 != 0)
                {
                    IProductPreview preview2 = (IProductPreview)productCollection.FindRows(string.Format("productid = {0}", prodId2))[0];
                    productChain2 = preview2.GetPreviewChain() as IMXRESSELECTOPERATIONCTRLLib.IImxTransform;
                    double width2, height2;
                    SetupResample(ref productChain2, cellWidth, cellHeight, "Resample2", out width2, out height2);

                    // The right cell starts at 0.5 inch, so an image 0.267 inch wide lands at 0.5
                    // + 0.067, about 0.567.
                    double xPos2 = cellWidth + cellGap + (cellWidth - width2) / 2.0;
                    double yPos2 = (cellHeight - height2) / 2.0;

                    composite2 = new IMXCOMPOSITEOPERATIONCTRLLib.ImxCompositeOperationClass();
                    composite2.Label = "Composition2";
                    // The second composite draws onto the first composite's output, chaining both
                    // thumbnails onto one background.
                    composite2.ImageSource = composite1.ControlName();
                    composite2.ForegroundSource = productChain2.ControlName();
                    composite2.XPos = xPos2;
                    composite2.YPos = yPos2;
                    lastControlName = composite2.ControlName();
                }

                resSelect = new IMXRESSELECTOPERATIONCTRLLib.ImxResSelectOperationClass();
                resSelect.Label = "FinalResSelect";
                resSelect.ImageSource = lastControlName;
                resSelect.UseFixedResolution = true;
                resSelect.XResolution = (int)(resolution * (cellWidth + cellGap + cellWidth));
                resSelect.YResolution = (int)(resolution * cellHeight);

                fileSink = new IMXCOMFILESINKCTRLLib.ImxComFileSinkClass();
                fileSink.Label = "ComSink";
                fileSink.ImageSource = resSelect.ControlName();
                fileSink.Filename = outputFilePath;
                fileSink.Render();
            }
            catch (Exception x)
            {
                Log.LogErr("RenderProductThumbnail - Exception during processing: {0}", x);
                outputFilePath = null;
            }
            finally
            {
                // After SetupResample the chain variables refer to the resample operations, so
                // those are what get released here.
                if (productChain1 != null) ReleaseComObj(productChain1);
                if (productChain2 != null) ReleaseComObj(productChain2);
                if (background != null) ReleaseComObj(background);
                if (composite1 != null) ReleaseComObj(composite1);
                if (composite2 != null) ReleaseComObj(composite2);
                if (resSelect != null) ReleaseComObj(resSelect);
                if (fileSink != null) ReleaseComObj(fileSink);
                if (productCollection != null) productCollection.Dispose();
                if (order != null) order.Dispose();
            }

            Log.LogInfo("RenderProductThumbnail: exiting method");
            return outputFilePath;
        }

        /// <summary>
        /// Fits the chain's image into a cell while keeping its aspect ratio, and replaces
        /// productChain with a resample step fed by it. A 3000 x 2000 image in a 0.4 inch cell
        /// becomes 0.4 x 0.267; a 2000 x 3000 image would be 0.6 tall, so the height is capped at
        /// 0.4 and the width becomes 0.267. Sizes are in inches.
        /// </summary>
        private void SetupResample(ref IMXRESSELECTOPERATIONCTRLLib.IImxTransform productChain, double cellW, double cellH, string resampleLabel, out double actualW, out double actualH)
        {
            double chainWidth = productChain.GetWidth(0);
            double chainHeight = productChain.GetHeight(0);

            // fit the image into the cell keeping its aspect ratio
            actualW = cellW;
            actualH = actualW * (chainHeight / chainWidth);
            if (actualH > cellH)
            {
                actualH = cellH;
                actualW = actualH * (chainWidth / chainHeight);
            }

            IMXRESAMPLEOPERATIONCTRLLib.IImxResampleOperation resample = new IMXRESAMPLEOPERATIONCTRLLib.ImxResampleOperationClass();
            resample.Label = resampleLabel;
            resample.UnitOfMeasure = IMXRESAMPLEOPERATIONCTRLLib.ImxSpatialUnit.IMX_SU_INCH;
            resample.ImageWidth = actualW;
            resample.ImageHeight = actualH;
            resample.ImageSource = productChain.ControlName();

            productChain = (IMXRESSELECTOPERATIONCTRLLib.IImxTransform)resample;
        }

        /// <summary>
        /// Drops every runtime wrapper reference to a COM object; null and non-COM objects are
        /// ignored.
        /// </summary>
        private void ReleaseComObj(object comObject)
        {
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                while (Marshal.ReleaseComObject(comObject) > 0)
                {
                }
            }
        }

        /// <summary>
        /// Adds the thumbnail file to the order as a fixed hard-disk input, links it to the summary
        /// page as a product input, and labels that input with the ImageHoleOSPLabelFormat config
        /// string, passing the line slot as {0}. A conversion error throws into the catch and
        /// returns false; the order is saved only on success.
        /// </summary>
        private bool SetupThumbnailOnOSPPage(IRow summaryPrint, string outputFilePath, int lineItemIndex)
        {
            Log.LogInfo("SetupThumbnailOnOSPPage: entering method, path to file = {0}, line item index = {1}", outputFilePath, lineItemIndex);

            bool retval = true;
            try
            {
                DummyCheck check = new DummyCheck();

                InputMedia inputMedia = new InputMedia();
                inputMedia.TotalInputs = 1;
                inputMedia.MediaType = "HardDisk";
                inputMedia.CaptureDeviceManufacturer = "OrderSummaryPrint";
                inputMedia.CaptureDeviceModel = "";
                inputMedia.MediaFormat = "Fixed";

                OSPFileImageSource imageSource = new OSPFileImageSource(outputFilePath);
                ((Source)imageSource).MediaObj = inputMedia;
                imageSource.OnRampEnhanceModeOverride = "None";

                ConversionErrorType err = default(ConversionErrorType);
                ((Source)imageSource).AddObjectToOrder(mOrder, null, check, ref err);
                if (err != ConversionErrorType.SUCCESS)
                {
                    throw new Exception(string.Format("AddObjectToOrder failed: {0}", err));
                }

                ImageEdits imageEdits = new ImageEdits(imageSource);
                ProductEdits productEdits = new ProductEdits(imageEdits);
                IProductInput productInput = productEdits.AddProductInputToOrder(mOrder, summaryPrint, check, out err) as IProductInput;
                if (err != ConversionErrorType.SUCCESS)
                {
                    throw new Exception(string.Format("AddProductInputToOrder failed: {0}", err));
                }

                string labelFormat = Cfg.GetString("SummaryPrintWorker", "ImageHoleOSPLabelFormat");
                string label = string.Format(labelFormat, lineItemIndex);
                Log.LogInfo("SetupThumbnailOnOSPPage - setting image node label ");
                ((IRow)productInput)["Label"] = label;
                mOrder.Update();
            }
            catch (Exception x)
            {
                Log.LogErr("SetupThumbnailOnOSPPage - exception during processing, exception = {0}", x);
                retval = false;
            }

            Log.LogInfo("SetupThumbnailOnOSPPage - exiting method");
            return retval;
        }

        /// <summary>
        /// Chooses where the thumbnail bitmap goes, named by a new 32-hex-digit GUID. An original
        /// order id other than -1 takes the place of the current id in the folder name. On an IsDPS
        /// system, for an order from a slot other than the local or DPS slot with secure transfer
        /// off, the path is \\&lt;host&gt;\CustomerAssets\Order_&lt;id&gt; on the owning host;
        /// otherwise it is under the local customer-assets root.
        /// </summary>
        private string GetOutputPath(int prevOrderId)
        {
            int orderId = mOrderID;
            string outputPath = null;
            string hostName;
            uint slotNumber;

            MultiheadHelper helper = new MultiheadHelper();
            helper.SlotInfoFromBoId(mOrderID, out slotNumber, out hostName);

            if (prevOrderId != -1)
            {
                orderId = prevOrderId;
            }

            if (MultiheadHelper.IsDPS && slotNumber != MultiheadHelper.LocalSlot && slotNumber != MultiheadHelper.DPSSlot && !_secTransHelper.SecureFileTransfer)
            {
                // write straight into the customer assets share of the system that owns the order
                StringBuilder uncPath = new StringBuilder();
                uncPath.Append(@"\\");
                uncPath.Append(hostName);
                uncPath.Append(@"\");
                uncPath.Append(string.Format(@"CustomerAssets\Order_{0}\{1}.bmp", orderId, Guid.NewGuid().ToString("N")));
                outputPath = uncPath.ToString();
            }
            else
            {
                string localPath = string.Format(@"{{customer-assets-root}}\Order_{0}\{1}.bmp", orderId, Guid.NewGuid().ToString("N"));
                outputPath = PathAccessor.Qualify(localPath, true);
            }

            return outputPath;
        }

        #region Misc classes
            /// <summary>
            /// One printed line: display name, summed quantity, price text and the product record
            /// ids used for thumbnails. The constructor resolves the name once: the identifier
            /// itself in QR mode or without a factory, otherwise the externalproductname mapped for
            /// destination internalLab, then localized unless the order is Net2Retail. Names
            /// containing any ProductTypesForNameFix entry first try the key with
            /// PriceableItemPrefix prepended, falling back when it has no translation.
            /// </summary>
            public class LineItem
            {
                public LineItem(IBOFactory boFactory, string productIdentifier, int initialQuantity, string productPrice, LoggingHelper log, bool makeQRCode, bool forN2R)
                {
                    mQuantity = initialQuantity;
                    mProductPrice = productPrice;
                    FirstProductRecordID = 0;
                    LastProductRecordID = 0;
                    SeparateLineItem = false;

                    // An empty identifier gives the name "???" without any lookup.
                    if (productIdentifier == null || productIdentifier.Length == 0)
                    {
                        log.LogErr("null or empty productIdentifier passed to SummaryPrintWorker.LineItem constructor");
                        mLocalizedProductName = "???";
                    }
                    else
                    {
                        try
                        {
                            ProductIdentifier = productIdentifier;

                            string productName;
                            // get the proper name
                            if (boFactory == null || makeQRCode)   // skip DB lookup
                            {
                                productName = productIdentifier;
                            }
                            else
                            {
                                IBusinessObj bo = null;
                                try
                                {
                                    bo = boFactory.GetBO("outgoingproductmapcollection", false);

                                    if (bo == null)
                                    {
                                        log.LogErr("Failed to get the outgoingproductmapcollection bo when attempting lookup for productidentifier {0}", productIdentifier);
                                        productName = productIdentifier;
                                    }
                                    else
                                    {
                                        IRow[] rows = null;

                                        string filter = "destination = 'internalLab' and productidentifier = '";
                                        filter += QuoteFilterValue(productIdentifier);
                                        filter += "'";

                                        if (((IRowCollectionBase)bo).IsGetAllRowsCollection)
                                        {
                                            rows = ((IRowCollectionBase)bo).FindRows(filter);
                                        }
                                        else
                                        {
                                            rows = ((IRowCollectionBase)bo).GetRows(true, filter);
                                        }

                                        // No mapping, or more than one, keeps the identifier as
                                        // the name.
                                        if (rows == null || rows.Length == 0)
                                        {
                                            productName = productIdentifier;
                                        }
                                        else if (rows.Length > 1)
                                        {
                                            log.LogErr("Found more than one match for productidentifier {0} and destination 'internalLab' in the outgoingproductmap table", productIdentifier);
                                            productName = productIdentifier;
                                        }
                                        else
                                        {
                                            productName = (string)( rows[0]["externalproductname"] ?? "");
                                            
                                        }
                                    }
                                }
                                catch (Exception x)
                                {
                                    log.LogErr("Exception caught when trying to obtain productidentifier to localize product with identifier {0}: {1}", productIdentifier, x.ToString());
                                    productName = productIdentifier;
                                }
                                finally
                                {
                                    if (bo != null)
                                    {
                                        bo.Dispose();
                                        bo = null;
                                    }
                                }
                            }

                            String prodStructureString = Cfg.GetString("SummaryPrintWorker", "ProductTypesForNameFix");
                            string[] prodAppendArray = prodStructureString.Split(',');

                            bool addItem = false;

                            foreach (string prodAppend in prodAppendArray)
                            {                                
                                if (productName.Contains(prodAppend))
                                {
                                    addItem = true;
                                }
                            }

                            if (addItem)
                            {
                                StringBuilder sbPrefixed = new StringBuilder(Cfg.GetString("SummaryPrintWorker", "PriceableItemPrefix"));
                                   sbPrefixed.Append(productName);
                                string newProdNameKey = MediaSupport.Instance.GetTextString(MediaSupport.Instance.GetMetricOrEnglishKey(sbPrefixed.ToString()));
                                if (newProdNameKey == sbPrefixed.ToString())  //This means the key subbing failed.
                                {
                                    string metricKey = MediaSupport.Instance.GetMetricOrEnglishKey(productName);
                                    mLocalizedProductName = MediaSupport.Instance.GetTextString(metricKey);
                                }
                                else
                                {
                                    mLocalizedProductName = newProdNameKey;
                                }
                            }
                            else if (!forN2R)
                            {
                                string metricKey = MediaSupport.Instance.GetMetricOrEnglishKey(productName);
                                mLocalizedProductName = MediaSupport.Instance.GetTextString(metricKey);
                            }
                            else
                            {
                                mLocalizedProductName = productName;
                            }

                            if (mLocalizedProductName == null || mLocalizedProductName.Length == 0)
                            {
                                log.LogErr("Attempt to localize productIdentifier \"{0}\" resulted in a null or empty string", productIdentifier);
                                mLocalizedProductName = productIdentifier;
                            }
                        }
                        catch (Exception x)
                        {
                            log.LogErr("Exception caught when trying to obtain localized product name for product with identifier {0}: {1}", productIdentifier, x.ToString());
                            mLocalizedProductName = productIdentifier;
                        }
                    }
                    // Newlines become spaces and carriage returns are removed, so "4x6\r\nGlossy"
                    // becomes "4x6 Glossy".
                    if (StripNewlines)
                    {
                        mLocalizedProductName = mLocalizedProductName.Replace('\n', ' ');
                        mLocalizedProductName = mLocalizedProductName.Replace("\r", null);
                    }
                }

                public string ProductName
                {
                    get { return mLocalizedProductName; }
                }

                public string ProductIdentifier { get; internal set; }

                /// <summary>
                /// 0 means no thumbnail. A LastProductRecordID of 0 means a single thumbnail, which
                /// RenderProductThumbnail centres on the whole canvas.
                /// </summary>
                public int FirstProductRecordID { get; set; }

                public int LastProductRecordID { get; set; }

                /// <summary>
                /// Set for separate categories or listed product names; such a line never absorbs
                /// following records.
                /// </summary>
                public bool SeparateLineItem { get; set; }

                public int Quantity
                {
                    get { return mQuantity; }
                }

                public string ProductPrice
                {
                    get { return mProductPrice; }
                    set { mProductPrice = value; }
                }

                /// <summary>
                /// Quantities only grow here; BuildLineItemList drops lines still below 1 at the
                /// end.
                /// </summary>
                public void Add(int additionalQuantity)
                {
                    mQuantity += additionalQuantity;
                }

                string mLocalizedProductName;
                int mQuantity;
                string mProductPrice;
                /// <summary>
                /// Static, so it is shared by every LineItem and set by DoTask from config at the
                /// start of each task.
                /// </summary>
                public static bool StripNewlines = false;
            }
            /// <summary>
            /// One named text hole and how to fill it. The constructor reads
            /// SummaryPrintWorker\TextHoleValues\&lt;name&gt;: a comma list of token names whose
            /// first token supplies a composite format string and the rest its arguments. Without
            /// an entry the order field of the same name is used. Disabled holes and failures leave
            /// the value "". Page-number and page-count tokens stay open and are filled by GetValue
            /// per page; everything else is resolved now.
            /// </summary>
            private class TextHole
            {
                private static char[] comma = new char[] { ',' };

                public TextHole(string textHoleName, Kodak.RetailPlatform.BusinessObjects.IRow order, int nOrderID, string destination, LoggingHelper log, PricingCalculator _pricingCalc, int lineItemCnt)
                {
                    // Kept for the Lab Order ID token, which looks up the generator by this
                    // destination; it is null for order summaries.
                    mDestination = destination;

                    mName = "";
                    mValue = "";

                    if (textHoleName == null || textHoleName.Length == 0)
                    {
                        log.LogErr("null or empty text hole name passed to constructor of SummaryPrintWorker.TextHole for order with ID {0}", nOrderID);
                        return;
                    }

                    mName = textHoleName;

                    bool enabled = true;
                    // Enablement is checked under separate keys for order and destination
                    // summaries and defaults to true.
                    if (destination == null)
                    {
                        enabled = Cfg.GetBool(@"SummaryPrintWorker\OrderSummaryPrintTextHoleEnabled", mName, true);
                    }
                    else
                    {
                        enabled = Cfg.GetBool(@"SummaryPrintWorker\SummaryPrintTextHoleEnabled", mName, true);
                    }
                    if (!enabled)
                    {
                        return;
                    }

                    try
                    {
                        string format = Cfg.GetString(@"SummaryPrintWorker\TextHoleValues", mName, null);
                        if (format != null)
                        {
                            string[] tokens = format.Split(comma);

                            // With a single token the result is a plain value, not a format.
                            mFormat = GetTokenValue(tokens[0], -1, order, nOrderID, log, _pricingCalc, lineItemCnt);
                            if (tokens.Length == 1)
                            {
                                mValue = mFormat;
                                mFormat = null;
                            }
                            else
                            {
                                // Example: for an entry listing three tokens whose types are a
                                // literal "Page {0} of {1}", the page number and the page count,
                                // mFormat is "Page {0} of {1}", mIndexPageNum is 0 and
                                // mIndexPageCnt is 1, and GetValue(2, 3) later gives "Page 2 of
                                // 3".
                                mArgs = new object[tokens.Length - 1];
                                for (int i = 0; i < mArgs.Length; i++)
                                {
                                    mArgs[i] = GetTokenValue(tokens[i + 1], i, order, nOrderID, log, _pricingCalc, lineItemCnt);
                                }
                                mValue = null;

                                // If neither the number of pages nor page index tokens were found, then
                                // go ahead and format the entire token at this point.
                                if (mIndexPageNum < 0 && mIndexPageCnt < 0)
                                {
                                    mValue = GetValue(0, 0, log);
                                    mArgs = null;
                                    mFormat = null;
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                object val = order[mName];
                                if (val != null && (!Convert.IsDBNull(val)))
                                {
                                    mValue = val.ToString();
                                    if (mValue == null)
                                    {
                                        mValue = "";
                                    }
                                }
                            }
                            catch (Exception x)
                            {
                                log.LogWarn("Exception caught when attempting to retrieve value of field \"{0}\" from order with order ID {1}: {2}", mName, nOrderID, x.ToString());
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        log.LogWarn("Exception caught in SummaryPrintWorker.TextHole constructor for text hole name \"{0}\": {1}", mName, x.ToString());
                    }
                }

                public string Name
                {
                    get { return mName; }
                }

                /// <summary>
                /// A fixed value is returned as is; otherwise the page arguments are stored in
                /// their slots and the format applied. When every argument's text is empty the
                /// result is "", not the format with blanks. Stored page numbers stay in mArgs, and
                /// each call overwrites them.
                /// </summary>
                public string GetValue(int nPageNum, int nPageCount, LoggingHelper log)
                {
                    if (mValue != null)
                    {
                        return mValue;
                    }

                    if (mFormat == null)
                    {
                        return "";
                    }

                    if (mIndexPageNum >= 0)
                    {
                        mArgs[mIndexPageNum] = nPageNum;
                    }
                    if (mIndexPageCnt >= 0)
                    {
                        mArgs[mIndexPageCnt] = nPageCount;
                    }

                    // go through the args to see if they are all empty
                    // if they are then return an empty string
                    bool isEmptyString = true;
                    for (int i = 0; i < mArgs.Length; i++)
                    {
                        string val = mArgs[i].ToString();
                        if (val != null && val.Length > 0)
                        {
                            isEmptyString = false;
                            break;
                        }
                    }
                    if (isEmptyString)
                    {
                        return "";
                    }

                    // return the formatted (and "null aware") value
                    string formattedValue = string.Format(mFormat, mArgs);
                    return formattedValue;
                }

                /// <summary>
                /// Looks up SummaryPrintWorker\Tokens\&lt;token&gt; and turns its TokenType and
                /// TokenData into a value. argIndex is -1 for the format token and the argument
                /// position otherwise; page tokens record that position and return null as a
                /// placeholder. Unknown types and missing data give "" with a warning.
                /// </summary>
                private string GetTokenValue(string token, int argIndex, Kodak.RetailPlatform.BusinessObjects.IRow order, int nOrderID, LoggingHelper log, PricingCalculator _pricingCalc, int lineItemCnt)
                {
                    if (token == null || token.Length == 0)
                    {
                        log.LogWarn("Null or empty token name passed to SummaryPrintWorker.TextHole.GetTokenValue");
                        return "";
                    }

                    string nodePrefix = @"SummaryPrintWorker\Tokens\" + token;

                    string tokenType = Cfg.GetString(nodePrefix, "TokenType", null);
                    string tokenData = Cfg.GetString(nodePrefix, "TokenData", "");
                    if (tokenType == null)
                    {
                        log.LogWarn("No \"TokenType\" defined for SummaryPrintWorker token \"{0}\"", token);
                        return "";
                    }

                    if (tokenType == "Config Value")
                    {
                        // separate the name of the variable into a node name and a value name
                        // ex: "SummaryPrint\IsEnabled" becomes nodeName = "SummaryPrint" and subValueName = "IsEnabled"
                        int lastIndexOfBackslash = tokenData.LastIndexOf(@"\");
                        string nodeName = null;
                        string subValueName = null;
                        if (lastIndexOfBackslash < 0)
                        {
                            nodeName = "";
                            subValueName = tokenData;
                        }
                        else if (lastIndexOfBackslash == tokenData.Length - 1)
                        {
                            nodeName = tokenData.Substring(0, lastIndexOfBackslash);
                            subValueName = "";
                        }
                        else
                        {
                            nodeName = tokenData.Substring(0, lastIndexOfBackslash);
                            subValueName = tokenData.Substring(lastIndexOfBackslash + 1);
                        }

                        // A missing value gives "" with a warning, while an empty configured value
                        // is returned as is.
                        string value = Cfg.GetString(nodeName, subValueName, null);
                        if (value == null)
                        {
                            log.LogWarn("When retrieving the value for SummaryPrintWorker token \"{0}\", Cfg.GetString(\"{1}\",\"{2}\",null) returned null", token, nodeName, subValueName);
                            return "";
                        }
                        return value;
                    }
                    if (tokenType == "Database Field")
                    {
                        // if there is no "." in the specified database field, then check the Order object, otherwise
                        // check the object named before the "."
                        string fieldName = null;
                        IRow boWithField = null;

                        // Only the Customer. and Order. prefixes are understood; any other prefix
                        // leaves boWithField null and the token yields "".
                        int indexOfPeriod = tokenData.IndexOf('.');
                            if (indexOfPeriod >= 0)
                        {
                            fieldName = tokenData.Substring(indexOfPeriod + 1);
                            if (tokenData.IndexOf("Customer.") == 0)
                            {
                                boWithField = (IRow)order.GetChild("Customer", false);
                                if (boWithField == null)
                                {
                                    log.LogWarn("Error in SummaryPrintWorker.TextHole.GetTokenValue when attempting to retrieve value of field \"{0}\" from order with order ID = {1} -- there is no customer record for this order", tokenData, nOrderID);
                                }
                            }
                            else if (tokenData.IndexOf("Order.") == 0)
                            {
                                boWithField = order;
                            }
                            else
                            {
                                log.LogWarn("Error in SummaryPrintWorker.TextHole.GetTokenValue unexpected token data string \"{0}\" for token type \"Database Field\"", tokenData);
                            }
                        }
                        else
                        {
                            fieldName = tokenData;
                            boWithField = order;
                        }

                        if (boWithField != null)
                        {
                            try
                            {
                                object val = null;
                                // The retry applies only when TokenData is exactly ordernumber,
                                // without a prefix. It re-reads the order up to nine more times at
                                // one-second intervals, so a field that never fills costs about
                                // nine seconds and the warning reports 10 attempts.
                                if (string.Compare(tokenData, "ordernumber", true) == 0)
                                {
                                    const int MAXTRIES = 10;
                                    int tries = 1;

                                    val = boWithField[fieldName];

                                    for (; (tries < MAXTRIES) && (val == null || Convert.IsDBNull(val)); tries++)
                                    {
                                        log.LogInfo("Going to sleeping for 1 second in hopes that OrderNumber will get filled-in...");
                                        System.Threading.Thread.Sleep(1000);
                                        IBOFactory BoFactory = new BOFactory();
                                        IBusinessObj o = BoFactory.GetBO("order", boWithField.Id);
                                        try
                                        {
                                            val = ((IRow)o)[fieldName];
                                        }
                                        finally
                                        {
                                            o.Dispose();
                                        }
                                    }

                                    if (val == null || Convert.IsDBNull(val))
                                        log.LogWarn("Could not retrieve OrderNumber after {0} attempts", tries);
                                }
                                else
                                {
                                    val = boWithField[fieldName];
                                }

                                if (val != null && (!Convert.IsDBNull(val)))
                                {
                                    string valAsString = val.ToString();
                                    if (valAsString != null)
                                    {
                                        return valAsString;
                                    }
                                }
                            }
                            catch (Exception x)
                            {
                                log.LogWarn("Exception caught during SummaryPrintWorker.TextHole.GetTokenValue when attempting to retrieve value of field \"{0}\" from order/customer where (order ID = {1}), (bus obj = {2}), and (field name = \"{3}\"): {4}", tokenData, nOrderID, boWithField.Name, fieldName, x.ToString());
                            }
                        }
                        return "";
                    }
                    if (tokenType == "Literal String")
                    {
                        // Returns TokenData unchanged; this is how format strings such as "Page
                        // {0} of {1}" are supplied.
                        return tokenData;
                    }
                    if (tokenType == "Localized String")
                    {
                        // TokenData is treated as a MediaSupport text key.
                        return MediaSupport.Instance.GetTextString(tokenData);
                    }
                    if (tokenType == "Summary Print Page Number")
                    {
                        if (argIndex < 0)
                        {
                            // A page token in first position is only logged; it still returns
                            // null, which leaves mFormat null, and the hole then prints as "".
                            log.LogErr("First token \"{0}\" in a SummaryPrintWorker text hole definition must be a format string -- it cannot be of type \"{1}\" (see SummaryPrintWorker.xml)", token, tokenType);
                        }
                        else
                        {
                            mIndexPageNum = argIndex;
                        }
                        return null;
                    }
                    if (tokenType == "Summary Print Page Count")
                    {
                        if (argIndex < 0)
                        {
                            log.LogErr("First token \"{0}\" in a SummaryPrintWorker text hole definition must be a format string -- it cannot be of type \"{1}\" (see SummaryPrintWorker.xml)", token, tokenType);
                        }
                        else
                        {
                            mIndexPageCnt = argIndex;
                        }
                        return null;
                    }
                    if (tokenType == "Current Date")
                    {
                        // The date uses the short date pattern of Languages.CurrentCultureCode,
                        // not the thread's culture.
                        DateTime now = DateTime.Now;
                        System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(Languages.CurrentCultureCode);
                        string dateFormat = now.ToString(cultureInfo.DateTimeFormat.ShortDatePattern);
                        return dateFormat;
                    }
                    if (tokenType == "Lab Order ID")
                    {
                        // Tries the lab order id generator for this hole's destination, then the
                        // order's labid field, and gives "" when both fail.
                        string labOrderId = null;

                        // first try getting it from the LabOrderIDGenerator
                        try
                        {
                            ILabOrderIDGenerator gen = LabOrderIDFactory.Instance.GetLabOrderIDGen(mDestination);
                            if (gen != null)
                            {
                                labOrderId = gen.GetLabOrderID(nOrderID);
                                if (labOrderId == null || labOrderId.Length == 0)
                                {
                                    log.LogWarn("LabOrderID returned by LabOrderIDFactory for order {0} and destination \"{1}\" is null or empty -- will drop back to using labid from Order object", nOrderID, mDestination);
                                }
                                else
                                {
                                    // got it!
                                    return labOrderId;
                                }
                            }
                            else
                            {
                                log.LogWarn("LabOrderIDFactory does not recognize destination \"{0}\" -- will drop back to using labid from Order object", mDestination);
                            }
                        }
                        catch (Exception x)
                        {
                            log.LogWarn("Exception caught when trying to get LabOrderID for order {0} and destination \"{1}\"  from LabOrderIDFactory -- will drop back to using labid from Order object: {2}", nOrderID, mDestination, x.ToString());
                        }

                        // next try getting it from the order's "labid" field
                        try
                        {
                            object val = order["labid"];
                            if (val != null && (!Convert.IsDBNull(val)))
                            {
                                string valAsString = val.ToString();
                                if (valAsString != null)
                                {
                                    return valAsString;
                                }
                            }
                        }
                        catch (Exception x)
                        {
                            log.LogWarn("Exception caught during SummaryPrintWorker.TextHole.GetTokenValue when attempting to retrieve value of field \"labid\" from order with order ID {0}: {1}", nOrderID, x.ToString());
                        }
                        return "";
                    }
                    if (tokenType == "Exclude Tax Text")
                    {
                        string metricStr = "OrderSummaryPrint.ExcludeTax";
                        return MediaSupport.Instance.GetTextString(metricStr);
                    }
                    if (tokenType == "Scan Code Text")
                    {
                        // Shown only with at most four line items, the same count below which no
                        // QR second sheet is added; with five or more this falls through to the
                        // unrecognized-type warning and returns "".
                        if (lineItemCnt < 5)
                        {
                            string tstring = "OrderSummaryPrint.ScanCode";
                            return MediaSupport.Instance.GetTextString(tstring);
                        }
                    }
                    else if (tokenType == "Order Type String")
                    {
                        string lOrderSpec = "";

                        // Same choice as orderType, except that orders on an IsDPS system that are
                        // not Net2Retail get the ServiceLevelHours key.
                        if (((bool)order["Net2Retail"]) && ((string)order["PaymentMethod"]) == "PaidOnLine")
                        {
                            lOrderSpec = MediaSupport.Instance.GetTextString("OrderSummaryPrint.N2RPaidOnline");
                        }
                        else if ((bool)order["Net2Retail"])
                        {
                            lOrderSpec = MediaSupport.Instance.GetTextString("OrderSummaryPrint.N2RPayInStore");
                        }
                        else if (MultiheadHelper.IsDPS)
                        {
                            lOrderSpec = MediaSupport.Instance.GetTextString("OrderSummaryPrint.ServiceLevelHours");
                        }
                        else
                        {
                            lOrderSpec = MediaSupport.Instance.GetTextString("OrderSummaryPrint.ServiceLevelSeconds");
                        }
                        return lOrderSpec;
                    }
                    else if (tokenType == "Order Date Created")
                    {
                        // The '/' in yyyy/MM/dd is the culture's date separator in .NET custom
                        // formats, so some cultures print another character.
                        return DateTime.Parse(((order["created"]).ToString())).ToString("yyyy/MM/dd");
                    }
                    else if (tokenType == "Order Total Price")
                    {
                        string lTotalOrder = "";
                        // Net2Retail orders use the order's stored total; others sum unit price
                        // times copies over the calculator's product and charge lines, so 10
                        // prints at 0.30 plus one 2.00 charge gives 5.00.
                        if ((bool)order["Net2Retail"]) //N2R handling
                        {
                            object orderPrice = order["total"];
                            lTotalOrder = String.Format("{0:C2}", (decimal)orderPrice);
                        }
                        else
                        {
                            int lineItemsCount = _pricingCalc.GetNumLineItemsForProducts();
                            int lineItemsCountCharges = _pricingCalc.GetNumLineItemsForCharges();
                            decimal totalprice = 0.00M;

                            string lProdID = null;
                            string lTag = null;
                            string lSku = null;
                            string lyLineItemInfo = null;
                            int lNumCopies = 0;
                            int lyLineItemInfoID = 0;
                            decimal lUnitPrice = 0.00M, lBandPrice = 0.00M, lTotalPrice = 0.00M;
                            bool checkPricingEnabled = PricingEnabled;

                            for (int i = 0; i < lineItemsCount; i++)
                            {
                                _pricingCalc.GetLineItemForProducts(i, ref lProdID, ref lTag, ref lSku, ref lNumCopies, ref lUnitPrice, ref lBandPrice, ref lTotalPrice, ref lyLineItemInfoID, ref lyLineItemInfo);

                                totalprice += lUnitPrice * lNumCopies;
                            }
                            for (int i = 0; i < lineItemsCountCharges; i++)
                            {
                                _pricingCalc.GetLineItemForCharges(i, ref lProdID, ref lTag, ref lSku, ref lNumCopies, ref lUnitPrice, ref lBandPrice, ref lTotalPrice);

                                totalprice += (lUnitPrice * lNumCopies);
                            }
                            lTotalOrder = String.Format("{0:C2}", totalprice);
                        }
                        return lTotalOrder;
                    }

                    log.LogWarn("Unrecognized \"TokenType\", \"{0}\" defined for SummaryPrintWorker token \"{1}\"", tokenType, token);
                    return "";
                }

                string mName;
                string mValue;
                string mFormat;
                object[] mArgs;
                int mIndexPageNum = -1;
                int mIndexPageCnt = -1;
                string mDestination;
                string mPrice;
                string mTotal;
                string mScanQR;
                string mOrderOrigination;
            }
            /// <summary>
            /// Destination weighed by GetPrintDestination, with its enabled state and preferred
            /// order; a lower PreferredOrder sorts first.
            /// </summary>
            public class CandidateDestination
            {
                private const int DefaultPreferredOrder = 100;
                public string Destination;
                public bool Enabled;

                public int PreferredOrder = DefaultPreferredOrder;

                public CandidateDestination() { }

                /// <summary>
                /// Resets every field first, because GetPrintDestination reuses one object for rows
                /// that turn out disabled. A destination counts as enabled when it has an 'enabled'
                /// property of 'true'. The preference comes from the first matching preference row;
                /// a missing, null or non-integer value keeps 100.
                /// </summary>
                public void Init(IRow row, IRowCollectionBase productDestinationProperties, string preferencePropertyName, string filter, LoggingHelper log)
                {
                    this.Destination = null;
                    this.Enabled = false;
                    this.PreferredOrder = DefaultPreferredOrder;

                    // test if this destination definition is enabled

                    object val = row["destination"];
                    if (val == null || Convert.IsDBNull(val))
                    {
                        log.LogWarn("NULL destination for ProductDestinationProperty entry matching filter \"{0}\"", filter);
                        return;
                    }
                    this.Destination = (string)(val);

                    // The destination is quoted once and reused in both property filters.
                    string destValue = "'" + QuoteFilterValue(this.Destination) + "'";

                    string enabledFilter = "propertyname = 'enabled' AND propertyvalue = 'true' AND destination = " + destValue;
                    IRow[] enabledRows = productDestinationProperties.GetRows(true, enabledFilter);

                    this.Enabled = (enabledRows != null && enabledRows.Length > 0);
                    if (!this.Enabled)
                    {
                        return;
                    }

                    // test for preferred order

                    string getPrefFilter = "propertyname = '" + QuoteFilterValue(preferencePropertyName) + "' AND destination = " + destValue;
                    IRow[] prefRows = productDestinationProperties.GetRows(true, getPrefFilter);
                    if (prefRows != null && prefRows.Length > 0)
                    {
                        if (prefRows.Length > 1)
                        {
                            log.LogWarn("Multiple records in ProductDestinationProperty table match filter criteria \"{0}\"", getPrefFilter);
                        }

                        object prefVal = null;
                        try
                        {
                            prefVal = prefRows[0]["propertyvalue"];
                            if (prefVal == null || Convert.IsDBNull(prefVal))
                            {
                                log.LogWarn("Null PropertyValue in ProductDestinationProperty record matching filter \"{0}\"", getPrefFilter);
                            }
                            else
                            {
                                // The value is cast to string before parsing, so a non-string
                                // value throws, is logged, and keeps the default.
                                this.PreferredOrder = Int32.Parse((string)prefVal);
                            }
                        }
                        catch (Exception x)
                        {
                            log.LogWarn("Exception caught when parsing PropertyValue from ProductDestinationProperty record matching filter \"{0}\" (looking for an integer value): {1}", getPrefFilter, x.ToString());
                        }
                    }
                }
            }
        #endregion 
    } //End of SummaryPrintWorker Class
}
