using Oblelor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Pos.Shared
{
    //Format stored in database to avoid redundancy (a lot of products have theses informations present)/ used to create the full inventory, forecast qty, and restock file
    [DataContract]
    public class ProductInventory
    {
        /// <summary>
        /// Kept only so older stored data still reads; order quantities now come from
        /// SupplierOrderQty.
        /// </summary>
        [Obsolete("Should use QtyOrdered2")]
        [DataMember(Order = 5, EmitDefaultValue = false)]
        public int _Legacy_QtyOrdered;

        /// <summary>
        /// With EmitDefaultValue false, zero quantities are not written and read back as zero.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        public decimal Qty { get; set; } //STOCK

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public decimal QtyMin { get; set; } //SEUIL
        [DataMember(Order = 25, EmitDefaultValue = false)]
        public decimal QtyMax { get; set; } //SEUIL Max

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public decimal QtyInProcess { get; set; } //to calculate in stock qty

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public decimal QtyReserved { get; set; } //All qty reserved for orders and in store (non deductible from stock)

        [DataMember(Order = 8, EmitDefaultValue = false)]
        public decimal QtyFrontStore { get; set; } //QtyFrontStore in front of store
        [DataMember(Order = 35, EmitDefaultValue = false)]
        public decimal QtyBackStore { get; set; } //QtyBackStore in back of store

        /// <summary>
        /// Total found in the last recount, front plus back.
        /// </summary>
        public decimal QtyRecounted => QtyFrontStore + QtyBackStore;

        [DataMember(Order = 9, EmitDefaultValue = false)]
        public decimal QtyInTransfer { get; set; }  //In Transfert
        [DataMember(Order = 11)]
        public int IdStore { get; set; }


        [DataMember(Order = 14)]
        public decimal Price { get; set; } //Override selling Price

        [DataMember(Order = 15)]
        public bool NoReOrder { get; set; }//No restock for this product


        [DataMember(Order = 16)]
        public DateTime? ExpirationDate { get; set; }

        [DataMember(Order = 17)]
        public decimal NbOrderSuggestion { get; set; } //used for exportation

        [DataMember(Order = 18)]
        public Dictionary<int, decimal> SupplierOrderQty;

        [DataMember(Order = 20)]
        public DateTime DateRestock { get; set; } = DateTime.MinValue;

        [DataMember(Order = 21)]
        public DateTime DateSale { get; set; } = DateTime.MinValue;

        [DataMember(Order = 22)]
        public DateTime DateOrder { get; set; } = DateTime.MinValue;

        [DataMember(Order = 23)]
        public EmployeeDate ReOrderRequest { get; set; }
        
        [DataMember(Order = 24)]
        public EmployeeDate FlagRecountRequest { get; set; }

        [DataMember(Order = 26)]
        public EmployeeDate FlagPriceChange { get; set; }

        [DataMember(Order = 27)]
        public EmployeeDate FlagYellow { get; set; }

        [DataMember(Order = 28)]
        public EmployeeDate FlagGreen { get; set; }
        
        [DataMember(Order = 29)]
        public EmployeeDate FlagPurple { get; set; }

        [DataMember(Order = 32)]
        public EmployeeDate FlagBlack { get; set; }
        [DataMember(Order = 33)]
        public EmployeeDate FlagOrange { get; set; }
        [DataMember(Order = 34)]
        public EmployeeDate FlagTeal { get; set; }

        [DataMember(Order = 30)]
        public bool HideOnline { get; set; }
        [DataMember(Order = 31)]
        public decimal QtyReservervedForInStore { get; set; } = 0;



        /// <summary>
        /// Price as shown to the user, with taxes added or removed according to the store setting;
        /// the stored Price is always without that adjustment.
        /// </summary>
        public decimal PriceDisplay
        {
            get => Settings.Current.PriceIncludeTaxes ? Tax.AddTax(Price) : Price;
            set
            {
                if (Settings.Current.PriceIncludeTaxes)
                    Price = Tax.RemoveTax(value);
                else
                    Price = value;
            }
        }

        /// <summary>
        /// Total ordered across all open supplier orders; 0 when there are none.
        /// </summary>
        public decimal QtyOrdered
        {
            get
            {
                Dictionary<int, decimal> supplierOrderQty = SupplierOrderQty;
                return supplierOrderQty == null ? 0 : supplierOrderQty.Values.Sum();
            }
        }

        /// <summary>
        /// A qty of zero removes the order's entry, and the dictionary goes back to null once empty
        /// so nothing is stored. Any nonzero qty also clears a pending reorder request, since an
        /// order now covers it.
        /// </summary>
        public void SetSupplierOrderQty(int idSupplierOrder, decimal qty)
        {
            if (qty == 0)
            {
                if (SupplierOrderQty == null)
                    return;
                SupplierOrderQty.Remove(idSupplierOrder);
                if (SupplierOrderQty.Count == 0)
                    SupplierOrderQty = null;
            }
            else
            {
                if (SupplierOrderQty == null)
                    SupplierOrderQty = new Dictionary<int, decimal>();
                SupplierOrderQty[idSupplierOrder] = qty;
                ReOrderRequest =null;
            }
        }

        //Not Save
        public decimal SaleStats { get; set; } = 0;
        
        //have qty in Stock,Stock-OrderOut in process
        public decimal InStock => Qty - QtyInProcess;

        // qty in stock + qty in transfert   
        public decimal QtyInStockOrInTransfer => Qty + QtyInTransfer;
    }
}
