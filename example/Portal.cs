/*
 * Drives the data-upload page models from script lines. The constructor registers each model in
 * one Domain under its page name, with its own dictionary-backed provider. Run splits a line into
 * page, action and key=value pairs and turns each value into the type the models read. Request
 * writes those values into the page's provider, runs Load or the named action, and compares a JSON
 * snapshot of every provider from before the call with the values after it, so changes made in
 * place to the same object are caught too. It returns the changes, keyed page.key, with the
 * messages the domain gained during the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using CaltaFen.Nep;
using CaltaFen.ROL.CS.DataState.CSModel;
using CaltaFen.ROL.DataState;
using CaltaFen.ROL.DataState.CSModel;
using CaltaFen.ROL.DataState.DataContext;
using CaltaFen.ROL.Portal.Modules.DataInput.FmlPlugin.DataUploadPlugin;
using CaltaFen.ROL.UI.Controls;
using CaltaFen.ROL.UI.Core;
using CaltaFen.ROL.UI.EntityTree.New;
using Stubs;
using TaskInfo = CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo;

namespace Example
{
    /// <summary>
    /// Does the portal's part: registers the models of the data-upload page in one domain, fills
    /// their providers with what a request posts, calls Load or Action and tells what changed.
    /// </summary>
    public class Portal
    {
        /// <summary>
        /// Used both for the change snapshot and for the output. Public fields are serialized,
        /// nulls are dropped and enums are written by name, so two values count as equal exactly
        /// when these settings render them the same.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            WriteIndented = true,
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() }
        };

        public readonly Domain Domain = new Domain();
        /// <summary>
        /// Maps each page name to its provider. Request walks every entry, so a change on any page
        /// is reported, not only on the requested one.
        /// </summary>
        private readonly Dictionary<string, PageProvider> providers = new Dictionary<string, PageProvider>();

        public Portal()
        {
            Register("ModelNDataInputEntityTree", new DataInputEntityTreeModel());
            Register("ModelNDataUploadTab", new ModelTDataUploadTab());
            Register("ModelNDataUploadToolBar", new ModelTDataUploadToolBar());
            Register("ModelTDataUploadComment", new ModelTDataUploadComment());
            Register("ModelTCheckRejectForms", new ModelTCheckRejectForms());
            Register("ModelTUploadPluginRejectComment", new ModelTUploadPluginRejectComment());
        }

        /// <summary>Loads the host's data into the stand-ins' store.</summary>
        public static void LoadHostData(string path)
        {
            HostStore.Data = JsonSerializer.Deserialize<HostStore>(File.ReadAllText(path), Json);
        }

        /// <summary>
        /// Links the model, its provider and a fresh Context under one page name. Dictionary.Add
        /// throws if the same page is registered twice.
        /// </summary>
        private void Register(string page, Model model)
        {
            var provider = new PageProvider();
            providers.Add(page, provider);
            model.Provider = provider;
            model.Context = new Context();
            Domain.AddModel(page, model);
        }

        /// <summary>Runs a script line: page name, action, then key=value pairs.</summary>
        public string Run(string line)
        {
            // Any run of spaces or tabs separates words, so a value cannot contain a blank.
            // words[0] is the page and words[1] the action.
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            Model model = Domain.FindModel(words[0]);
            var values = new Dictionary<string, object>();
            foreach (string word in words.Skip(2))
            {
                // Only the first '=' splits the pair, so "a=b=c" sets a to "b=c". A word without
                // '=' gives -1 here, and Substring then throws.
                int equals = word.IndexOf('=');
                string key = word.Substring(0, equals);
                values[key] = Parse(model, key, word.Substring(equals + 1));
            }
            return JsonSerializer.Serialize(Request(words[0], words[1], values), Json);
        }

        /// <summary>
        /// Posts the values to the page's model and runs the action (Load: the model's Load, after
        /// which its requests are postbacks). Gives the provider values that changed, by page, and
        /// the messages sent to the domain.
        /// </summary>
        private Dictionary<string, object> Request(string page, string action, IDictionary<string, object> values)
        {
            Model model = Domain.FindModel(page);
            // Taken before the posted values are written, so the request's own values show as
            // changed when they differ from what the provider held.
            Dictionary<string, string> before = Snapshot();
            // Messages are only appended, so everything past this count was sent during this
            // request.
            int messageCount = Domain.Messages.Count;
            foreach (var value in values)
                model.Provider[value.Key] = value.Value;
            if (action == "Load")
            {
                model.Load();
                // Set after Load so that the model treats its later requests as postbacks.
                model.IsPostBack = true;
            }
            else
                model.Action(action);

            var changed = new Dictionary<string, object>();
            foreach (var provider in providers)
                foreach (var value in provider.Value.Values)
                {
                    string key = provider.Key + "." + value.Key;
                    string old;
                    // A key missing from the snapshot is new in this call. Otherwise a value is
                    // changed when its JSON differs from the stored text.
                    if (!before.TryGetValue(key, out old) || old != JsonSerializer.Serialize(value.Value, Json))
                        changed[key] = value.Value;
                }
            var result = new Dictionary<string, object> { { "changed", changed } };
            var messages = Domain.Messages.Skip(messageCount).ToList();
            if (messages.Count > 0)
                result.Add("messages", messages.Select(m => new Dictionary<string, object> { { m.Key, m.Value } }).ToList());
            return result;
        }

        private Dictionary<string, string> Snapshot()
        {
            var snapshot = new Dictionary<string, string>();
            foreach (var provider in providers)
                foreach (var value in provider.Value.Values)
                    snapshot[provider.Key + "." + value.Key] = JsonSerializer.Serialize(value.Value, Json);
            return snapshot;
        }

        /// <summary>
        /// Known keys get the type the models read them as. Any other value becomes an int if it
        /// parses as one, else a bool, else stays text: "12" gives 12 and "True" gives true.
        /// </summary>
        private static object Parse(Model model, string key, string text)
        {
            switch (key)
            {
                case "SelectedKeys":
                    return Split(text).Select(gid => new WebTableKey { Gid = gid }).ToList();
                case "FormList":
                    return Split(text).Select(int.Parse).ToList();
                case "TaskItem":
                    // TaskItem picks among the items the provider already offers. Each entry is a
                    // code, optionally followed by ':' and a comment, so "A:ok,B" picks A with
                    // comment "ok" and B with an empty one. First throws for a code that is not
                    // offered.
                    var offered = (IList<CommonWebTableItem>)model.Provider["TaskItem"];
                    var chosen = new List<CommonWebTableItem>();
                    foreach (string pair in Split(text))
                    {
                        string[] codeAndComment = pair.Split(new[] { ':' }, 2);
                        CommonWebTableItem item = offered.First(i => i.Code == codeAndComment[0]);
                        item.Comment = codeAndComment.Length > 1 ? codeAndComment[1] : string.Empty;
                        chosen.Add(item);
                    }
                    return chosen;
                case "State":
                    return Enum.Parse(typeof(RolDataState), text);
                case "NowCommentState":
                    return Enum.Parse(typeof(CommantState), text);
                case "TaskInfo":
                    string[] parts = Split(text);
                    // Four comma-separated parts in order: task id, period key, period view id and
                    // data area code, e.g. "7,P1,3,D". The two ids must parse as integers.
                    return new TaskInfo { TaskId = int.Parse(parts[0]), PeriodKeyData = parts[1], PeriodViewId = int.Parse(parts[2]), DataAreaCode = parts[3] };
                case "CurrentEntity":
                    return new EntityData { EntityId = text };
            }
            int number;
            bool flag;
            if (int.TryParse(text, out number))
                return number;
            if (bool.TryParse(text, out flag))
                return flag;
            return text;
        }

        private static string[] Split(string text)
        {
            return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>A model's provider: null for a key never set.</summary>
        private class PageProvider : IProvider
        {
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

            public object this[string key]
            {
                get
                {
                    object value;
                    // TryGetValue leaves value null for a missing key, which is what models see
                    // for a key never set.
                    Values.TryGetValue(key, out value);
                    return value;
                }
                set { Values[key] = value; }
            }
        }
    }
}
