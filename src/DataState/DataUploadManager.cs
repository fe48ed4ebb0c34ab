/*
 * Tracks each unit's upload state in an in-memory dictionary keyed by task, period, data area and
 * unit key, shared through the static Instance. Upload, confirm and reject all go through Operate.
 * Operate applies a per-unit rule that checks and changes the state, then stores the comment and a
 * history record for every unit the rule accepted. Reads go through Find without creating entries,
 * so an untouched unit reads as a fresh NotUpload record. The statistics methods take units and
 * titles from the task's units tree, walked in tree order by Scope, and join them with the stored
 * records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CaltaFen.Nep;
using CaltaFen.ROL.DataAccess;
using CaltaFen.ROL.DataState.DataContext;
using CaltaFen.ROL.DataState.Type;
using CaltaFen.ROL.DataState.UploadFlowJudger;
using CaltaFen.ROL.Definitions;
using CaltaFen.ROL.FmlCheck;
using CaltaFen.ROL.FmlCheck.CheckBusiness;
using CaltaFen.ROL.StaticNames;
using CaltaFen.ROL.UI.EntityTree;
using CaltaFen.ROL.Workflow.Report.TaskConfig;

namespace CaltaFen.ROL.DataState
{
    /// <summary>
    /// Keeps the upload state of each unit per task, period and data area in memory, and uploads,
    /// confirms and returns units. Units and their titles come from the units tree of the task's
    /// first master entity view; a unit never touched is NotUpload.
    /// </summary>
    public class DataUploadManager
    {
        /// <summary>
        /// All upload state lives in this one instance's dictionary, so every caller sees the same
        /// units.
        /// </summary>
        public static readonly DataUploadManager Instance = new DataUploadManager();

        /// <summary>
        /// Key order is task id, period, data area code and unit key. The same unit in another
        /// period or data area has its own record.
        /// </summary>
        private readonly Dictionary<Tuple<int, string, string, string>, UnitData> units = new Dictionary<Tuple<int, string, string, string>, UnitData>();

        /// <summary>
        /// One unit's record for one key. It starts NotUpload and NotCheck, with zero counts and an
        /// empty comment.
        /// </summary>
        private class UnitData
        {
            public RolDataState State = RolDataState.NotUpload;
            public int UploadTimes;
            public int ConfirmTimes;
            public int RejectTimes;
            public DateTime FirstUploadTime;
            public DateTime LastUploadTime;
            public CheckState CheckState = CheckState.NotCheck;
            public string Comment = string.Empty;
            /// <summary>
            /// RejectedForms holds the forms returned now and shrinks as they are uploaded again.
            /// RejectCounts only grows, counting every return per form id, and because it is sorted
            /// it yields forms in ascending id order.
            /// </summary>
            public List<int> RejectedForms = new List<int>();
            public SortedDictionary<int, int> RejectCounts = new SortedDictionary<int, int>();
            // Keyed by the state the operation leads to: Uploaded, Confirmed or Rejected.
            public Dictionary<RolDataState, List<OperateHistoryRecord>> History = new Dictionary<RolDataState, List<OperateHistoryRecord>>();
        }

        #region 上报、确认、退回

        public string[] UploadBatch(Context context, int taskId, string period, string dataAreaCode, List<string> entityKeys, string comment, bool inTransaction)
        {
            return UploadBatch(context, taskId, null, period, dataAreaCode, entityKeys, comment);
        }

        /// <summary>Uploads the forms: their returns are cleared, and the unit stays partly returned while other returned forms remain.</summary>
        public string[] UploadBatch(Context context, int taskId, List<int> formIds, string period, string dataAreaCode, List<string> entityKeys, string comment)
        {
            // The units table and the upload-in-order option are read once per batch, before any
            // unit changes.
            IEntityTable table = UnitsTable(context, taskId);
            bool inOrder = new DataOptions(taskId).UploadInOrder;
            return Operate(taskId, period, dataAreaCode, entityKeys, RolDataState.Uploaded, comment, formIds, (key, data) =>
            {
                // Only units that are not yet uploaded, or are returned wholly or in part, may
                // upload. Uploaded and Confirmed units are refused and left out of the result.
                if (data.State != RolDataState.NotUpload && data.State != RolDataState.Rejected && data.State != RolDataState.PartRejected)
                    return false;
                // 按顺序上报：直接下级须已上报或已确认
                if (inOrder && table.GetChildRows(key).Any(child =>
                    {
                        // Reads the child's state as it stands now, so a child uploaded earlier in
                        // the same batch already counts. This is why OperateAll puts children
                        // first.
                        RolDataState childState = GetCurrentState(taskId, period, dataAreaCode, child.EntityKey);
                        return childState != RolDataState.Uploaded && childState != RolDataState.Confirmed;
                    }))
                    return false;
                DateTime now = DateTime.Now;
                // FirstUploadTime is set on the first upload only; LastUploadTime and the count
                // change every time.
                if (data.UploadTimes == 0)
                    data.FirstUploadTime = now;
                data.LastUploadTime = now;
                data.UploadTimes++;
                // A whole-unit upload clears every return. A forms upload clears only those forms:
                // returned [3, 5] with forms [3] leaves [5], so the unit becomes PartRejected
                // rather than Uploaded.
                if (formIds == null)
                    data.RejectedForms.Clear();
                else
                    data.RejectedForms.RemoveAll(formIds.Contains);
                data.State = data.RejectedForms.Count > 0 ? RolDataState.PartRejected : RolDataState.Uploaded;
                // The audit runs on each accepted upload and overwrites the previous check result.
                data.CheckState = Audit(context, taskId, period, dataAreaCode, key);
                return true;
            });
        }

        public string[] ConfirmBatch(Context context, int taskId, string period, string dataAreaCode, List<string> entityKeys, string comment)
        {
            return ConfirmBatch(context, taskId, null, period, dataAreaCode, entityKeys, comment);
        }

        public string[] ConfirmBatch(Context context, int taskId, List<int> formIds, string period, string dataAreaCode, List<string> entityKeys, string comment)
        {
            return Operate(taskId, period, dataAreaCode, entityKeys, RolDataState.Confirmed, comment, formIds, (key, data) =>
            {
                // Only Uploaded units can be confirmed, so PartRejected or Rejected units must
                // upload again first. formIds play no part in the rule and only reach the history
                // record.
                if (data.State != RolDataState.Uploaded)
                    return false;
                data.State = RolDataState.Confirmed;
                data.ConfirmTimes++;
                return true;
            });
        }

        public string[] RejectBatch(Context context, int taskId, string period, string dataAreaCode, List<string> entityKeys, string comment, bool inTransaction)
        {
            return RejectBatch(context, taskId, null, period, dataAreaCode, entityKeys, comment);
        }

        /// <summary>Returns the forms: the unit becomes partly returned and each form's return is counted.</summary>
        public string[] RejectBatch(Context context, int taskId, List<int> formIds, string period, string dataAreaCode, List<string> entityKeys, string comment)
        {
            return Operate(taskId, period, dataAreaCode, entityKeys, RolDataState.Rejected, comment, formIds, (key, data) =>
            {
                // A return is allowed from Uploaded, Confirmed or PartRejected. A unit that is
                // already wholly Rejected or was never uploaded is refused.
                if (data.State != RolDataState.Uploaded && data.State != RolDataState.Confirmed && data.State != RolDataState.PartRejected)
                    return false;
                data.RejectTimes++;
                // A whole-unit return sets Rejected without touching the form lists, so
                // RejectedForms and RejectCounts describe form returns only.
                if (formIds == null)
                {
                    data.State = RolDataState.Rejected;
                    return true;
                }
                data.State = RolDataState.PartRejected;
                foreach (int formId in formIds)
                {
                    // Contains keeps a form listed once however often it is returned, while its
                    // count in RejectCounts rises on each return.
                    if (!data.RejectedForms.Contains(formId))
                        data.RejectedForms.Add(formId);
                    int count;
                    data.RejectCounts.TryGetValue(formId, out count);
                    data.RejectCounts[formId] = count + 1;
                }
                return true;
            });
        }

        /// <summary>Uploads the units, children before their parents, or returns them.</summary>
        public string[] OperateAll(Context context, int taskId, string period, string dataAreaCode, string parentEntityKey, Dictionary<string, RolDataState> entitiesState,
            string comment, EntityOperateType operateType, List<string> entityKeys, bool inTransaction)
        {
            // RejectAll ignores the tree and returns the keys in the order given.
            if (operateType == EntityOperateType.RejectAll)
                return RejectBatch(context, taskId, period, dataAreaCode, entityKeys, comment, inTransaction);
            List<string> treeOrder = Scope(context, taskId, parentEntityKey, true).Keys.ToList();
            // Scope lists a parent before its descendants, so sorting by descending tree position
            // puts children first. Tree order [A, B, C], with B and C under A, yields C, B, A.
            // Keys outside the scope get index -1 and go last.
            List<string> childrenFirst = entityKeys.OrderByDescending(key => treeOrder.IndexOf(key)).ToList();
            return UploadBatch(context, taskId, period, dataAreaCode, childrenFirst, comment, inTransaction);
        }

        /// <summary>
        /// Runs the operation on each unit; each unit it succeeds on keeps the comment and gets a
        /// history record of the batch. Returns those units in order.
        /// </summary>
        private string[] Operate(int taskId, string period, string dataAreaCode, List<string> entityKeys, RolDataState historyKind, string comment,
            List<int> formIds, Func<string, UnitData, bool> operation)
        {
            // One tag for the whole call lets the history show which records came from the same
            // batch.
            string groupTag = Guid.NewGuid().ToString();
            var succeeded = new List<string>();
            foreach (string key in entityKeys)
            {
                // create is true, so a unit the rule refuses is still stored, either with the
                // record it already had or with a new default one.
                UnitData data = Find(taskId, period, dataAreaCode, key, true);
                if (!operation(key, data))
                    continue;
                // The comment is replaced only for units the rule accepted; refused units keep
                // their last one.
                data.Comment = comment;
                List<OperateHistoryRecord> history;
                if (!data.History.TryGetValue(historyKind, out history))
                    data.History[historyKind] = history = new List<OperateHistoryRecord>();
                // Order is the one-based position in this state's list, so a unit's third return
                // gets "3". A forms operation maps each distinct form id to the shared comment,
                // while a whole-unit operation stores the comment as WhollyComment instead.
                history.Add(new OperateHistoryRecord
                {
                    Order = (history.Count + 1).ToString(),
                    OperateTime = DateTime.Now,
                    GroupTag = groupTag,
                    FormAndComment = formIds == null ? new Dictionary<int, string>() : formIds.Distinct().ToDictionary(formId => formId, formId => comment),
                    WhollyComment = formIds == null ? comment : null
                });
                succeeded.Add(key);
            }
            return succeeded.ToArray();
        }

        /// <summary>The audit result of the task's auto-execute scheme; NotCheck when no formula ran.</summary>
        private static CheckState Audit(Context context, int taskId, string period, string dataAreaCode, string entityKey)
        {
            // Only the first scheme marked AutoExecute is used; when there is none, 0 is passed as
            // the scheme id.
            FormulaSchemeDefine scheme = DefaultDataAccessProvider.NewRunTimeViewCtlWithAuthority(context).GetAllFormulaSchemeDefines(taskId).FirstOrDefault(s => s.AutoExecute);
            SyncCheck checker = CheckFactory.NewSyncCheck(taskId, period, dataAreaCode, CheckFactory.NewCheckForms(),
                new List<int> { scheme == null ? 0 : scheme.ID }, StaticName.Upload + "审核", 0);
            CheckErrorProcesser processer = CheckFactory.NewCheckErrorProcesser(checker);
            bool expressExecuted;
            try
            {
                checker.Excute(context, CheckFactory.NewCheckEntity(context, taskId, period, dataAreaCode, entityKey), processer, out expressExecuted);
            }
            catch (TooManyError)
            {
                // A check that stops with too many errors counts as a failed check instead of
                // reaching the caller as an exception.
                return CheckState.WrongAccept;
            }
            // When no expression ran, the unit is NotCheck whatever the processor holds. Otherwise
            // any error gives WrongAccept.
            if (!expressExecuted)
                return CheckState.NotCheck;
            return processer.ErrorCount > 0 ? CheckState.WrongAccept : CheckState.Accepted;
        }

        #endregion

        #region 状态与历史

        public RolDataState GetCurrentState(int taskId, string period, string dataAreaCode, string entityKey)
        {
            // An unknown unit reads as NotUpload and is not stored.
            return Find(taskId, period, dataAreaCode, entityKey, false).State;
        }

        /// <summary>The state, and in comment the last operation's comment.</summary>
        public RolDataState GetCurrentState(int taskId, string period, string dataAreaCode, string entityKey, ref string comment)
        {
            UnitData data = Find(taskId, period, dataAreaCode, entityKey, false);
            comment = data.Comment;
            return data.State;
        }

        public RolDataState[] GetEntitiesState(int taskId, string period, string dataAreaCode, string[] entityKeys)
        {
            return entityKeys.Select(key => GetCurrentState(taskId, period, dataAreaCode, key)).ToArray();
        }

        /// <summary>The ids of the forms returned now.</summary>
        public IList GetCurrentRejectForm(int taskId, string period, string dataAreaCode, string entityKey)
        {
            // A copy, so callers cannot change the stored list.
            return new List<int>(Find(taskId, period, dataAreaCode, entityKey, false).RejectedForms);
        }

        /// <summary>The forms ever returned, with how often.</summary>
        public List<FormRejectCountRecord> GetStatisticsRejectForm(int taskId, string period, string dataAreaCode, string entityKey)
        {
            // One record per form ever returned, in ascending form id, with its total count.
            return Find(taskId, period, dataAreaCode, entityKey, false).RejectCounts
                .Select(count => new FormRejectCountRecord { FormId = count.Key, RejectCount = count.Value }).ToList();
        }

        /// <summary>The records of the operation that leads to the state.</summary>
        public List<OperateHistoryRecord> GetOperateHistory(int taskId, string period, string dataAreaCode, string entityKey, RolDataState state)
        {
            List<OperateHistoryRecord> history;
            // Records of returns are filed under Rejected for both whole and partial returns, so
            // asking for PartRejected gives the same list.
            if (state == RolDataState.PartRejected)
                state = RolDataState.Rejected;
            if (Find(taskId, period, dataAreaCode, entityKey, false).History.TryGetValue(state, out history))
                return new List<OperateHistoryRecord>(history);
            return new List<OperateHistoryRecord>();
        }

        public UploadFlowType JudgeUploadType(int taskId, string period, string entityKey)
        {
            // A task config for this unit and period decides first. Only without one do the task's
            // run options choose between returning by form and plain upload.
            if (new TaskConfigController(null).QueryConfigByTaskIdAndUnit(taskId, entityKey, period) != null)
                return UploadFlowType.ReportFlow;
            TaskRunOptions options = ViewDefinitionsManagerFactory.NewInstance().GetRuntimeViewController().QueryTaskDefine(taskId).RunOptions;
            if (options == TaskRunOptions.DisableSec7 || options == TaskRunOptions.OnlyFillSelf || options == TaskRunOptions.FillMerge)
                return UploadFlowType.RejectAsEachForm;
            return UploadFlowType.UploadForm;
        }

        private UnitData Find(int taskId, string period, string dataAreaCode, string entityKey, bool create)
        {
            var key = Tuple.Create(taskId, period, dataAreaCode, entityKey);
            UnitData data;
            // With create false, the new record is returned but not added, so reads never grow the
            // dictionary.
            if (!units.TryGetValue(key, out data))
            {
                data = new UnitData();
                if (create)
                    units.Add(key, data);
            }
            return data;
        }

        #endregion

        #region 统计

        /// <summary>The records of the scope whose state is state (All: every one).</summary>
        public List<StatisticRecord> GetStatisticsByState(int taskId, string period, string dataAreaCode, RolDataState state, Context context, string parentEntityKey, bool allChildren)
        {
            return Records(taskId, period, dataAreaCode, state, Scope(context, taskId, parentEntityKey, allChildren));
        }

        /// <summary>The records of the page whose state is state (All: every one).</summary>
        public List<StatisticRecord> GetStatisticsByState(int taskId, string period, string dataAreaCode, RolDataState state, Context context, EntityKeyAndTitleOrderlyDic page)
        {
            return Records(taskId, period, dataAreaCode, state, page);
        }

        /// <summary>A one-based page of the scope's units not uploaded; total is their count.</summary>
        public List<StatisticRecord> GetUnUploadEntitys(int taskId, string period, string dataAreaCode, Context context, string parentEntityKey, bool allChildren,
            int pageIndex, int pageSize, out int total)
        {
            List<StatisticRecord> records = GetStatisticsByState(taskId, period, dataAreaCode, RolDataState.NotUpload, context, parentEntityKey, allChildren);
            total = records.Count;
            // pageIndex is one-based: page 2 of size 10 skips 10 and takes up to 10. total counts
            // all matching units before paging.
            return records.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList();
        }

        /// <summary>The scope split into pages, and all of it in entityTmp.</summary>
        public static EntityKeyAndTitleOrderlyDic[] GetAuthDataKeyInfo(int taskId, Context context, string parentEntityKey, bool allChildren, string period,
            string dataAreaCode, int pageSize, out Dictionary<string, string> entityTmp)
        {
            EntityKeyAndTitleOrderlyDic scope = Scope(context, taskId, parentEntityKey, allChildren);
            // entityTmp copies the whole scope so that GetStatisticsCount can later filter it by
            // state.
            entityTmp = new Dictionary<string, string>(scope);
            return Pages(scope, pageSize).ToArray();
        }

        /// <summary>The units of entityTmp in the state, in pages keyed from 0.</summary>
        public Dictionary<int, EntityKeyAndTitleOrderlyDic> GetStatisticsCount(int taskId, string period, string dataAreaCode, RolDataState state, Context context,
            Dictionary<string, string> entityTmp, int pageSize)
        {
            // All keeps every unit; any other state keeps the units whose current state equals it.
            var inState = entityTmp.Where(unit => state == RolDataState.All || GetCurrentState(taskId, period, dataAreaCode, unit.Key) == state);
            List<EntityKeyAndTitleOrderlyDic> pages = Pages(inState, pageSize);
            // Page keys run from 0 to the page count minus one; when no unit matches, the
            // dictionary is empty.
            return Enumerable.Range(0, pages.Count).ToDictionary(index => index, index => pages[index]);
        }

        public StatisticsSummary GetStatisticsSummary(int taskId, string period, string dataAreaCode, Context context, string parentEntityKey, bool allChildren)
        {
            List<StatisticRecord> records = GetStatisticsByState(taskId, period, dataAreaCode, RolDataState.All, context, parentEntityKey, allChildren);
            // Each count matches one exact state, while TotleCount counts every unit of the scope.
            return new StatisticsSummary
            {
                TotleCount = records.Count,
                OriginalCount = records.Count(r => r.DataState == RolDataState.NotUpload),
                UploadCount = records.Count(r => r.DataState == RolDataState.Uploaded),
                ConfirmCount = records.Count(r => r.DataState == RolDataState.Confirmed),
                RejectCount = records.Count(r => r.DataState == RolDataState.Rejected),
                PartialRejectCount = records.Count(r => r.DataState == RolDataState.PartRejected)
            };
        }

        private List<StatisticRecord> Records(int taskId, string period, string dataAreaCode, RolDataState state, IEnumerable<KeyValuePair<string, string>> entities)
        {
            var records = new List<StatisticRecord>();
            foreach (var entity in entities)
            {
                UnitData data = Find(taskId, period, dataAreaCode, entity.Key, false);
                // State All keeps every unit, and records follow the order of the entities given.
                if (state != RolDataState.All && data.State != state)
                    continue;
                // RejectFormCount sums every form return so far, and CurrentRejectFormCount counts
                // the forms returned now. An untouched unit gives zeros and default times.
                records.Add(new StatisticRecord
                {
                    EntityKey = entity.Key,
                    EntityTitle = entity.Value,
                    DataState = data.State,
                    UploadTimes = data.UploadTimes,
                    ConfirmTimes = data.ConfirmTimes,
                    RejectTimes = data.RejectTimes,
                    FirstUploadTime = data.FirstUploadTime,
                    LastUploadTime = data.LastUploadTime,
                    CheckState = data.CheckState,
                    RejectFormCount = data.RejectCounts.Values.Sum(),
                    CurrentRejectFormCount = data.RejectedForms.Count
                });
            }
            return records;
        }

        private static List<EntityKeyAndTitleOrderlyDic> Pages(IEnumerable<KeyValuePair<string, string>> entities, int pageSize)
        {
            var pages = new List<EntityKeyAndTitleOrderlyDic>();
            foreach (var entity in entities)
            {
                // A new page starts when there is none yet or the last one is full, so 25 units
                // with size 10 give pages of 10, 10 and 5. With a size of 0 or less, the last page
                // never matches the size after its first unit, so all units fall into one page.
                if (pages.Count == 0 || pages[pages.Count - 1].Count == pageSize)
                    pages.Add(new EntityKeyAndTitleOrderlyDic());
                pages[pages.Count - 1].Add(entity.Key, entity.Value);
            }
            return pages;
        }

        /// <summary>
        /// The unit itself and its direct children, or all its descendants, in tree order; "0"
        /// stands for the root units.
        /// </summary>
        private static EntityKeyAndTitleOrderlyDic Scope(Context context, int taskId, string parentEntityKey, bool allChildren)
        {
            IEntityTable table = UnitsTable(context, taskId);
            var scope = new EntityKeyAndTitleOrderlyDic();
            // The parent is listed first only when the table has a row for its key; its children
            // are added either way.
            IDataRow parent = table.FindByEntityKey(parentEntityKey);
            if (parent != null)
                scope.Add(parent.EntityKey, parent.Title);
            AddChildren(table, parentEntityKey, allChildren, scope);
            return scope;
        }

        private static void AddChildren(IEntityTable table, string parentEntityKey, bool allChildren, EntityKeyAndTitleOrderlyDic scope)
        {
            // Depth first: when allChildren is set, a child's whole subtree follows it before the
            // next sibling. This is the tree order OperateAll relies on.
            foreach (IDataRow child in table.GetChildRows(parentEntityKey))
            {
                scope.Add(child.EntityKey, child.Title);
                if (allChildren)
                    AddChildren(table, child.EntityKey, true, scope);
            }
        }

        private static IEntityTable UnitsTable(Context context, int taskId)
        {
            TaskDefine task = ViewDefinitionsManagerFactory.NewInstance().GetRuntimeViewController().QueryTaskDefine(taskId);
            // Units come from the task's first master entity view, queried anew on every call with
            // TableDefine.DateVersionForAll.
            EntityViewDefine view = EntityUtil.GetEntityViewDefine(task.MasterEntitiesID[0]);
            RolContext rolContext = Context.GetRolContext(context);
            return EntityUtil.NewEntityQuery(rolContext, view, TableDefine.DateVersionForAll).ExecuteReader(rolContext);
        }

        #endregion
    }
}
