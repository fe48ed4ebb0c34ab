// Stand-in for the platform: the host's data that the other stand-ins read, in memory.
// The example fills it from its data file, the tests fill it in code.
using System;
using System.Collections.Generic;
using CaltaFen.ROL.DataAccess;
using CaltaFen.ROL.Definitions;
using CaltaFen.ROL.FmlCheck;
using com.jiuqi.dna.workflow.engine;

namespace Stubs
{
    public class HostStore
    {
        public static HostStore Data = new HostStore();

        public string UserID { get; set; }
        public string UserName { get; set; }
        public string UserUnit { get; set; }
        public bool CanUploadControl { get; set; } = true;
        public int MaxKeepCheckResultsInMem { get; set; } = 100;

        public List<TaskDefine> Tasks { get; set; } = new List<TaskDefine>();
        public List<FormDefine> Forms { get; set; } = new List<FormDefine>();
        public List<EntityViewDefine> EntityViews { get; set; } = new List<EntityViewDefine>();
        public List<int> PeriodTables { get; set; } = new List<int>();
        public List<UnitRow> Units { get; set; } = new List<UnitRow>();
        public List<FormulaSchemeDefine> Schemes { get; set; } = new List<FormulaSchemeDefine>();
        public List<AuditFormula> Formulas { get; set; } = new List<AuditFormula>();
        /// <summary>Task id → the periods locked for writing.</summary>
        public Dictionary<int, List<string>> LockedPeriods { get; set; } = new Dictionary<int, List<string>>();
        /// <summary>Task id → the upload deadline.</summary>
        public Dictionary<int, DateTime> Deadlines { get; set; } = new Dictionary<int, DateTime>();
        public List<int> TasksUploadInOrder { get; set; } = new List<int>();
        public List<CaltaFen.ROL.Workflow.Report.TaskConfig.TaskConfig> TaskConfigs { get; set; } = new List<CaltaFen.ROL.Workflow.Report.TaskConfig.TaskConfig>();
        public List<WorkItem> WorkItems { get; set; } = new List<WorkItem>();
        public List<CaltaFen.ROL.Workflow.Report.Comment.Comment> Comments { get; set; } = new List<CaltaFen.ROL.Workflow.Report.Comment.Comment>();
    }

    /// <summary>A unit of the units tree; root units have the parent "0".</summary>
    public class UnitRow : IDataRow
    {
        public string EntityKey { get; set; }
        public string Title { get; set; }
        public string Parent { get; set; } = "0";
    }

    /// <summary>An audit formula of a scheme on a form, with the units that fail it.</summary>
    public class AuditFormula
    {
        public int ID { get; set; }
        public int SchemeId { get; set; }
        public int FormId { get; set; }
        public string Text { get; set; }
        public List<string> FailingUnits { get; set; } = new List<string>();
    }
}
