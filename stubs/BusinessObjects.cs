// Stand-in for the platform's business-object layer (Kodak.RetailPlatform.BusinessObjects): a
// System.Data DataSet read from {system-base}\Data\Store.xml with the schema Store.xsd, one per
// BOFactory, shared by every row and collection that the factory hands out, and written back to
// the file by Update. A missing or DBNull value reads as null; field names are case-insensitive.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Kodak.RetailPlatform.Config;

namespace Kodak.RetailPlatform.BusinessObjects
{
    public enum CompletionStatus
    {
        CS_NOT_YET_ATTEMPTED = 0
    }

    public interface IBusinessObj
    {
        int Id { get; }
        string Name { get; }
        void Update();
        void Update(bool saveChildren);
        void Dispose();
    }

    public interface IRow : IBusinessObj
    {
        object this[string fieldName] { get; set; }
        object GetChild(string childName);
        object GetChild(string childName, bool getAllRows);
    }

    public interface IRowCollectionBase : IBusinessObj
    {
        bool IsGetAllRowsCollection { get; }
        IRow[] GetRows(bool current);
        IRow[] GetRows(bool current, string filter);
        IRow[] FindRows();
        IRow[] FindRows(string filter);
        IRow[] FindRows(string filter, string sort);
        void DeleteRow(IRow row);
    }

    public interface IRowCollection : IRowCollectionBase
    {
        IRow AddRow();
        IRow AddRow(string factoryId);
        object[] GetUniqueFieldList(string fieldName);
    }

    public interface IProductCollection : IRowCollectionBase
    {
    }

    public interface INameValueCollection : IRowCollectionBase
    {
        void AddValue(string name, object value);
    }

    public interface IProductPreview
    {
        object GetPreviewChain();
    }

    public interface IProductInput
    {
    }

    public interface IBOFactory
    {
        IBusinessObj GetBO(string name);
        IBusinessObj GetBO(string name, bool getAllRows);
        IBusinessObj GetBO(string name, int id);
        IBusinessObj GetBO(string name, int id, bool getAllRows);
    }

    public class BOFactory : IBOFactory
    {
        internal DataSet Store;
        private string mFile;

        public BOFactory()
        {
            Store = new DataSet();
            using (Stream schema = typeof(BOFactory).Assembly.GetManifestResourceStream("Store.xsd"))
            {
                Store.ReadXmlSchema(schema);
            }
            mFile = PathAccessor.Qualify(@"{system-base}\Data\Store.xml");
            if (File.Exists(mFile))
            {
                Store.ReadXml(mFile, XmlReadMode.IgnoreSchema);
            }
            Store.AcceptChanges();
        }

        public IBusinessObj GetBO(string name)
        {
            return GetBO(name, false);
        }

