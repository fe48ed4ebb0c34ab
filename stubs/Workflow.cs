// Stand-in for the platform's report workflow and to-do list: work items, task configs and
// workflow comments come from the host's data; running an action marks the group's items done.
using System;
using System.Collections.Generic;
using System.Linq;
using CaltaFen.Nep;
using CaltaFen.ROL.DataState;
using com.jiuqi.dna.workflow.engine;
using Stubs;

namespace com.jiuqi.dna.workflow.engine
{
    public class ProcessInstance
    {
    }

    /// <summary>A work item of a user at a workflow node, with the action ids it offers.</summary>
    public class WorkItem
    {
        public string UserName { get; set; }
        public string NodeTitle { get; set; }
        public string Title { get; set; }
        public List<int> Actions { get; set; } = new List<int>();
        public bool Done { get; set; }
    }
}

namespace com.jiuqi.dna.workflow.definition { }

namespace com.jiuqi.dna.workflow.service { }

namespace CaltaFen.ROL.Workflow.Report { }

namespace CaltaFen.ROL.Workflow.Report.Workflow
{
    public static class WorkflowConst
    {
        public const int ActionId_Upload = 1;
        public const int ActionId_Check = 2;
        public const int ActionId_Reject = 3;
        public const int ActionId_Submit = 4;
        public const int ActionId_RejectBy = 5;
    }

    public class WorkflowController
    {
        public IList<WorkItem> QueryActiveWorkItemsByUserName(string userName, out IList<KeyValuePair<ProcessInstance, IDictionary<string, string>>> filters)
        {
            var items = HostStore.Data.WorkItems.Where(w => w.UserName == userName && !w.Done).ToList();
            filters = items.Select(w => new KeyValuePair<ProcessInstance, IDictionary<string, string>>(new ProcessInstance(), new Dictionary<string, string>())).ToList();
            return items;
        }
    }

    /// <summary>The work items of one workflow node.</summary>
    public class WorkItemGroup
    {
        public Context Context { get; set; }
        public string NodeTitle { get; set; }
        public List<WorkItem> Items { get; } = new List<WorkItem>();
    }

    public class WorkItemGrouper
    {
        private readonly List<WorkItemGroup> groups = new List<WorkItemGroup>();

        public WorkItemGrouper(Context context)
        {
        }

        public void Add(IList<WorkItem> items, IList<KeyValuePair<ProcessInstance, IDictionary<string, string>>> filters)
        {
            foreach (var item in items)
            {
                var group = groups.FirstOrDefault(g => g.NodeTitle == item.NodeTitle);
                if (group == null)
                    groups.Add(group = new WorkItemGroup { NodeTitle = item.NodeTitle });
                group.Items.Add(item);
            }
        }

        public List<WorkItemGroup> GetAllGroups()
        {
            return groups;
        }
    }
}

namespace CaltaFen.ROL.Workflow.Report.WfForm
{
    using CaltaFen.ROL.Workflow.Report.Workflow;

    public class ActionData
    {
        public bool Usable { get; set; }
    }

    public class WorkItemsInfo
    {
        public WorkItemsInfo(WorkItemGroup group)
        {
            Group = group;
        }

        public WorkItemGroup Group { get; private set; }

        /// <summary>Null when no item of the group offers the action; usable when all of them do.</summary>
        public ActionData FindActionDataByActionId(int actionId)
        {
            if (!Group.Items.Any(i => i.Actions.Contains(actionId)))
                return null;
            return new ActionData { Usable = Group.Items.All(i => i.Actions.Contains(actionId)) };
        }
    }
}

namespace CaltaFen.ROL.Workflow.Report.Action
{
    using CaltaFen.ROL.Workflow.Report.WfForm;

    public class WorkflowAction
    {
        public int Id { get; set; }
    }

    public static class ActionManager
    {
        public static WorkflowAction FindById(int actionId)
        {
            return new WorkflowAction { Id = actionId };
        }
    }

    public class ActionBATRunner
    {
        private readonly WorkItemsInfo info;

        public ActionBATRunner(WorkflowAction action, WorkItemsInfo info, Context context)
        {
            this.info = info;
        }

        public string MultiComment { get; set; }

        public bool Run()
        {
            foreach (var item in info.Group.Items)
                item.Done = true;
            return true;
        }
    }
}

namespace CaltaFen.ROL.Workflow.Report.ToDo
{
    public class WorkFlowToDoItem
    {
        public string NodeTitle { get; set; }
        public string Title { get; set; }
    }
}

namespace CaltaFen.ROL.BLL.ToDo
{
    using CaltaFen.ROL.Workflow.Report.ToDo;
    using CaltaFen.ROL.Workflow.Report.Workflow;

    public class ToDoItemIntegration
    {
        public static readonly ToDoItemIntegration Default = new ToDoItemIntegration();

        public void GetAllToDoSource(List<ToDoSource> sources)
        {
            sources.Add(new ToDoSource());
        }
    }

    /// <summary>The to-do items of the workflow: the user's active work items.</summary>
    public class ToDoSource
    {
        public void GetAllToDoItems(Context context, List<WorkFlowToDoItem> items)
        {
            IList<KeyValuePair<ProcessInstance, IDictionary<string, string>>> filters;
            foreach (var item in new WorkflowController().QueryActiveWorkItemsByUserName(Context.GetRolContext(context).UserName, out filters))
                items.Add(new WorkFlowToDoItem { NodeTitle = item.NodeTitle, Title = item.Title });
        }
    }
}

namespace CaltaFen.ROL.BLL.Workflow.Checker { }

namespace CaltaFen.ROL.Workflow.Report.Comment
{
    public class Comment
    {
        public int ActionId { get; set; }
        public int TaskId { get; set; }
        public string Period { get; set; }
        public string DataAreaCode { get; set; }
        public string EntityKey { get; set; }
        public string GroupId { get; set; }
        public List<int> Comment_FormIds { get; set; } = new List<int>();
        public string Comment_Content { get; set; }
    }

    public class CommentDAO
    {
        public List<Comment> QueryByContent(int actionId, int taskId, string period, string dataAreaCode, string entityKey)
        {
            return HostStore.Data.Comments.Where(c => c.ActionId == actionId && c.TaskId == taskId && c.Period == period
                && c.DataAreaCode == dataAreaCode && c.EntityKey == entityKey).ToList();
        }
    }
}

namespace CaltaFen.ROL.Workflow.Report.TaskConfig
{
    public class TaskConfig
    {
        public int TaskId { get; set; }
        public string EntityKey { get; set; }
        public string Period { get; set; }
    }

    public class TaskConfigController
    {
        public TaskConfigController(Context context)
        {
        }

        public TaskConfig QueryConfigByTaskIdAndUnit(int taskId, string entityKey, string period)
        {
            return HostStore.Data.TaskConfigs.FirstOrDefault(c => c.TaskId == taskId && c.EntityKey == entityKey && c.Period == period);
        }
    }
}

namespace CaltaFen.ROL.Workflow.Report.Common
{
    using CaltaFen.ROL.Workflow.Report.Workflow;

    public static class Utils
    {
        public static int TranslateRolDataStateToActionId(RolDataState state)
        {
            switch (state)
            {
                case RolDataState.Uploaded:
                    return WorkflowConst.ActionId_Upload;
                case RolDataState.Confirmed:
                    return WorkflowConst.ActionId_Check;
                case RolDataState.Rejected:
                case RolDataState.PartRejected:
                    return WorkflowConst.ActionId_Reject;
                default:
                    return 0;
            }
        }
    }
}
