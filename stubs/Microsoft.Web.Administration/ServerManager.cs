// Stand-in for IIS's Microsoft.Web.Administration, which NuGet does not serve and which needs IIS
// itself. It holds only the members that CSInstaller calls. Sites, bindings, applications,
// application pools, virtual directories and configuration sections are kept in one XML file: the
// path in the environment variable APPHOST_CONFIG, else applicationHost.config in the temp folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum OverrideMode
    {
        Inherit,
        Allow,
        Deny
    }

    public class ServerManager : IDisposable
    {
        readonly string mPath;
        readonly XDocument mDoc;

        public ServerManager()
        {
            // Configuration comes from APPHOST_CONFIG or a temp file, and a missing file starts as
            // an empty configuration; the library works on IIS's own applicationHost.config and
            // looks at no such variable.
            mPath = Environment.GetEnvironmentVariable("APPHOST_CONFIG") ?? Path.Combine(Path.GetTempPath(), "applicationHost.config");
            mDoc = File.Exists(mPath) ? XDocument.Load(mPath) : new XDocument(new XElement("configuration"));

            XElement host = ConfigurationElement.Child(mDoc.Root, "system.applicationHost");
            Sites = new SiteCollection(ConfigurationElement.Child(host, "sites"));
            ApplicationPools = new ApplicationPoolCollection(ConfigurationElement.Child(host, "applicationPools"));
        }

        public SiteCollection Sites { get; }
        public ApplicationPoolCollection ApplicationPools { get; }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(mDoc.Root);
        }

        public void CommitChanges()
        {
            mDoc.Save(mPath);
        }

        public void Dispose()
        {
        }
    }

    public class ConfigurationElement
    {
        internal readonly XElement Element;

        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        /// <summary>
        /// Attributes are kept as text; "true" and "false" read back as bool.
        /// </summary>
        public object this[string attributeName]
        {
            get
            {
                string text = (string)Element.Attribute(attributeName);
                bool flag;
                // Values other than true and false come back as strings in this stub, while the
                // library returns each attribute typed by the IIS schema, e.g. a number for a
                // numeric attribute.
                return bool.TryParse(text, out flag) ? (object)flag : text;
            }
            set { Element.SetAttributeValue(attributeName, value is bool ? value.ToString().ToLowerInvariant() : value); }
        }

        internal string Get(string name)
        {
            return (string)Element.Attribute(name);
        }

        internal static XElement Child(XElement parent, string name)
        {
            XElement child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }
    }

    /// <summary>
    /// The elements of one tag under a parent element, found by their key attribute, ignoring case.
    /// </summary>
    public class ConfigurationElementCollectionBase<T> : IEnumerable<T> where T : ConfigurationElement
    {
        readonly XElement mParent;
        readonly string mTag;
        readonly string mKey;
        readonly Func<XElement, T> mWrap;

        internal ConfigurationElementCollectionBase(XElement parent, string tag, string key, Func<XElement, T> wrap)
        {
            mParent = parent;
            mTag = tag;
            mKey = key;
            mWrap = wrap;
        }

        public T this[string key]
        {
            get { return this.FirstOrDefault(e => string.Equals(e.Get(mKey), key, StringComparison.OrdinalIgnoreCase)); }
        }

        internal T AddElement(string key, params object[] content)
        {
            if (this[key] != null)
                throw new InvalidOperationException("Cannot add duplicate " + mTag + " '" + key + "'");

            XElement element = new XElement(mTag, new XAttribute(mKey, key), content);
            mParent.Add(element);
            return mWrap(element);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return mParent.Elements(mTag).Select(mWrap).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(XElement parent) : base(parent, "site", "name", e => new Site(e)) { }

        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            Site site = AddElement(name);
            site.Bindings.AddElement(bindingInformation, new XAttribute("protocol", bindingProtocol));
            site.Applications.Add("/", physicalPath);
            return site;
        }
    }

    public class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element) { }

        public string Name { get { return Get("name"); } }
        public BindingCollection Bindings { get { return new BindingCollection(Child(Element, "bindings")); } }
        public ApplicationCollection Applications { get { return new ApplicationCollection(Element); } }
    }

    public class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        internal BindingCollection(XElement parent) : base(parent, "binding", "bindingInformation", e => new Binding(e)) { }

        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
        {
            return AddElement(bindingInformation, new XAttribute("protocol", "https"),
                new XAttribute("certificateHash", BitConverter.ToString(certificateHash).Replace("-", "")),
                new XAttribute("certificateStoreName", certificateStoreName));
        }
    }

    public class Binding : ConfigurationElement
    {
        internal Binding(XElement element) : base(element) { }

        public string Protocol { get { return Get("protocol"); } }
        public string BindingInformation { get { return Get("bindingInformation"); } }
    }

    public class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(XElement parent) : base(parent, "application", "path", e => new Application(e)) { }

        public Application Add(string path, string physicalPath)
        {
            Application application = AddElement(path);
            application.VirtualDirectories.Add("/", physicalPath);
            return application;
        }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element) { }

        public string ApplicationPoolName
        {
            get { return Get("applicationPool"); }
            set { Element.SetAttributeValue("applicationPool", value); }
        }
        public VirtualDirectoryCollection VirtualDirectories { get { return new VirtualDirectoryCollection(Element); } }
    }

    public class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(XElement parent) : base(parent, "virtualDirectory", "path", e => new VirtualDirectory(e)) { }

        public VirtualDirectory Add(string path, string physicalPath)
        {
            return AddElement(path, new XAttribute("physicalPath", physicalPath));
        }
    }

    public class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XElement element) : base(element) { }

        public string PhysicalPath
        {
            get { return Get("physicalPath"); }
            set { Element.SetAttributeValue("physicalPath", value); }
        }
    }

    public class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement parent) : base(parent, "add", "name", e => new ApplicationPool(e)) { }

        public ApplicationPool Add(string name)
        {
            return AddElement(name);
        }
    }

    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element) { }

        public string ManagedRuntimeVersion
        {
            get { return Get("managedRuntimeVersion"); }
            set { Element.SetAttributeValue("managedRuntimeVersion", value); }
        }
    }

    public class Configuration
    {
        readonly XElement mRoot;

        internal Configuration(XElement root)
        {
            mRoot = root;
        }

        public ConfigurationSection GetSection(string sectionPath)
        {
            return Section(mRoot, sectionPath);
        }

        /// <summary>
        /// A section for one site or application, kept under a location element of that path.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            // A missing location or section is created here and never throws, whereas the library
            // throws for a section that the IIS schema does not declare, such as WebDAV authoring
            // on a server without WebDAV.
            XElement location = mRoot.Elements("location").FirstOrDefault(l => (string)l.Attribute("path") == locationPath);
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath));
                mRoot.Add(location);
            }
            return Section(location, sectionPath);
        }

        static ConfigurationSection Section(XElement parent, string sectionPath)
        {
            foreach (string name in sectionPath.Split('/'))
                parent = ConfigurationElement.Child(parent, name);
            return new ConfigurationSection(parent);
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element) { }

        public OverrideMode OverrideMode
        {
            get { string mode = Get("overrideMode"); return mode == null ? OverrideMode.Inherit : (OverrideMode)Enum.Parse(typeof(OverrideMode), mode); }
            set { Element.SetAttributeValue("overrideMode", value.ToString()); }
        }
    }
}
