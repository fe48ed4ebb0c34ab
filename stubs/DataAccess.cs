// Stand-in for the platform's data access and entity tree: the units tree, the period entity
// tables and the formula schemes come from the host's data.
using System;
using System.Collections.Generic;
using System.Linq;
using CaltaFen.Nep;
using CaltaFen.ROL.Definitions;
using Stubs;

namespace CaltaFen.ROL.DataAccess
{
    public interface IDataRow
    {
        string Title { get; }
        string EntityKey { get; }
    }

    public interface IEntityTable
    {
        IList<IDataRow> GetChildRows(string key);
        IDataRow FindByEntityKey(string key);
    }

    public interface IEntityQuery
    {
        IEntityTable ExecuteReader(RolContext context);
    }

    public class FormulaSchemeDefine
    {
        public int ID { get; set; }
        public int TaskId { get; set; }
        public bool AutoExecute { get; set; }
    }

    public class DefaultDataAccessProvider
    {
        public DefaultDataAccessProvider(RolContext context)
        {
        }

        public static DefaultDataAccessProvider NewRunTimeViewCtlWithAuthority(Context context)
        {
            return new DefaultDataAccessProvider(Context.GetRolContext(context));
        }

        public DefaultDataAccessProvider NewSimpleAccess()
        {
            return this;
        }

        public bool IsPeriodEntity(int tableId)
        {
            return HostStore.Data.PeriodTables.Contains(tableId);
        }

        public List<FormulaSchemeDefine> GetAllFormulaSchemeDefines(int taskId)
        {
            return HostStore.Data.Schemes.Where(s => s.TaskId == taskId).ToList();
        }
    }

    /// <summary>The units tree of the host's data.</summary>
    internal class UnitsTable : IEntityTable, IEntityQuery
    {
        public IEntityTable ExecuteReader(RolContext context)
        {
            return this;
        }

        public IList<IDataRow> GetChildRows(string key)
        {
            return HostStore.Data.Units.Where(u => u.Parent == key).Cast<IDataRow>().ToList();
        }

        public IDataRow FindByEntityKey(string key)
        {
            return HostStore.Data.Units.FirstOrDefault(u => u.EntityKey == key);
        }
    }
}

namespace CaltaFen.ROL.UI.EntityTree
{
    using CaltaFen.ROL.DataAccess;

    public static class EntityUtil
    {
        public static EntityViewDefine GetEntityViewDefine(int viewId)
        {
            return DataDefinitionsManagerFactory.NewInstance().QueryEntityView(viewId);
        }

        public static IEntityQuery NewEntityQuery(RolContext context, EntityViewDefine view, DateTime versionDate)
        {
            return new UnitsTable();
        }
    }

    /// <summary>Holds the task information that the entity-tree model keeps in Provider["TaskInfo"].</summary>
    public class DataInputEntityTreeModel
    {
        public class TaskInfo
        {
            public int TaskId { get; set; }
            public string PeriodKeyData { get; set; }
            public int PeriodViewId { get; set; }
            public string DataAreaCode { get; set; }
        }
    }
}

namespace CaltaFen.ROL.UI.EntityTree.New
{
    /// <summary>The portal's entity-tree model: Provider["TaskInfo"] and Provider["CurrentEntity"].</summary>
    public class DataInputEntityTreeModel : CaltaFen.ROL.UI.Core.Model
    {
    }

    public class EntityData
    {
        public string EntityId { get; set; }
    }
}

namespace CaltaFen.ROL.UI.Task { }
