/*
 * Shared static helpers for the plugin: reading a card number from an input dialog, parsing
 * decimals written with either separator, turning a JSON context string into ToggleAdditionalData,
 * and reversing stored payment line items through a GraphQLUploader. Refund and RefundAll share
 * the static OrdersData store, which must be assigned before either runs. They look up
 * transactions in it and mark line items refunded there only after the uploader reports a
 * successful reversal. Most failures are written to PluginContext.Log rather than thrown, so
 * callers learn of them from null results or error text.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.UseTogglePlugin.PaymentProcessor;
using Brarovo.Front.Api.UseTogglePlugin.Resources;
using Brarovo.Front.Api.UseTogglePlugin.Sql;
using Brarovo.Front.Api.UseTogglePlugin.Uploader;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Brarovo.Front.Api.UseTogglePlugin
{
    static class PluginHelpers
    {
        /// <summary>
        /// Returns the card number together with an error text. The card is returned even when the
        /// error is set, so callers must check the error first. methodName is filled with the
        /// calling member's name and prefixes the log line.
        /// </summary>
        public static (string, string) ReadUseToggleCard(IViewManager vm, [CallerMemberName] string methodName = "")
        {
            // Both start empty, so a cancel leaves card as "" and the error already set makes the
            // length check below skip.
            string card = string.Empty;
            string strError = string.Empty;

            // The result is matched by its runtime type below; a null result is reported as a
            // cancel.
            var dialogResult = vm.ShowExtendedKeyboardDialog(Language.EnterCard, "", false, 30, false, false, true, true);

            switch (dialogResult)
            {
                case StringInputDialogResult stringInputDialogRes:
                    // Spaces are stripped so a typed number entered in groups, like "1234 5678
                    // ...", is measured without them.
                    card = stringInputDialogRes.Result.Replace(" ", "");
                    break;
                case CardInputDialogResult cardInputDialogRes:
                    // The ';' and '?' sentinels that open and close a track 2 string are removed,
                    // so ";1234567890123456789?" becomes the 19-character "1234567890123456789";
                    // any other track 2 content, such as a '=' separator and the data after it,
                    // stays and counts toward the length.
                    card = cardInputDialogRes.Track2.Replace(";", "").Replace("?", "");
                    break;
                case BarcodeInputDialogResult barcodeInputDialog:
                    // Barcode text is taken unchanged, so any spaces or other characters in it
                    // count toward the length check.
                    card = barcodeInputDialog.Barcode;
                    break;
                case null:
                    strError = Language.OperationCanceled;
                    break;
                default:
                    // Any other result type leaves card empty and reports WrongSelection.
                    strError = Language.WrongSelection;
                    break;
            }

            // Whatever the source, the card must be exactly 19 characters long, or the length
            // error is set. A cancel or a wrong selection keeps its own error.
            if(string.IsNullOrEmpty(strError) && card.Length != 19)
            {
                strError = Language.IncorrectLength;
            }

            if (!string.IsNullOrEmpty(strError))
            {
                // Only failures are logged, tagged with the caller's member name.
                PluginContext.Log.Error($"{methodName}:: {strError}");
            }

            return (card, strError);
        }

        /// <summary>
        /// Returns the same fixed text on every read; nothing in it depends on state.
        /// </summary>
        public static string LogoIcon
        {
            get
            {
                return "M23.164 2.504 C 19.674 3.189,19.508 3.973,19.336 20.566 L 19.179 35.707 10.877 " +
                    "35.877 L 2.575 36.048 1.288 37.546 L 0.000 39.045 -0.000 54.728 L -0.000 70.412 1.383 72.055 " +
                    "L 2.765 73.698 10.951 73.698 L 19.138 73.698 19.365 110.681 C 19.637 154.893,20.006 158.371,25.548 169.025 " +
                    "C 32.770 182.910,45.672 187.450,77.906 187.450 C 94.256 187.450,94.220 187.454,95.347 185.276 C 96.513 183.021,96.538 183.121,90.772 " +
                    "167.033 C 83.558 146.905,84.883 148.802,77.642 148.234 C 72.843 147.858,70.628 146.930,68.252 144.301 C 64.934 140.628,64.887 140.078,64.887 " +
                    "105.207 L 64.887 73.965 77.170 73.698 C 93.663 73.340,92.390 74.929,92.390 54.704 C 92.390 34.539,93.443 35.781,76.343 35.781 " +
                    "L 64.619 35.781 64.619 20.793 C 64.619 4.497,64.554 4.103,61.656 2.892 C 59.935 2.173,26.567 1.837,23.164 2.504 M169.826 " +
                    "33.099 C 133.881 36.069,114.608 56.439,111.556 94.687 C 106.365 159.749,127.506 190.261,177.837 190.344 C 215.650 " +
                    "190.407,236.683 174.008,243.376 139.245 C 244.957 131.032,244.783 90.638,243.131 82.497 C 235.970 47.208,210.097 29.773,169.826 " +
                    "33.099 M317.490 33.181 C 288.100 35.991,269.347 56.740,265.978 90.177 C 262.719 122.515,267.094 151.806,277.532 167.532 C 292.660 " +
                    "190.325,329.464 198.071,351.802 183.163 L 353.538 182.005 353.529 188.599 C 353.502 207.598,348.837 212.320,329.506 212.914 C 316.369 " +
                    "213.317,309.374 211.374,302.360 205.373 C 297.742 201.423,297.588 201.471,284.357 210.991 C 268.397 222.476,268.256 222.727,273.948 " +
                    "229.489 C 286.275 244.134,303.603 250.467,331.346 250.467 C 373.084 250.467,390.606 239.203,397.444 207.978 C 398.801 " +
                    "201.778,399.681 41.384,398.371 38.936 C 397.080 36.522,395.670 36.409,376.769 37.204 C 359.374 37.937,359.111 37.932,356.517 " +
                    "36.855 C 348.929 33.705,330.324 31.954,317.490 33.181 M187.327 72.597 C 196.851 76.800,199.411 85.191,199.391 112.150 C 199.367 " +
                    "144.658,195.149 152.540,177.837 152.422 C 160.328 152.303,155.868 142.769,156.623 107.076 C 157.139 82.676,160.663 " +
                    "74.357,171.696 71.497 C 175.083 70.619,184.316 71.269,187.327 72.597 M341.789 72.705 C 351.542 77.289,353.548 84.070,353.519 " +
                    "112.353 C 353.494 137.171,352.466 142.228,346.302 147.862 C 338.066 155.390,321.646 153.883,315.749 145.058 C 308.603 " +
                    "134.365,308.704 89.669,315.900 78.685 C 320.702 71.355,332.915 68.534,341.789 72.705 M205.874 205.371 C 197.650 " +
                    "205.738,190.122 206.062,189.145 206.090 C 187.938 206.125,186.867 206.643,185.807 207.703 L 184.246 209.264 184.250 " +
                    "289.545 C 184.255 382.381,184.207 381.441,189.514 392.765 C 196.676 408.049,209.196 412.785,242.497 412.807 L 258.292 " +
                    "412.817 259.453 411.581 C 261.358 409.553,260.903 407.397,255.252 391.687 C 248.403 372.649,249.498 374.179,242.309 " +
                    "373.618 C 235.550 373.090,232.195 370.584,230.492 364.790 C 229.729 362.193,229.640 353.871,229.640 285.375 C 229.640 " +
                    "227.192,229.487 208.527,229.002 207.462 C 228.151 205.595,225.929 204.521,223.124 204.621 C 221.861 204.666,214.099 " +
                    "205.004,205.874 205.371 M75.567 258.463 C 43.166 261.640,25.139 282.192,23.674 317.623 L 23.337 325.768 12.737 " +
                    "325.768 L 2.136 325.768 2.136 338.318 L 2.136 350.868 12.740 350.868 L 23.345 350.868 23.646 359.012 C 24.897 " +
                    "392.836,41.417 411.884,72.649 415.515 C 86.881 417.170,100.351 414.755,108.839 409.026 C 110.102 408.174,111.243 " +
                    "407.477,111.375 407.477 C 111.825 407.477,111.597 417.875,111.065 421.629 C 109.187 434.881,104.083 438.179,85.447 " +
                    "438.182 C 71.869 438.185,67.527 436.886,60.195 430.627 C 56.611 427.568,54.715 427.509,50.689 430.333 C 24.967 " +
                    "448.378,25.262 447.927,33.491 456.650 C 46.113 470.030,60.067 475.126,85.626 475.689 C 129.198 476.648,148.867 " +
                    "464.891,155.066 434.179 C 156.857 425.307,157.006 418.238,157.008 341.664 L 157.009 265.437 155.449 263.693 " +
                    "L 153.888 261.949 148.640 262.085 C 145.753 262.160,137.307 262.476,129.871 262.789 C 121.200 263.153,116.124 " +
                    "263.172,115.719 262.842 C 112.095 259.894,87.889 257.254,75.567 258.463 M322.386 258.494 C 291.439 261.236,273.772 " +
                    "277.526,268.265 308.395 C 267.111 314.864,266.621 348.961,267.558 357.543 C 271.795 396.336,297.764 417.267,339.920 " +
                    "415.865 C 362.457 415.115,377.673 409.012,387.364 396.834 C 392.516 390.361,392.599 390.492,375.778 378.695 C 358.637 " +
                    "366.674,359.403 366.924,354.534 371.768 C 349.429 376.846,340.880 379.045,331.539 377.684 C 319.437 375.920,313.924 " +
                    "368.766,312.629 353.148 L 312.265 348.752 351.848 348.608 L 391.431 348.465 392.912 346.980 L 394.393 345.494 394.339 " +
                    "332.560 C 394.115 278.618,370.432 254.239,322.386 258.494 M99.952 298.149 C 109.553 302.856,111.343 309.044,111.343 " +
                    "337.517 C 111.343 368.388,108.676 375.057,95.346 377.521 C 79.454 380.459,69.882 372.757,69.024 356.342 L 68.738 " +
                    "350.868 46.118 350.868 L 23.498 350.868 23.498 338.318 L 23.498 325.768 46.195 325.768 L 68.892 325.768 68.892 " +
                    "321.809 C 68.892 310.750,72.862 301.732,79.164 298.480 C 84.263 295.847,94.913 295.678,99.952 298.149 M340.056 " +
                    "298.234 C 345.206 301.057,347.953 306.403,348.918 315.487 L 349.215 318.291 331.083 318.291 L 312.951 318.291 312.958 " +
                    "316.555 C 312.995 308.571,318.323 299.434,324.194 297.289 C 328.252 295.806,336.526 296.299,340.056 298.234z";
            }
        }

        /// <summary>
        /// A fixed three-character string, so leading zeros are kept and comparisons with it are
        /// textual.
        /// </summary>
        public static string VersionDB
        {
            get { return "005"; }
        }

        /// <summary>
        /// Used by Refund and RefundAll for transaction lookups and refund marking; it starts null
        /// and must be assigned before either is called.
        /// </summary>
        public static OrdersData OrdersData{ get; set; }

        /// <summary>
        /// Parsing is tried first in the current culture, then with '.' turned into ',', then with
        /// ',' turned into '.'. Each retry runs only after a FormatException. The first two take no
        /// group separator, so "12,5" under a '.' culture is 12.5, not 125. If no form parses,
        /// the result is 0, so unparseable text and "0" look the same. Null or out-of-range input
        /// still throws, since only FormatException is caught.
        /// </summary>
        public static decimal StrToDecimal(this string str)
        {
            decimal val = 0;
            try
            {
                // First pass uses the current culture with the decimal separator only; for example
                // "1.5" under a ',' culture fails here.
                val = decimal.Parse(str, NumberStyles.Number & ~NumberStyles.AllowThousands);
            }
            catch (FormatException)
            {
                try
                {
                    // Turning '.' into ',' lets "1.5" parse as 1.5 under a ',' culture.
                    val = decimal.Parse(str.Replace(".", ","), NumberStyles.Number & ~NumberStyles.AllowThousands);
                }
                catch (FormatException)
                {
                    try
                    {
                        // Unlike the first two passes this one uses the default Number style, so
                        // the current culture's group separator is accepted here.
                        val = decimal.Parse(str.Replace(",", "."));
                    }
                    catch (FormatException)
                    {
                        // ignored
                    }

                }
            }

            // Still 0 when all three passes fail.
            return val;
        }

        /// <summary>
        /// Returns null when contextData is null or empty, when the JSON cannot be deserialized, or
        /// when it deserializes to null (for example the text "null"); each case is only logged, so
        /// callers must check for null.
        /// </summary>
        public static ToggleAdditionalData GetToggleAdditionalData(string contextData, [CallerMemberName] string methodName = "")
        {
            ToggleAdditionalData data = null;
            PluginContext.Log.Info(methodName + ".GetToggleAdditionalData :: started");

            try
            {
                if (string.IsNullOrEmpty(contextData))
                {
                    // The throws in this try only carry each failure into the catch below, which
                    // logs the message; none of them leaves the method.
                    throw new Exception(methodName + @".GetToggleAdditionalData :: contextData is null.");
                }
                else
                {
                    try
                    {
                        data = JsonConvert.DeserializeObject<ToggleAdditionalData>(contextData);
                    }
                    catch (Exception)
                    {
                        throw new Exception(methodName + @".GetToggleAdditionalData :: Can't convert externalData.");
                    }

                    if (data == null)
                    {
                        throw new Exception(methodName + @".GetToggleAdditionalData :: externalData is null.");
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }
            // Written on success and failure alike, after the error line if there was one.
            PluginContext.Log.Info(methodName + ".GetToggleAdditionalData :: finished");

            return data;
        }

        /// <summary>
        /// Parses contextData the same way as GetToggleAdditionalData, then reverses the stored
        /// transaction matching orderId and the parsed MerchantRef and LineItemId. The parsed data
        /// is returned even when the lookup or the reversal fails, so a non-null result does not
        /// mean a refund happened; null means parsing failed.
        /// </summary>
        public static ToggleAdditionalData Refund(GraphQLUploader uploader, Guid orderId, string contextData, [CallerMemberName] string methodName = "")
        {
            PluginContext.Log.Info(methodName + ".Refund :: started");
            ToggleAdditionalData data = null;
            try
            {
                if (string.IsNullOrEmpty(contextData))
                {
                    throw new Exception(methodName + @".Refund :: contextData is null.");
                }

                try
                {
                    data = JsonConvert.DeserializeObject<ToggleAdditionalData>(contextData);
                }
                catch (Exception)
                {
                    throw new Exception(methodName + @".Refund :: Can't convert externalData.");
                }

                if (data == null)
                {
                    throw new Exception(methodName + @".Refund :: externalData is null.");
                }

                // The stored record, not the parsed data, supplies the ids sent for reversal; a
                // null OrdersData or an unmatched lookup ends the attempt inside the try and is
                // only logged.
                var dbTransaction = OrdersData.GetTransactionRef(orderId, data.MerchantRef, data.LineItemId);
                // The throw expression raises only when no record matched; the discard keeps
                // nothing.
                _ = dbTransaction ?? throw new Exception(methodName + @".Refund :: dbTransaction is null.");

                if (uploader.CreateReversal(dbTransaction.LineItemId, dbTransaction.MerchantRef))
                {
                    // Marked only after the uploader reports success, so a failed reversal leaves
                    // the record unmarked.
                    OrdersData.MarkAsRefunded(dbTransaction.LineItemId);
                }
                else
                {
                    throw new Exception($"{methodName}.Refund :: LineItem {dbTransaction.LineItemId} can't be refunded.");
                }

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }
            PluginContext.Log.Info(methodName + ".Refund :: finished");

            return data;
        }

        /// <summary>
        /// Reverses each line item of returns not flagged refunded, highest Id first. A failed
        /// reversal is logged and the loop moves on; there is no catch here, so an exception from
        /// the uploader or OrdersData stops the loop and reaches the caller, with earlier items
        /// already reversed and marked.
        /// </summary>
        public static void RefundAll(GraphQLUploader uploader, OrdersSale returns)
        {
            PluginContext.Log.Info("PluginHelpers.RefundAll");

            foreach (var merchantRef in returns.MerchantRef.OrderByDescending(x => x.Id))
            {
                // The flag is read from the passed returns object, not re-read from OrdersData.
                if (merchantRef.IsRefunded)
                {
                    PluginContext.Log.Warn($"LineItem {merchantRef.LineItemId} already refunded.");
                }
                else
                {
                    if (uploader.CreateReversal(merchantRef.LineItemId, merchantRef.MerchantRef1))
                    {
                        OrdersData.MarkAsRefunded(merchantRef.LineItemId);
                    }
                    else
                    {
                        PluginContext.Log.Error($"LineItem {merchantRef.LineItemId} can't be refunded.");
                    }
                }
            }
        }

        /// <summary>
        /// Logs an object as JSON, prefixed with the member and line that logged it.
        /// </summary>
        public static void Debug(this ILog log, object obj, [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            // A call from Refund, for example, writes "Refund(n) :: " followed by the object's
            // JSON, where n is the calling line; a null obj serializes as "null".
            log.Debug($"{callerMemberName}({callerLineNumber}) :: {JsonConvert.SerializeObject(obj)}");
        }

        /// <summary>
        /// A static field rather than a constant, so any code in the assembly can change its value
        /// at run time.
        /// </summary>
        public static string FrontName = "UseToggle";
    }
}
