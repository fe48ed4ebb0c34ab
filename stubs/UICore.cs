// Stand-in for the platform's UI core: the model base, its provider and the domain that holds
// the models of one page. The portal (here the example host) creates them.
using System;
using System.Collections.Generic;
using CaltaFen.Nep;

namespace CaltaFen.ROL.UI.Core
{
    /// <summary>What the client posts to a model and what the model gives back.</summary>
    public interface IProvider
    {
        object this[string key] { get; set; }
    }

    public class Model
    {
        public IProvider Provider { get; set; }
        public Domain Domain { get; set; }
        public Context Context { get; set; }
        public bool IsPostBack { get; set; }

        public RolContext ROLContext
        {
            get { return Context.GetRolContext(Context); }
        }

        public virtual void Action(string name)
        {
        }

        public virtual void Load()
        {
        }

        public void SendMessage(string name, object message)
        {
            Domain.Messages.Add(new KeyValuePair<string, object>(name, message));
        }

        public T Origin<T>()
        {
            return (T)(object)this;
        }
    }

    /// <summary>The models of one page under their page names, their user data and messages.</summary>
    public class Domain
    {
        private readonly Dictionary<string, Model> models = new Dictionary<string, Model>();
        private readonly Dictionary<string, object> userData = new Dictionary<string, object>();

        public List<KeyValuePair<string, object>> Messages { get; } = new List<KeyValuePair<string, object>>();

        public void AddModel(string name, Model model)
        {
            model.Domain = this;
            models[name] = model;
        }

        public Model FindModel(string name)
        {
            return models[name];
        }

        public void SetUserData(string key, object value)
        {
            userData[key] = value;
        }

        public object GetUserData(string key)
        {
            object value;
            userData.TryGetValue(key, out value);
            return value;
        }
    }
}

namespace CaltaFen.ROL.UI.Controls
{
    using CaltaFen.ROL.UI.Core;

    [Serializable]
    public class WebTableItem
    {
        public string Gid { get; set; }
    }

    public class WebTableKey
    {
        public string Gid { get; set; }
    }

    public class ToolItem
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Style { get; set; }
        public string Target { get; set; }
        public string ImageCssClass { get; set; }
        public string Group { get; set; }
        public string Order { get; set; }
        public bool CanClick { get; set; }
        public int Width { get; set; }
    }

    /// <summary>
    /// A toolbar model: its items go to Provider["Items"], their data to Provider["ItemData"] and
    /// their visibility to Provider["ItemVisible"]; Command runs the item posted in Provider["Command"].
    /// </summary>
    public class WebToolbar : Model
    {
        private readonly List<ToolItem> items = new List<ToolItem>();
        private readonly Dictionary<string, System.Action<string>> handlers = new Dictionary<string, System.Action<string>>();
        private readonly Dictionary<string, object> itemData = new Dictionary<string, object>();
        private readonly Dictionary<string, bool> itemVisible = new Dictionary<string, bool>();

        public void AddItem(ToolItem item, System.Action<string> handler)
        {
            items.RemoveAll(i => i.Name == item.Name);
            items.Add(item);
            handlers[item.Name] = handler;
        }

        public void Command()
        {
            string name = (string)Provider["Command"];
            if (handlers[name] != null)
                handlers[name](name);
        }

        public void Update()
        {
            Provider["Items"] = items.ToArray();
        }

        public void SetItemData(string name, object value)
        {
            itemData[name] = value;
            Provider["ItemData"] = new Dictionary<string, object>(itemData);
        }

        public void SetVisable(string name, bool visible)
        {
            itemVisible[name] = visible;
            Provider["ItemVisible"] = new Dictionary<string, bool>(itemVisible);
        }
    }
}

namespace CaltaFen.ROL.UI.Controls.New { }
