// Stand-in for the billing host, for trying the E-Invoice / E-Way Bill module; not part of the module.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using InventoryPlusPlugIn;

namespace HostExample
{
    /// <summary>
    /// The host's books for the example: a few sales bills and delivery challans held in memory,
    /// and the answers to the module's RaisePluginEvent questions about them.
    /// </summary>
    /// <remarks>
    /// The module reads every answer through dynamic, and reading a member an ExpandoObject lacks
    /// throws, so each record carries every member the module reads, even when it is empty.
    /// </remarks>
    internal class SampleBooks
    {
        public const string SellerGstin = "29AABCU9603R1ZJ";
        public const string B2bBillNo = "INV-1001";
        public const string B2cBillNo = "INV-1002";
        public const string ChallanNo = "DC-501";

        private readonly List<IDictionary<string, object>> _bills = new List<IDictionary<string, object>>();
        private readonly List<IDictionary<string, object>> _challans = new List<IDictionary<string, object>>();

        public SampleBooks()
        {
            // Dated today, so the queue's default seven-day range and date lookups find them.
            DateTime today = DateTime.Today;

            // B2B, intra-state (29 to 29): 51,000.00 taxable + 9,180.00 GST = 60,180.00.
            _bills.Add(NewBill(B2bBillNo, today,
                "29AAACC1206D1ZC", "Coastal Components Private Limited", "Coastal Components",
                "45 Residency Road", "Bengaluru", "560025",
                new List<object>
                {
                    NewLine("Desktop Computer i5 16GB", "8471", 2m, 21000m, 18m),
                    NewLine("LED Monitor 24 inch", "8528", 2m, 4500m, 18m)
                },
                60180.00m, "KA01AB1234", 8));

            // B2C, unregistered buyer: 56,000.00 taxable + 10,080.00 GST = 66,080.00.
            _bills.Add(NewBill(B2cBillNo, today,
                "", "Ravi Kumar", "",
                "22 4th Block, Jayanagar", "Bengaluru", "560011",
                new List<object>
                {
                    NewLine("Refrigerator 340 L", "8418", 1m, 32000m, 18m),
                    NewLine("Washing Machine 7 kg", "8450", 1m, 24000m, 18m)
                },
                66080.00m, "KA05MN4321", 6));

            _challans.Add(NewChallan(ChallanNo, today,
                new List<object>
                {
                    NewLine("Printed Circuit Board", "8534", 200m, 275m, 18m),
                    NewLine("Aluminium Heat Sink", "7616", 200m, 40m, 18m)
                }));
        }

        /// <summary>
        /// A copy of a sample bill as the parameter of plugin.Func or plugin.GetView, with Action
        /// set; Func writes its answers into this copy, not into the books.
        /// </summary>
        public ExpandoObject NewBillParam(string action, string billNo)
        {
            var param = new ExpandoObject();
            var values = (IDictionary<string, object>)param;
            foreach (var pair in _bills.First(b => (string)b["BillNo"] == billNo))
            {
                values[pair.Key] = pair.Value;
            }
            values["Action"] = action;
            values["DocType"] = "INV";
            return param;
        }

        /// <summary>
        /// Answers the module's questions. Any other Action, "IsPremiumUser" included, is left
        /// unanswered, so Result stays null.
        /// </summary>
        public void OnPluginEvent(object sender, PluginEventArgs e)
        {
            object sent = e.param;
            if (!(sent is IDictionary<string, object> param)) return;

            switch (Read(param, "Action")?.ToString())
            {
                case "GetBillDetails":
                    e.Result = FindDocument(_bills, "BillNo", "BillDate", Read(param, "BillNo"), Read(param, "BillDate"));
                    break;
                case "GetChallanDetails":
                    e.Result = FindDocument(_challans, "RefNo", "RefDate", Read(param, "RefNo"), Read(param, "RefDate"));
                    break;
                case "GetUnsyncedBillsByDateRange":
                    e.Result = UnsyncedRows(param);
                    break;
                case "UpdateBillEInvoiceDetails":
                    ApplyBillUpdate(param);
                    break;
                case "UpdateChallanEwbDetails":
                    var challan = FindDocument(_challans, "RefNo", "RefDate", Read(param, "RefNo"), Read(param, "RefDate"));
                    CopyIfGiven(param, "EwbDetails", challan, "ExistingEwb");
                    break;
            }
        }

