// Stand-in for the platform's definitions: tasks, forms, entity views and data options, read from
// the host's data.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;

namespace CaltaFen.ROL.Definitions
{
    [Flags]
    public enum TaskRunOptions
    {
        None = 0,
        EnterByTreeNode = 1,
        EnterByCatalog = 2,
        CanOnlyDestinedEntity = 4,
        DisableSec7 = 8,
        OnlyFillSelf = 16,
        FillMerge = 32
    }

    public class TaskDefine
    {
        public int ID { get; set; }
        public string Title { get; set; }
        public TaskRunOptions RunOptions { get; set; }
        public List<int> MasterEntitiesID { get; set; } = new List<int>();
    }

    public class FormDefine
    {
        public int ID { get; set; }
        public string Title { get; set; }
    }

    public class EntityViewDefine
    {
        public int ID { get; set; }
        public int TableID { get; set; }
    }

    public class TableDefine
    {
        public static DateTime DateVersionForAll = DateTime.MaxValue;
    }

    public class DataOptions
    {
        public static int MaxKeepCheckResultsInMem
        {
            get { return HostStore.Data.MaxKeepCheckResultsInMem; }
        }

        public DataOptions(int taskId)
        {
            UploadInOrder = HostStore.Data.TasksUploadInOrder.Contains(taskId);
            DateTime deadline;
            if (HostStore.Data.Deadlines.TryGetValue(taskId, out deadline))
                UploadDeadline = deadline;
        }

        public bool UploadInOrder { get; private set; }

        /// <summary>The task's upload deadline; null when it has none.</summary>
        public DateTime? UploadDeadline { get; private set; }
    }

    public interface IRunTimeViewController
    {
        FormDefine QueryFormById(int formId);
        TaskDefine QueryTaskDefine(int taskId);
        bool IsCurrentPeriodCanWrite(int taskId, string period);
    }

    public class ViewDefinitionsManagerFactory : IRunTimeViewController
    {
        public static ViewDefinitionsManagerFactory NewInstance()
        {
            return new ViewDefinitionsManagerFactory();
        }

        public IRunTimeViewController GetRuntimeViewController()
        {
            return this;
        }

        public FormDefine QueryFormById(int formId)
        {
            return HostStore.Data.Forms.FirstOrDefault(f => f.ID == formId);
        }

        public TaskDefine QueryTaskDefine(int taskId)
        {
            return HostStore.Data.Tasks.FirstOrDefault(t => t.ID == taskId);
        }

        public bool IsCurrentPeriodCanWrite(int taskId, string period)
        {
            List<string> locked;
            return !(HostStore.Data.LockedPeriods.TryGetValue(taskId, out locked) && locked.Contains(period));
        }
    }

    public class DataDefinitionsManagerFactory
    {
        public static DataDefinitionsManagerFactory NewInstance()
        {
            return new DataDefinitionsManagerFactory();
        }

        public DataDefinitionsManagerFactory GetEntityViewRuntimeController()
        {
            return this;
        }

        public EntityViewDefine QueryEntityView(int viewId)
        {
            return HostStore.Data.EntityViews.FirstOrDefault(v => v.ID == viewId);
        }
    }
}
