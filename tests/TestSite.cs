/*
 * Gives each test a private copy of the sample site in a fresh temp folder and points
 * RP_SYSTEM_BASE at it. Tests then run the worker through the example host's Program.Main and read
 * or edit rows through BOFactory. The environment variable, Console.Error and the thread culture
 * are shared state, so the assembly turns off parallel tests. Dispose restores all three and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Threading;
using Kodak.RetailPlatform.BusinessObjects;
using RpSummaryPrintHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RpSummaryPrintWorker.Tests
{
    // A system base of its own for one test: the example's sample site and the worker's settings
    // and content, with RP_SYSTEM_BASE pointing at it and the log captured.
    public sealed class TestSite : IDisposable
    {
        public readonly string Base;
        public readonly StringWriter Log = new StringWriter();
        private readonly List<string> mSettings = new List<string>();
        /// <summary>
        /// Field initializers run before the constructor body, so these keep the error writer and
        /// culture that were in place before the site replaces them.
        /// </summary>
        private readonly TextWriter mStdErr = Console.Error;
        private readonly CultureInfo mCulture = Thread.CurrentThread.CurrentCulture;

        public TestSite()
        {
            string output = AppDomain.CurrentDomain.BaseDirectory;
            // A new GUID per site gives a fresh folder, so File.Copy below never meets an existing
            // file.
            Base = Path.Combine(Path.GetTempPath(), "summaryprint-" + Guid.NewGuid().ToString("N"));
            foreach (string folder in new string[] { "Config", "Content", "Data" })
                CopyFolder(Path.Combine(output, folder), Path.Combine(Base, folder));
            Environment.SetEnvironmentVariable("RP_SYSTEM_BASE", Base);
            // en-US fixes the formats the tests compare, such as $1.40 and the M/d/yyyy date.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            Console.SetError(Log);
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from))
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        // a setting that wins over the worker's and the site's
        public void Set(string node, string name, string value)
        {
            // Only the value is XML-escaped; node and name go in as written. Each call rewrites
            // Test.xml with every setting so far, so earlier ones stay in effect.
            mSettings.Add(string.Format("<Node Name=\"{0}\"><Value Name=\"{1}\">{2}</Value></Node>", node, name, SecurityElement.Escape(value)));
            File.WriteAllText(Path.Combine(Base, "Config", "Test.xml"), "<Settings>" + string.Concat(mSettings) + "</Settings>");
        }

        // the worker as the example host joins it
        public bool Run(int orderId, string taskName)
        {
            // An exit code of 0 counts as success; any other code gives false.
            return Program.Main(new string[] { orderId.ToString(), taskName }) == 0;
        }

        public IRow[] Rows(string table, string filter)
        {
            // Callers index the result, such as pages[0] as the first page, so they depend on the
            // order FindRows gives for the id column passed here.
            return ((IRowCollectionBase)new BOFactory().GetBO(table + "Collection")).FindRows(filter, table + "id");
        }

        public IRow[] Products(int orderId, string productIdentifier)
        {
            return Rows("Product", string.Format("orderid = {0} AND fulfilledproductidentifier = '{1}'", orderId, productIdentifier));
        }

        // the value of a text line of a product, or null
        public string Text(IRow product, string name)
        {
            IRow[] lines = Rows("TextLine", string.Format("productid = {0} AND name = '{1}'", product.Id, name));
            return (lines.Length == 0) ? null : (string)lines[0]["value"];
        }

        public void Change(string table, string filter, string field, object value)
        {
            IRowCollectionBase rows = (IRowCollectionBase)new BOFactory().GetBO(table + "Collection");
            foreach (IRow row in rows.FindRows(filter))
                row[field] = value;
            // One Update on the whole collection writes back every matching row set above.
            rows.Update();
        }

        public void Dispose()
        {
            Console.SetError(mStdErr);
            Thread.CurrentThread.CurrentCulture = mCulture;
            Environment.SetEnvironmentVariable("RP_SYSTEM_BASE", null);
            try
            {
                // An IOException is swallowed so disposal still finishes; the folder is then left
                // in the temp path.
                Directory.Delete(Base, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
