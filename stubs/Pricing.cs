// Stand-in for the platform's pricing library (Kodak.RetailPlatform.Pricing): product lines group
// the cart's products by identifier and service level, charge lines group the products' charges
// by identifier, and subtotal and total are the sum of all lines (no fees, discounts or taxes).
using System.Collections.Generic;
using Kodak.RetailPlatform.ShoppingCart;

namespace Kodak.RetailPlatform.Pricing
{
    public enum eLineType
    {
        LT_PRODUCT,
        LT_FEE,
        LT_CHARGE,
        LT_DISCOUNT,
        LT_TAX,
        LT_SUBTOTAL,
        LT_TOTAL
    }

    public enum eLineItemSubType
    {
        LIS_PRODUCT = 1,
        LIS_CHARGE = 3
    }

    public enum tagOrderPricingMechanism
    {
        OPM_LOCAL,
        OPM_ORACLE_FUSIONMIDDLEWARE
    }

    public class UsageInfo
    {
    }

    public class DatabaseOrderAccessor
    {
    }

    public class PricingCalculator
    {
        private List<Line> mProducts = new List<Line>();
        private List<Line> mCharges = new List<Line>();
        private decimal mTotal;

        private class Line
        {
            public string Identifier;
            public string Tag;
            public string Sku;
            public int Quantity;
            public decimal UnitPrice;
            public decimal Amount;
            public int ServiceLevel = -1;
            public string Destination;
            public eLineItemSubType SubType;
        }

        public void InitFromOrder(ShoppingCartOrderAccessor accessor)
        {
            mProducts.Clear();
            mCharges.Clear();
            mTotal = 0;
            foreach (CartItem item in accessor.Cart.Items)
            {
                Add(mProducts, item, item.ServiceLevel, eLineItemSubType.LIS_PRODUCT);
                foreach (CartItem charge in item.Charges)
                    Add(mCharges, charge, -1, eLineItemSubType.LIS_CHARGE);
            }
        }

        private void Add(List<Line> lines, CartItem item, int serviceLevel, eLineItemSubType subType)
        {
            Line line = lines.Find(l => l.Identifier == item.Identifier && l.ServiceLevel == serviceLevel);
            if (line == null)
            {
                line = new Line { Identifier = item.Identifier, Tag = item.Tag, Sku = item.Sku, UnitPrice = item.UnitPrice, ServiceLevel = serviceLevel, Destination = item.Destination, SubType = subType };
                lines.Add(line);
            }
            line.Quantity += item.Quantity;
            line.Amount += item.Amount;
            mTotal += item.Amount;
        }

        private List<Line> Lines(eLineType type)
        {
            if (type == eLineType.LT_PRODUCT)
                return mProducts;
            if (type == eLineType.LT_CHARGE)
                return mCharges;
            if (type == eLineType.LT_SUBTOTAL || type == eLineType.LT_TOTAL)
                return new List<Line> { new Line { Identifier = type.ToString(), Tag = type.ToString(), Amount = mTotal } };
            return new List<Line>();
        }

        public int GetNumLineItems(eLineType type)
        {
            return Lines(type).Count;
        }

        public int GetNumLineItemsForProducts()
        {
            return mProducts.Count;
        }

        public int GetNumLineItemsForCharges()
        {
            return mCharges.Count;
        }

        public void GetLineItem(eLineType type, int index, ref string identifier, ref string tag, ref string sku, ref int quantity, ref decimal solePrice, ref decimal bandPrice, ref decimal amount)
        {
            Line line = Lines(type)[index];
            identifier = line.Identifier;
            tag = line.Tag;
            sku = line.Sku;
            quantity = line.Quantity;
            solePrice = line.UnitPrice;
            bandPrice = 0m;
            amount = line.Amount;
        }

        // lineItemInfoID is the line's service level
        public void GetLineItem(eLineType type, int index, ref string identifier, ref string tag, ref string sku, ref int quantity, ref decimal solePrice, ref decimal bandPrice, ref decimal amount, ref int lineItemInfoID, ref string lineItemInfo)
        {
            GetLineItem(type, index, ref identifier, ref tag, ref sku, ref quantity, ref solePrice, ref bandPrice, ref amount);
            lineItemInfoID = Lines(type)[index].ServiceLevel;
            lineItemInfo = lineItemInfoID.ToString();
        }

        public void GetLineItem(eLineType type, int index, ref string identifier, ref string tag, ref string sku, ref int quantity, ref decimal solePrice, ref decimal bandPrice, ref decimal amount, ref object clientObject, ref int serviceLevel, ref string destination, ref eLineItemSubType subType, ref List<UsageInfo> usageInfos, ref string consumptionOrder)
        {
            GetLineItem(type, index, ref identifier, ref tag, ref sku, ref quantity, ref solePrice, ref bandPrice, ref amount);
            Line line = Lines(type)[index];
            clientObject = null;
            serviceLevel = line.ServiceLevel;
            destination = line.Destination;
            subType = line.SubType;
            usageInfos = null;
            consumptionOrder = null;
        }

        public void GetLineItemForProducts(int index, ref string identifier, ref string tag, ref string sku, ref int quantity, ref decimal unitPrice, ref decimal bandPrice, ref decimal totalPrice, ref int lineItemInfoID, ref string lineItemInfo)
        {
            GetLineItem(eLineType.LT_PRODUCT, index, ref identifier, ref tag, ref sku, ref quantity, ref unitPrice, ref bandPrice, ref totalPrice, ref lineItemInfoID, ref lineItemInfo);
        }

        public void GetLineItemForCharges(int index, ref string identifier, ref string tag, ref string sku, ref int quantity, ref decimal unitPrice, ref decimal bandPrice, ref decimal totalPrice)
        {
            GetLineItem(eLineType.LT_CHARGE, index, ref identifier, ref tag, ref sku, ref quantity, ref unitPrice, ref bandPrice, ref totalPrice);
        }
    }
}