        // "XCollection" is every row of table X
        public IBusinessObj GetBO(string name, bool getAllRows)
        {
            if (!name.EndsWith("Collection", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Not a collection business object: " + name);
            return new RowCollection(this, Table(name.Substring(0, name.Length - "Collection".Length)), null, null, getAllRows);
        }

        public IBusinessObj GetBO(string name, int id)
        {
            return GetBO(name, id, false);
        }

        public IBusinessObj GetBO(string name, int id, bool getAllRows)
        {
            DataRow row = Table(name).Rows.Find(id);
            return (row == null) ? null : Row.Wrap(this, row);
        }

        internal DataTable Table(string name)
        {
            DataTable table = Store.Tables[name];
            if (table == null)
                throw new ArgumentException("No business object named " + name);
            return table;
        }

        internal void Save()
        {
            Store.AcceptChanges();
            Store.WriteXml(mFile, XmlWriteMode.IgnoreSchema);
        }
    }

    public class Row : IRow
    {
        internal BOFactory Factory;
        internal DataRow Data;

        internal static Row Wrap(BOFactory factory, DataRow data)
        {
            Row row;
            if (data.Table.TableName == "Product")
                row = new ProductRow();
            else if (data.Table.TableName == "ProductInput")
                row = new ProductInputRow();
            else
                row = new Row();
            row.Factory = factory;
            row.Data = data;
            return row;
        }

        public object this[string fieldName]
        {
            get
            {
                if (!Data.Table.Columns.Contains(fieldName))
                    return null;
                object value = Data[fieldName];
                return Convert.IsDBNull(value) ? null : value;
            }
            set
            {
                if (value is Enum)
                    value = Convert.ToInt32(value);
                if (!Data.Table.Columns.Contains(fieldName))
                    Data.Table.Columns.Add(fieldName, (value == null) ? typeof(string) : value.GetType());
                Data[fieldName] = value ?? DBNull.Value;
            }
        }

        public int Id
        {
            get { return (int)Data[Data.Table.PrimaryKey[0]]; }
        }

        public string Name
        {
            get { return Data.Table.TableName; }
        }

        // "XCollection" is the rows of table X that carry this row's key; any other name is the
        // row of that table whose key this row carries (an order's Customer)
        public object GetChild(string childName)
        {
            return GetChild(childName, false);
        }

        public object GetChild(string childName, bool getAllRows)
        {
            string key = Data.Table.PrimaryKey[0].ColumnName;
            if (childName.EndsWith("Collection", StringComparison.OrdinalIgnoreCase))
            {
                DataTable table = Factory.Table(childName.Substring(0, childName.Length - "Collection".Length));
                return new RowCollection(Factory, table, new string[] { key }, new object[] { Data[key] }, getAllRows);
            }
            DataTable parent = Factory.Table(childName);
            object parentKey = this[parent.PrimaryKey[0].ColumnName];
            DataRow found = (parentKey == null) ? null : parent.Rows.Find(parentKey);
            return (found == null) ? null : Wrap(Factory, found);
        }

        public void Update()
        {
            Factory.Save();
        }

        public void Update(bool saveChildren)
        {
            Factory.Save();
        }

        public void Dispose()
        {
        }
    }

    // a product row also gives the preview of its first input image
    public class ProductRow : Row, IProductPreview
    {
        public object GetPreviewChain()
        {
            IRow[] inputs = ((IRowCollection)GetChild("ProductInputCollection")).FindRows("", "productinputid");
            if (inputs.Length == 0)
                throw new InvalidOperationException("Product " + Id + " has no input image");
            IRow image = (IRow)inputs[0].GetChild("Image");
            return new IMXRESSELECTOPERATIONCTRLLib.ImxPreviewChain(PathAccessor.Qualify((string)image["filename"]));
        }
    }

    public class ProductInputRow : Row, IProductInput
    {
    }

    public class RowCollection : IRowCollection, IProductCollection, INameValueCollection
    {
        internal BOFactory Factory;
        internal DataTable Table;
        private string[] mKeyColumns;
        private object[] mKeyValues;
        private bool mGetAllRows;

        // keyColumns and keyValues: the values that every row of the collection carries
        internal RowCollection(BOFactory factory, DataTable table, string[] keyColumns, object[] keyValues, bool getAllRows)
        {
            Factory = factory;
            Table = table;
            mKeyColumns = keyColumns ?? new string[0];
            mKeyValues = keyValues ?? new object[0];
            mGetAllRows = getAllRows;
        }

        public int Id
        {
            get { return (mKeyValues.Length > 0 && mKeyValues[0] is int) ? (int)mKeyValues[0] : 0; }
        }

        public string Name
        {
            get { return Table.TableName + "Collection"; }
        }

        public bool IsGetAllRowsCollection
        {
            get { return mGetAllRows; }
        }

        public IRow[] GetRows(bool current)
        {
            return FindRows("", "");
        }

        public IRow[] GetRows(bool current, string filter)
        {
            return FindRows(filter, "");
        }

        public IRow[] FindRows()
        {
            return FindRows("", "");
        }

        public IRow[] FindRows(string filter)
        {
            return FindRows(filter, "");
        }

        public IRow[] FindRows(string filter, string sort)
        {
            List<IRow> rows = new List<IRow>();
            foreach (DataRow row in Table.Select(filter, sort))
            {
                bool inCollection = true;
                for (int i = 0; i < mKeyColumns.Length; i++)
                    inCollection &= row[mKeyColumns[i]].Equals(mKeyValues[i]);
                if (inCollection)
                    rows.Add(Row.Wrap(Factory, row));
            }
            return rows.ToArray();
        }

        public object[] GetUniqueFieldList(string fieldName)
        {
            List<object> values = new List<object>();
            foreach (IRow row in FindRows())
            {
                object value = row[fieldName] ?? "";
                if (!values.Contains(value))
                    values.Add(value);
            }
            return values.ToArray();
        }

        public IRow AddRow()
        {
            DataRow row = Table.NewRow();
            DataColumn key = Table.PrimaryKey[0];
            int next = 1;
            foreach (DataRow existing in Table.Rows)
            {
                object id = (existing.RowState == DataRowState.Deleted) ? existing[key, DataRowVersion.Original] : existing[key];
                next = Math.Max(next, (int)id + 1);
            }
            row[key] = next;
            for (int i = 0; i < mKeyColumns.Length; i++)
                row[mKeyColumns[i]] = mKeyValues[i];
            Table.Rows.Add(row);
            return Row.Wrap(Factory, row);
        }

        public IRow AddRow(string factoryId)
        {
            IRow row = AddRow();
            row["factoryid"] = factoryId;
            return row;
        }

        public void DeleteRow(IRow row)
        {
            ((Row)row).Data.Delete();
        }

        public void AddValue(string name, object value)
        {
            IRow row = AddRow();
            row["name"] = name;
            row["value"] = (value == null) ? null : value.ToString();
        }

        public void Update()
        {
            Factory.Save();
        }

        public void Update(bool saveChildren)
        {
            Factory.Save();
        }

        public void Dispose()
        {
        }
    }

    public class RpBOOrderHelper
    {
        // the ProductFulfill rows of one order that one fulfiller worker handles
        public IProductCollection GetProductFulfillCollection(IBOFactory factory, int orderId, string workerName)
        {
            BOFactory boFactory = (BOFactory)factory;
            return new RowCollection(boFactory, boFactory.Table("ProductFulfill"), new string[] { "orderid", "workername" }, new object[] { orderId, workerName }, true);
        }
    }
}
