// Stand-in for the platform's settings library (Kodak.RetailPlatform.Config): a tree of nodes
// with named values, read on every use from the XML files in {system-base}\Config (in name order,
// a later file's value replacing an earlier one). A file looks like
//   <Settings><Node Name="SummaryPrintWorker"><Value Name="NeverFail">false</Value></Node></Settings>
// Node paths are joined by backslashes; empty parts are ignored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Kodak.RetailPlatform.Config
{
    public static class Cfg
    {
        private static Dictionary<string, string> mSetValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string GetString(string node, string name)
        {
            return GetString(node, name, "");
        }

        public static string GetString(string node, string name, string defaultValue)
        {
            string value = Find(node, name);
            return value ?? defaultValue;
        }

        public static bool GetBool(string node, string name)
        {
            return GetBool(node, name, false);
        }

        public static bool GetBool(string node, string name, bool defaultValue)
        {
            bool result;
            string value = Find(node, name);
            return (value != null && bool.TryParse(value.Trim(), out result)) ? result : defaultValue;
        }

        public static int GetInt(string node, string name)
        {
            int result;
            string value = Find(node, name);
            return (value != null && int.TryParse(value.Trim(), out result)) ? result : 0;
        }

        public static void SetBool(string node, string name, bool value)
        {
            lock (mSetValues)
            {
                mSetValues[Key(node, name)] = value.ToString();
            }
        }

        public static string[] GetSubKeyNames(string node)
        {
            ConfigNode found = Load().Find(SplitPath(node));
            return (found == null) ? new string[0] : found.ChildNames.ToArray();
        }

        private static string Find(string node, string name)
        {
            lock (mSetValues)
            {
                string setValue;
                if (mSetValues.TryGetValue(Key(node, name), out setValue))
                    return setValue;
            }
            ConfigNode found = Load().Find(SplitPath(node));
            string value = null;
            if (found != null)
                found.Values.TryGetValue(name ?? "", out value);
            return value;
        }

        private static string Key(string node, string name)
        {
            return string.Join(@"\", SplitPath(node)) + @"\" + name;
        }

        internal static string[] SplitPath(string path)
        {
            return (path ?? "").Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static ConfigNode Load()
        {
            ConfigNode root = new ConfigNode();
            string folder = PathAccessor.Qualify(@"{system-base}\Config");
            if (!Directory.Exists(folder))
                return root;
            string[] files = Directory.GetFiles(folder, "*.xml");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                root.Merge(doc.DocumentElement);
            }
            return root;
        }

        private class ConfigNode
        {
            public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, ConfigNode> Children = new Dictionary<string, ConfigNode>(StringComparer.OrdinalIgnoreCase);
            public List<string> ChildNames = new List<string>();

            public void Merge(XmlElement element)
            {
                foreach (XmlNode child in element.ChildNodes)
                {
                    XmlElement e = child as XmlElement;
                    if (e == null)
                        continue;
                    string name = e.GetAttribute("Name");
                    if (e.Name == "Value")
                    {
                        Values[name] = e.InnerText;
                    }
                    else if (e.Name == "Node")
                    {
                        ConfigNode node = this;
                        foreach (string part in SplitPath(name))
                            node = node.Child(part);
                        node.Merge(e);
                    }
                }
            }

            private ConfigNode Child(string name)
            {
                ConfigNode node;
                if (!Children.TryGetValue(name, out node))
                {
                    node = new ConfigNode();
                    Children[name] = node;
                    ChildNames.Add(name);
                }
                return node;
            }

            public ConfigNode Find(string[] path)
            {
                ConfigNode node = this;
                foreach (string part in path)
                {
                    if (!node.Children.TryGetValue(part, out node))
                        return null;
                }
                return node;
            }
        }
    }

    public static class ConfigUtil
    {
        public static string MakePath(params string[] parts)
        {
            return string.Join(@"\", parts);
        }
    }

    public static class PathAccessor
    {
        public static string Qualify(string path)
        {
            return Qualify(path, false);
        }

        // createFolder: also create the folder that the path's file goes in
        public static string Qualify(string path, bool createFolder)
        {
            string systemBase = Environment.GetEnvironmentVariable("RP_SYSTEM_BASE");
            if (string.IsNullOrEmpty(systemBase))
                systemBase = AppDomain.CurrentDomain.BaseDirectory;
            systemBase = systemBase.TrimEnd('\\', '/');

            string result = path.Replace("{customer-assets-root}", @"{system-base}\CustomerAssets");
            result = result.Replace("{system-base}", systemBase);
            result = result.Replace('\\', Path.DirectorySeparatorChar);
            if (createFolder)
            {
                string folder = Path.GetDirectoryName(result);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
            }
            return result;
        }
    }
}
