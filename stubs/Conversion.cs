// Stand-in for the platform's order conversion library (Kodak.RetailPlatform.ShoppingCart.
// Conversion): a product and its input images added to an order as Product, Image and
// ProductInput rows. The caller saves the order.
using System.Collections.Generic;
using Kodak.RetailPlatform.BusinessObjects;
using Kodak.RetailPlatform.Imaging.ImageObjects;

namespace Kodak.RetailPlatform.ShoppingCart.Conversion
{
    public enum ConversionErrorType
    {
        SUCCESS,
        FILE_NOT_FOUND,
        NO_PRODUCT_INFO
    }

    // a conversion check that lets every step go ahead
    public class DummyCheck
    {
    }

    public class ProductEdits
    {
        private ImageEdits mImageEdits;

        public ProductEdits(ImageEdits imageEdits)
        {
            mImageEdits = imageEdits;
        }

        // adds the image to the order where it is not yet there, and links it to the product
        public object AddProductInputToOrder(IRow order, IRow product, DummyCheck check, out ConversionErrorType err)
        {
            err = ConversionErrorType.SUCCESS;
            IRow image = (IRow)mImageEdits.Source.AddObjectToOrder(order, product, check, ref err);
            if (image == null)
                return null;
            IRow input = ((IRowCollection)product.GetChild("ProductInputCollection")).AddRow();
            input["imageid"] = image.Id;
            return input;
        }
    }

    public class ProductInfo
    {
        private List<ProductEdits> mInputs = new List<ProductEdits>();
        private Dictionary<string, object> mAttributes = new Dictionary<string, object>();

        public string ProductTag { get; set; }
        public string ProductDestinationTag { get; set; }
        public int NumberOfCopies { get; set; }

        // an attribute is a field of the product row
        public void SetAttribute(string name, object value)
        {
            mAttributes[name] = value;
        }

        public void AddInput(ProductEdits input)
        {
            mInputs.Add(input);
        }

        // the new product row, or null with err set
        public object AddObjectToOrder(IRow order, object parent, DummyCheck check, ref ConversionErrorType err)
        {
            BOFactory factory = ((Row)order).Factory;
            IRow[] info = ((IRowCollectionBase)factory.GetBO("ProductInfoCollection")).FindRows();
            IRow productInfo = System.Array.Find(info, r => (string)r["productidentifier"] == ProductTag);
            if (productInfo == null)
            {
                err = ConversionErrorType.NO_PRODUCT_INFO;
                return null;
            }
            IRowCollection products = (IRowCollection)order.GetChild("ProductCollection");
            IRow product = products.AddRow((string)productInfo["bofactoryid"]);
            product["orderedproductidentifier"] = ProductTag;
            product["fulfilledproductidentifier"] = ProductTag;
            product["originaldestination"] = ProductDestinationTag;
            product["fulfilleddestination"] = ProductDestinationTag;
            product["numberofcopies"] = NumberOfCopies;
            foreach (KeyValuePair<string, object> attribute in mAttributes)
                product[attribute.Key] = attribute.Value;
            foreach (ProductEdits input in mInputs)
            {
                if (input.AddProductInputToOrder(order, product, check, out err) == null)
                {
                    products.DeleteRow(product);
                    return null;
                }
            }
            err = ConversionErrorType.SUCCESS;
            return product;
        }
    }
}
