// Stand-in for the platform's upload plug-in services, static names and period parsing. The
// uploaded tasks are read from the own upload manager, the units tree and the user's unit from the
// host's data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CaltaFen.Nep;
using CaltaFen.ROL.DataState;
using CaltaFen.ROL.Definitions;
using Stubs;

namespace CaltaFen.ROL.StaticNames
{
    public static class StaticName
    {
        public const string Upload = "上报";
        public const string Confirm = "确认";
        public const string Return = "退回";
    }
}

namespace com.miletra.period
{
    /// <summary>A period key of the form yyyyMM.</summary>
    public class PeriodWrapper
    {
        private readonly DateTime month;

        public PeriodWrapper(string period)
        {
            month = DateTime.ParseExact(period, "yyyyMM", CultureInfo.InvariantCulture);
        }

        public DateTime GetLastestDate()
        {
            return month.AddMonths(1).AddDays(-1);
        }
    }
}

namespace CaltaFen.ROL.Portal.Modules.DataInput.FmlPlugin.DataUploadPlugin
{
    [Serializable]
    public class CommonWebTableItem
    {
        public string Gid { get; set; }
        public string Title { get; set; }
        public string Code { get; set; }
        public string Comment { get; set; }
    }

    public class UploadPluginManager
    {
        public static UploadPluginManager NewInstance(RolContext context)
        {
            return new UploadPluginManager();
        }

        public bool CanUploadControl
        {
            get { return HostStore.Data.CanUploadControl; }
        }

        public IList<TaskDefine> GetAllTaskDefines()
        {
            return HostStore.Data.Tasks;
        }

        /// <summary>The tasks whose state for the unit is uploaded or confirmed.</summary>
        public IList<TaskDefine> GetAllUploadedTasks(int taskId, string period, string dataAreaCode, string entityKey, ref bool isChildEntity)
        {
            isChildEntity = IsChildEntity(taskId, period, dataAreaCode, entityKey) == 2;
            return HostStore.Data.Tasks.Where(t =>
            {
                var state = DataUploadManager.Instance.GetCurrentState(t.ID, period, dataAreaCode, entityKey);
                return state == RolDataState.Uploaded || state == RolDataState.Confirmed;
            }).ToList();
        }

        /// <summary>1: the user's own unit; 2: a unit below one of its direct children; else 0.</summary>
        public int IsChildEntity(int taskId, string period, string dataAreaCode, string entityKey)
        {
            if (entityKey == HostStore.Data.UserUnit)
                return 1;
            int depth = 0;
            var unit = HostStore.Data.Units.FirstOrDefault(u => u.EntityKey == entityKey);
            while (unit != null)
            {
                depth++;
                if (unit.Parent == HostStore.Data.UserUnit)
                    return depth >= 2 ? 2 : 0;
                unit = HostStore.Data.Units.FirstOrDefault(u => u.EntityKey == unit.Parent);
            }
            return 0;
        }
    }

    /// <summary>The tasks chosen for a return, kept between the plug-in's requests.</summary>
    public class RejectCommentCache
    {
        private IList<CommonWebTableItem> selectedChildTask;
        private IList<CommonWebTableItem> selectedParentTask;

        public bool IsParent { get; set; }

        public void SetSelectedChildTask(IList<CommonWebTableItem> items)
        {
            selectedChildTask = items;
        }

        public void SetSelectedParentTask(IList<CommonWebTableItem> items)
        {
            selectedParentTask = items;
        }
    }

    public static class ParamCacheManager
    {
        private static readonly RejectCommentCache cache = new RejectCommentCache();

        public static RejectCommentCache GetCacheController()
        {
            return cache;
        }
    }
}
