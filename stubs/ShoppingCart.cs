// Stand-in for the platform's shopping cart library (Kodak.RetailPlatform.ShoppingCart): the
// cart is loaded from the products that the customer ordered (system-ordered rows such as
// summary prints left out), each with its charges.
using System;
using System.Collections.Generic;
using Kodak.RetailPlatform.BusinessObjects;
using Kodak.RetailPlatform.Pricing;

namespace Kodak.RetailPlatform.ShoppingCart
{
    public class ShoppingCart
    {
        internal int OrderId = -1;
        internal tagOrderPricingMechanism PricingMechanism = tagOrderPricingMechanism.OPM_LOCAL;
        internal List<CartItem> Items = new List<CartItem>();

        public void LoadFromOrderSynchronously(int orderId)
        {
            OrderId = orderId;
            Items.Clear();
            IRow order = (IRow)new BOFactory().GetBO("order", orderId);
            if (order == null)
                throw new ArgumentException("No order with ID " + orderId);
            if (order["pricingmechanism"] != null)
                PricingMechanism = (tagOrderPricingMechanism)Enum.Parse(typeof(tagOrderPricingMechanism), (string)order["pricingmechanism"]);
            foreach (IRow product in ((IRowCollection)order.GetChild("ProductCollection")).FindRows("", "productid"))
            {
                if ((bool)(product["systemordered"] ?? false))
                    continue;
                CartItem item = new CartItem(product);
                foreach (IRow charge in ((IRowCollection)product.GetChild("ChargeCollection")).FindRows("", "chargeid"))
                    item.Charges.Add(new CartItem(charge));
                Items.Add(item);
            }
        }
    }

    // one product of the cart, or one charge of a product
    internal class CartItem
    {
        public string Identifier;
        public string Tag;
        public string Sku;
        public int Quantity;
        public decimal UnitPrice;
        public decimal Amount;
        public int ServiceLevel;
        public string Destination;
        public List<CartItem> Charges = new List<CartItem>();

        public CartItem(IRow row)
        {
            bool isCharge = (row.Name == "Charge");
            Identifier = (string)row[isCharge ? "identifier" : "fulfilledproductidentifier"] ?? "";
            Tag = (string)row[isCharge ? "tag" : "orderedproductidentifier"] ?? Identifier;
            Sku = (string)row["sku"];
            Quantity = (int)(row[isCharge ? "quantity" : "numberofcopies"] ?? 0);
            UnitPrice = (decimal)(row["unitprice"] ?? 0m);
            Amount = (decimal)(row["totalprice"] ?? UnitPrice * Quantity);
            ServiceLevel = (int)(row["servicelevel"] ?? -1);
            Destination = (string)row["fulfilleddestination"];
        }
    }

    public class ShoppingCartOrderAccessor
    {
        internal ShoppingCart Cart;

        public void InitFromOrder(ShoppingCart cart)
        {
            Cart = cart;
        }

        public tagOrderPricingMechanism OrderPricingMechanism
        {
            get { return Cart.PricingMechanism; }
        }
    }
}