        /// <summary>
        /// Stores what the module sends for a bill: the IRN, acknowledgement, signed QR and e-way
        /// bill details. Members it leaves out or sends blank keep their stored values.
        /// </summary>
        public void ApplyBillUpdate(IDictionary<string, object> param)
        {
            var bill = FindDocument(_bills, "BillNo", "BillDate", Read(param, "BillNo"), Read(param, "BillDate"));
            CopyIfGiven(param, "Irn", bill, "ExistingIrn");
            CopyIfGiven(param, "AckNoDate", bill, "AckNoDate");
            CopyIfGiven(param, "SignedQr", bill, "SignedQr");
            CopyIfGiven(param, "EwbDetails", bill, "ExistingEwb");
        }

        /// <summary>
        /// Reads a member the sender may not have set; null when it is missing.
        /// </summary>
        public static object Read(IDictionary<string, object> values, string name)
        {
            return values != null && values.TryGetValue(name, out object value) ? value : null;
        }

        /// <summary>
        /// Rows for the queue's date-range load: bills without an IRN (B2B) or e-way bill (B2C) in
        /// "Invoices" mode, challans without an e-way bill in "Challans" mode. The module takes the
        /// result as a sequence of objects.
        /// </summary>
        private List<object> UnsyncedRows(IDictionary<string, object> param)
        {
            DateTime from = Convert.ToDateTime(Read(param, "FromDate") ?? DateTime.Today).Date;
            DateTime to = Convert.ToDateTime(Read(param, "ToDate") ?? DateTime.Today).Date;
            bool challans = string.Equals(Read(param, "Mode")?.ToString(), "Challans", StringComparison.OrdinalIgnoreCase);
            var rows = new List<object>();

            foreach (var doc in challans ? _challans : _bills)
            {
                DateTime date = (DateTime)(challans ? doc["RefDate"] : doc["BillDate"]);
                if (date.Date < from || date.Date > to) continue;

                dynamic row = new ExpandoObject();
                if (challans)
                {
                    if (!string.IsNullOrEmpty((string)doc["ExistingEwb"])) continue;
                    row.BillNo = doc["RefNo"];
                    row.DocType = "CHL";
                    row.BuyerGstin = doc["ToGstin"];
                    row.TotalInvoiceValue = ((List<object>)doc["Items"]).Cast<IDictionary<string, object>>().Sum(i => (decimal)i["qty"] * (decimal)i["rate"]);
                    row.CustomerName = doc["ToTrdName"];
                }
                else
                {
                    string buyerGstin = (string)doc["BuyerGstin"];
                    string synced = string.IsNullOrEmpty(buyerGstin) ? (string)doc["ExistingEwb"] : (string)doc["ExistingIrn"];
                    if (!string.IsNullOrEmpty(synced)) continue;
                    row.BillNo = doc["BillNo"];
                    row.DocType = "INV";
                    row.BuyerGstin = string.IsNullOrEmpty(buyerGstin) ? "URP" : buyerGstin;
                    row.TotalInvoiceValue = doc["TotalAmount"];
                    row.CustomerName = doc["BuyerLegalName"];
                }
                row.BillDate = date;
                row.Status = "Pending Sync";
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// The document with this number on this calendar date, or null.
        /// </summary>
        private static IDictionary<string, object> FindDocument(List<IDictionary<string, object>> documents, string noKey, string dateKey, object docNo, object docDate)
        {
            if (docNo == null || docDate == null) return null;
            DateTime date = Convert.ToDateTime(docDate).Date;
            return documents.FirstOrDefault(d =>
                string.Equals((string)d[noKey], docNo.ToString(), StringComparison.OrdinalIgnoreCase)
                && ((DateTime)d[dateKey]).Date == date);
        }

        private static void CopyIfGiven(IDictionary<string, object> from, string fromKey, IDictionary<string, object> to, string toKey)
        {
            string value = Read(from, fromKey)?.ToString();
            if (to != null && !string.IsNullOrWhiteSpace(value)) to[toKey] = value;
        }

        /// <summary>
        /// A sales bill from the sample seller, with every member SaveBill, the queue dialog and
        /// the mappers read. A blank BuyerGstin marks an unregistered (B2C) buyer.
        /// </summary>
        private static IDictionary<string, object> NewBill(string billNo, DateTime billDate, string buyerGstin,
            string buyerLegalName, string buyerTradeName, string buyerAddress, string buyerCity, string buyerPin,
            List<object> items, decimal totalAmount, string vehicleNo, int distanceKm)
        {
            dynamic bill = new ExpandoObject();
            bill.BillNo = billNo;
            bill.BillDate = billDate;
            bill.SellerGstin = SellerGstin;
            bill.SellerLegalName = "Sunrise Traders Private Limited";
            bill.SellerTradeName = "Sunrise Traders";
            bill.SellerAddress = "12 MG Road";
            bill.SellerCity = "Bengaluru";
            bill.SellerPin = "560001";
            bill.BuyerGstin = buyerGstin;
            bill.BuyerLegalName = buyerLegalName;
            bill.BuyerTradeName = buyerTradeName;
            bill.BuyerAddress = buyerAddress;
            bill.BuyerCity = buyerCity;
            bill.BuyerPin = buyerPin;
            bill.BuyerStateCode = "29";
            bill.Items = items;
            bill.RoundOff = 0.00m;
            bill.TotalAmount = totalAmount;
            bill.VehicleNo = vehicleNo;
            bill.TransporterId = "";
            bill.TransporterName = "";
            bill.DistanceKm = distanceKm;
            bill.ExistingIrn = "";
            bill.AckNoDate = "";
            bill.SignedQr = "";
            bill.ExistingEwb = "";
            return bill;
        }

        /// <summary>
        /// A delivery challan sending goods to the sample buyer for job work (sub-supply type 4).
        /// </summary>
        private static IDictionary<string, object> NewChallan(string refNo, DateTime refDate, List<object> items)
        {
            dynamic challan = new ExpandoObject();
            challan.RefNo = refNo;
            challan.RefDate = refDate;
            challan.SubSupplyType = "4";
            challan.FromGstin = SellerGstin;
            challan.FromTrdName = "Sunrise Traders";
            challan.FromAddress = "12 MG Road";
            challan.FromCity = "Bengaluru";
            challan.FromPin = "560001";
            challan.ToGstin = "29AAACC1206D1ZC";
            challan.ToTrdName = "Coastal Components";
            challan.ToAddress = "45 Residency Road";
            challan.ToCity = "Bengaluru";
            challan.ToPin = "560025";
            challan.ToStateCode = "29";
            challan.Items = items;
            challan.VehicleNo = "KA03CD5678";
            challan.ExistingEwb = "";
            return challan;
        }

        /// <summary>
        /// One line with the item names the mappers read: taxable_amount for bills, amount for
        /// challans, both qty × rate here.
        /// </summary>
        private static ExpandoObject NewLine(string name, string hsn, decimal qty, decimal rate, decimal taxRate)
        {
            dynamic line = new ExpandoObject();
            line.item_name = name;
            line.hsn_code = hsn;
            line.qty = qty;
            line.rate = rate;
            line.taxable_amount = qty * rate;
            line.amount = qty * rate;
            line.tax_rate = taxRate;
            line.uom = "NOS";
            return line;
        }
    }
}
