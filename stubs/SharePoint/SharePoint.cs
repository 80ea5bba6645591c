// Stand-in for SharePoint, the host program: only the members this project calls; lists live in memory.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        private static readonly List<string> UserNames = new List<string>();

        public static SPContext Current => new SPContext();

        public SPWeb Web
        {
            get
            {
                HttpRequest request = HttpContext.Current.Request;
                string name = HttpContext.Current.User?.Identity.Name ?? "";
                // The ID here is the order in which a name is first seen, counted from 1, and
                // every anonymous visitor shares the empty name and so one ID; SharePoint instead
                // takes the ID from the site's user information list.
                if (!UserNames.Contains(name))
                {
                    UserNames.Add(name);
                }

                return new SPWeb(request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/'))
                {
                    CurrentUser = new SPUser { ID = UserNames.IndexOf(name) + 1 }
                };
            }
        }
    }

    public class SPUser
    {
        public int ID { get; set; }
    }

    public class SPSite : IDisposable
    {
        private readonly string _url;

        public SPSite(string url)
        {
            _url = url;
        }

        public SPWeb RootWeb => new SPWeb(_url);

        public SPWeb OpenWeb() => new SPWeb(_url);

        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        private static readonly Dictionary<string, SPList> Lists = new Dictionary<string, SPList>();

        public SPWeb(string url)
        {
            Url = url;
        }

        public string Url { get; }

        public SPUser CurrentUser { get; set; }

        public bool AllowUnsafeUpdates { get; set; }

        public SPList GetList(string url)
        {
            // A list that does not exist is created here on first request, and lists are shared by
            // all webs with the same URL; SharePoint throws for a missing list.
            if (!Lists.TryGetValue(url, out SPList list))
            {
                Lists[url] = list = new SPList();
            }

            return list;
        }

        public void Dispose()
        {
        }
    }

    public class SPList
    {
        internal readonly List<SPListItem> AllItems = new List<SPListItem>();

        public SPListItemCollection Items => new SPListItemCollection(AllItems.ToList());

        public SPListItem AddItem() => new SPListItem(this);

        public SPListItemCollection GetItems(SPQuery query)
        {
            // Only a single text Eq condition is understood; any other CAML leaves the groups
            // empty and matches no item, unlike SharePoint.
            Match eq = Regex.Match(query.Query, "<Where><Eq><FieldRef Name='(.*)'/><Value Type='Text'>(.*)</Value></Eq></Where>");
            return new SPListItemCollection(AllItems.Where(item => item[eq.Groups[1].Value]?.ToString() == eq.Groups[2].Value).ToList());
        }
    }

    public class SPListItem
    {
        private readonly SPList _list;
        private readonly Dictionary<string, object> _fields = new Dictionary<string, object>();

        public SPListItem(SPList list)
        {
            _list = list;
        }

        public object this[string field]
        {
            get => _fields.TryGetValue(field, out object value) ? value : null;
            set => _fields[field] = value;
        }

        public void Update()
        {
            if (!_list.AllItems.Contains(this))
            {
                _list.AllItems.Add(this);
            }
        }

        public void Delete() => _list.AllItems.Remove(this);
    }

    public class SPListItemCollection
    {
        private readonly List<SPListItem> _items;

        public SPListItemCollection(List<SPListItem> items)
        {
            _items = items;
        }

        public int Count => _items.Count;

        public SPListItem this[int index] => _items[index];
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public class SPFeature
    {
        public object Parent { get; set; }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPWebApplication
    {
        internal static readonly HashSet<SPWebApplication> Updated = new HashSet<SPWebApplication>();

        internal List<SPWebConfigModification> Persisted = new List<SPWebConfigModification>();

        public Collection<SPWebConfigModification> WebConfigModifications { get; } = new Collection<SPWebConfigModification>();

        // What web.config holds: the modifications persisted by Update when ApplyWebConfigModifications last ran.
        public List<SPWebConfigModification> AppliedWebConfigModifications { get; internal set; } = new List<SPWebConfigModification>();

        public void Update()
        {
            Persisted = new List<SPWebConfigModification>(WebConfigModifications);
            Updated.Add(this);
        }
    }

    public class SPWebConfigModification
    {
        public SPWebConfigModification(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public enum SPWebConfigModificationType
        {
            EnsureAttribute
        }

        public string Name { get; }

        public string Path { get; }

        public string Value { get; set; }

        public string Owner { get; set; }

        public uint Sequence { get; set; }

        public SPWebConfigModificationType Type { get; set; }
    }

    public class SPFarm
    {
        public static SPFarm Local { get; } = new SPFarm();

        public SPServiceCollection Services { get; } = new SPServiceCollection();
    }

    public class SPServiceCollection
    {
        public T GetValue<T>() where T : new() => new T();
    }

    public class SPWebService
    {
        public void ApplyWebConfigModifications()
        {
            foreach (SPWebApplication webapp in SPWebApplication.Updated)
            {
                webapp.AppliedWebConfigModifications = new List<SPWebConfigModification>(webapp.Persisted);
            }
        }
    }
}
