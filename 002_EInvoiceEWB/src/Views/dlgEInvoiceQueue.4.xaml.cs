/*
 * Builds the e-way bill payload for one queued item. Documents typed "CHL" go to the challan
 * mapper and every other type goes to the B2C mapper. Bill data is loaded first, and each field is
 * passed as a string with an empty-string or configured fallback.
 */
using System;
using System.Windows;
using EInvoiceEWB.Config;
using EInvoiceEWB.Models.GovSchema;
using EInvoiceEWB.Services;
using Newtonsoft.Json;

namespace EInvoiceEWB.Views
{
    public partial class dlgEInvoiceQueue : Window
    {
        private NicEwbPayload GenerateNicPayloadForItem(QueueItemViewModel item)
        {
            // This must run before the null check, because BillData is only read afterwards and
            // may be filled by this call.
            EnsureItemDataLoaded(item);
            // With no bill data, no payload is built, so callers receive null.
            if (item.BillData == null) return null;

            if (item.DocType == "CHL")
            {
                // Uses the bill's own sub-supply value, or "4" when the bill has none.
                string subSupply = item.BillData.SubSupplyType?.ToString() ?? "4";
                // A selected combo item with a non-null Tag overrides the bill's value. If the
                // control is null or nothing is selected, the earlier value is kept.
                if (cmbSubSupplyType?.SelectedItem is System.Windows.Controls.ComboBoxItem selectedItem && selectedItem.Tag != null)
                {
                    subSupply = selectedItem.Tag.ToString();
                }
                // The sender GSTIN falls back to the configured seller GSTIN, and the recipient
                // GSTIN falls back to "URP".
                return EwbChallanMapper.MapChallanToNicEwb(
                    item.BillNo, item.GeneratedAt, subSupply,
                    item.BillData.FromGstin?.ToString() ?? EInvoiceSettings.Instance.SellerGstin,
                    item.BillData.FromTrdName?.ToString() ?? "",
                    item.BillData.FromAddress?.ToString() ?? "",
                    item.BillData.FromCity?.ToString() ?? "",
                    item.BillData.FromPin?.ToString() ?? "",
                    item.BillData.ToGstin?.ToString() ?? "URP",
                    item.BillData.ToTrdName?.ToString() ?? "",
                    item.BillData.ToAddress?.ToString() ?? "",
                    item.BillData.ToCity?.ToString() ?? "",
                    item.BillData.ToPin?.ToString() ?? "",
                    item.BillData.ToStateCode?.ToString() ?? "",
                    item.BillData.Items,
                    item.BillData.VehicleNo?.ToString() ?? ""
                );
            }
            else
            {
                // Unlike the challan path, this passes the round-off (0 when absent) and the queue
                // item's total invoice value, but takes no buyer GSTIN.
                return EwbB2cMapper.MapB2cToNicEwb(
                    item.BillNo, item.GeneratedAt,
                    item.BillData.SellerGstin?.ToString() ?? EInvoiceSettings.Instance.SellerGstin,
                    item.BillData.SellerTradeName?.ToString() ?? "",
                    item.BillData.SellerAddress?.ToString() ?? "",
                    item.BillData.SellerCity?.ToString() ?? "",
                    item.BillData.SellerPin?.ToString() ?? "",
                    item.BillData.BuyerLegalName?.ToString() ?? "",
                    item.BillData.BuyerAddress?.ToString() ?? "",
                    item.BillData.BuyerCity?.ToString() ?? "",
                    item.BillData.BuyerPin?.ToString() ?? "",
                    item.BillData.BuyerStateCode?.ToString() ?? "",
                    item.BillData.Items,
                    Convert.ToDecimal(item.BillData.RoundOff ?? 0m),
                    item.TotalInvoiceValue,
                    item.BillData.VehicleNo?.ToString() ?? ""
                );
            }
        }
    }
}
