// Stand-in for the platform's audit: it evaluates no expressions. The host's data lists each audit
// formula with the units that fail it; a formula of the checked schemes that fails for the unit is
// one error.
using System;
using System.Collections.Generic;
using System.Linq;
using CaltaFen.Nep;
using CaltaFen.ROL.Definitions;
using Stubs;

namespace CaltaFen.ROL.FmlCheck
{
    public enum CheckState
    {
        NotCheck,
        Accepted,
        WrongAccept
    }
}

namespace CaltaFen.ROL.FmlCheck.CheckBusiness
{
    public interface ICheckForms
    {
    }

    public interface IFormulaErrorInfo
    {
        string FormulaText { get; }
    }

    public class TooManyError : Exception
    {
    }

    public class CheckForms : ICheckForms
    {
    }

    public class CheckEntity
    {
        public string EntityKey;
    }

    public class FormulaErrorInfo : IFormulaErrorInfo
    {
        public string FormulaText { get; set; }
    }

    public class FormErrorInfo
    {
        public Dictionary<int, IFormulaErrorInfo> FormulaErrorInfo = new Dictionary<int, IFormulaErrorInfo>();
    }

    public class EntityErrorInfo
    {
        public Dictionary<int, FormErrorInfo> FormErrorInfo = new Dictionary<int, FormErrorInfo>();
    }

    public class EntityErrorManager
    {
        public Dictionary<string, EntityErrorInfo> EntityErrorInfo = new Dictionary<string, EntityErrorInfo>();
    }

    public class CheckResultInfo
    {
        public EntityErrorManager EntityErrorManager = new EntityErrorManager();
    }

    public class CheckErrorProcesser
    {
        private readonly CheckResultInfo result = new CheckResultInfo();

        public int ErrorCount { get; private set; }

        public CheckResultInfo ReturnResultInfo()
        {
            return result;
        }

        internal void Add(string entityKey, AuditFormula formula)
        {
            EntityErrorInfo entity;
            if (!result.EntityErrorManager.EntityErrorInfo.TryGetValue(entityKey, out entity))
                result.EntityErrorManager.EntityErrorInfo[entityKey] = entity = new EntityErrorInfo();
            FormErrorInfo form;
            if (!entity.FormErrorInfo.TryGetValue(formula.FormId, out form))
                entity.FormErrorInfo[formula.FormId] = form = new FormErrorInfo();
            form.FormulaErrorInfo[formula.ID] = new FormulaErrorInfo { FormulaText = formula.Text };
            ErrorCount++;
        }
    }

    public class SyncCheck
    {
        private readonly List<int> schemeIds;

        internal SyncCheck(List<int> schemeIds)
        {
            this.schemeIds = schemeIds;
        }

        public void Excute(Context context, CheckEntity entity, CheckErrorProcesser processer, out bool expressExecuted)
        {
            var formulas = HostStore.Data.Formulas.Where(f => schemeIds.Contains(f.SchemeId)).ToList();
            expressExecuted = formulas.Count > 0;
            foreach (var formula in formulas.Where(f => f.FailingUnits.Contains(entity.EntityKey)))
            {
                if (processer.ErrorCount >= DataOptions.MaxKeepCheckResultsInMem)
                    throw new TooManyError();
                processer.Add(entity.EntityKey, formula);
            }
        }
    }

    public static class CheckFactory
    {
        public static CheckEntity NewCheckEntity(Context context, int taskId, string period, string dataAreaCode, string entityKey)
        {
            return new CheckEntity { EntityKey = entityKey };
        }

        public static ICheckForms NewCheckForms()
        {
            return new CheckForms();
        }

        public static SyncCheck NewSyncCheck(int taskId, string period, string dataAreaCode, ICheckForms forms, List<int> schemeIds, string title, int promptType)
        {
            return new SyncCheck(schemeIds);
        }

        public static CheckErrorProcesser NewCheckErrorProcesser(SyncCheck check)
        {
            return new CheckErrorProcesser();
        }
    }
}
