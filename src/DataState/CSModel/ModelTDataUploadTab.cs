/*
 * Backs the data-upload tab page. Each named UI event reaching Action fills Provider entries that
 * the page binds to: grid rows, paging counts, operation history, check results and to-do items.
 * Action then sets toolbar button states for the selected tab and asks the toolbar model to
 * refresh its statistics. Task, period and data-area values are read on every access from the
 * TaskInfo held by the data-input entity tree model, and the current unit from its CurrentEntity,
 * so that model must be loaded before any event runs. Unit rows come from DataUploadManager in
 * pages of pageSize, with PageIndex and PageCount shared through Provider, and the
 * isStatisticsOption flag set by the event picks how the uploaded grid is queried.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using CaltaFen.ROL.Definitions;
using CaltaFen.ROL.UI.Core;
using CaltaFen.ROL.DataAccess;
using CaltaFen.ROL.DataState.Type;

using CaltaFen.ROL.StaticNames;
using CaltaFen.ROL.FmlCheck;
using CaltaFen.ROL.FmlCheck.CheckBusiness;
using CaltaFen.ROL.UI.EntityTree;
using CaltaFen.ROL.UI.EntityTree.New;
using CaltaFen.Framework;
using CaltaFen.Nep;
using CaltaFen.ROL.DataState.UploadFlowJudger;
using CaltaFen.ROL.Workflow.Report.Comment;
using CaltaFen.ROL.Workflow.Report.ToDo;
using CaltaFen.ROL.BLL.ToDo;
using CaltaFen.ROL.Workflow.Report.TaskConfig;
using CaltaFen.ROL.Workflow.Report.Common;
using DataInputEntityTreeModel = CaltaFen.ROL.UI.EntityTree.New.DataInputEntityTreeModel;
namespace CaltaFen.ROL.DataState.CSModel
{
    /// <summary>
    /// 数据上报页签模型
    /// </summary>
    public class ModelTDataUploadTab : Model   
    {
        public ModelTDataUploadTab()
        {
            
        }


        #region 基本信息

        /// <summary>
        /// Label put in the form-name column of operation-history rows whose comment applies to the
        /// whole unit rather than to a single form.
        /// </summary>
        private const string AllForms = "单位";

        /// <summary>
        /// 获取任务ID
        /// </summary>
        private int TaskID
        {
            get
            {
                // Each access looks the tree model up again and reads TaskInfo afresh, so a task
                // change in that model is seen at once. Any failure, including a missing model or
                // a TaskInfo entry of another type, is replaced by a generic exception that does
                // not carry the original as its inner exception.
                try
                {
                    DataInputEntityTreeModel m = Domain.FindModel("ModelNDataInputEntityTree").Origin<DataInputEntityTreeModel>();
                    CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo taskInfo = (CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo)m.Provider["TaskInfo"];
                    return taskInfo.TaskId;
                }
                catch (Exception)
                {
                    throw new Exception("未能获取当前任务");
                }
            }
        }


        /// <summary>
        /// 获取时期
        /// </summary>
        private string Period
        {
            get
            {
                // Same lookup as TaskID; only the field read from TaskInfo and the message of the
                // replacement exception differ.
                try
                {
                    DataInputEntityTreeModel m = Domain.FindModel("ModelNDataInputEntityTree").Origin<DataInputEntityTreeModel>();
                    CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo taskInfo = (CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo)m.Provider["TaskInfo"];
                    return taskInfo.PeriodKeyData;
                }
                catch (Exception)
                {
                    throw new Exception("未能获取当前时期");
                }
            }
        }


        /// <summary>
        /// 获取时间视图ID
        /// </summary>
        private int PeriodViewId
        {
            get
            {
                try
                {
                    DataInputEntityTreeModel m = Domain.FindModel("ModelNDataInputEntityTree").Origin<DataInputEntityTreeModel>();
                    CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo taskInfo = (CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo)m.Provider["TaskInfo"];
                    return taskInfo.PeriodViewId;
                }
                catch (Exception)
                {
                    throw new Exception("未能获取时期视图ID");
                }
            }
        }


        /// <summary>
        /// 获取数据区域
        /// </summary>
        private string DataAreaCode
        {
            get
            {
                // Same lookup again; DataAreaCode feeds every DataUploadManager query and the
                // online check together with TaskID and Period.
                try
                {
                    DataInputEntityTreeModel m = Domain.FindModel("ModelNDataInputEntityTree").Origin<DataInputEntityTreeModel>();
                    CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo taskInfo = (CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo)m.Provider["TaskInfo"];
                    return taskInfo.DataAreaCode;
                }
                catch (Exception)
                {
                    throw new Exception("未能获取数据分区ID");
                }
            }
        }


        /// <summary>
        /// 获取实体视图
        /// </summary>
        private int EntityViewId
        {
            get
            {
                try
                {
                    DataInputEntityTreeModel m = Domain.FindModel("ModelNDataInputEntityTree").Origin<DataInputEntityTreeModel>();
                    // Unlike the other properties, this one reads CurrentEntityViewId straight
                    // from the tree model's Provider. Convert.ToInt32 turns a null entry into 0
                    // rather than throwing, while a non-numeric value throws and is wrapped.
                    object entityViewId = m.Provider["CurrentEntityViewId"];
                    return Convert.ToInt32(entityViewId);
                }
                catch (Exception)
                {
                    throw new Exception("未能获取实体视图");
                }
            }
        }

        /// <summary>
        /// 获取默认方案ID
        /// </summary>
        private int DefaultScheme
        {
            get
            {
                // Picks the first formula scheme of the task, in the order the access layer
                // returns them, that is marked for automatic execution, and returns 0 when none
                // is. For example, defines [A auto=false, B auto=true ID 12, C auto=true ID 15]
                // give 12. TaskID is resolved first, so its failure surfaces here.
                int schemeId = 0;
                var defines = DefaultDataAccessProvider.NewRunTimeViewCtlWithAuthority(Context).GetAllFormulaSchemeDefines(TaskID);
                foreach (var define in defines)
                {
                    if ((schemeId <= 0) && define.AutoExecute)
                    {
                        schemeId = define.ID;
                        break;
                    }
                }
                return schemeId;
            }
        }


        /// <summary>
        /// 错误上限
        /// </summary>
        private int MaxErrorNum
        {
            // Shared cap on how many check errors are kept; MakeError and the too-many-errors
            // message both read it.
            get { return DataOptions.MaxKeepCheckResultsInMem; }
        }

        private bool IsSupportUploadFlow()
        {
            // The upload flow counts as supported whenever any to-do source yields at least one
            // item for the current context, so every source is queried on each call; Init and the
            // Flow event both call this.
            if (GetTodoItems().Count <= 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        #endregion


        #region 绑定方法
        public override void Action(string name)
        {
            // Events that set Provider data fall through to the toolbar-state and statistics
            // refresh below; Check and OperateStatistics return early, so they leave the toolbar
            // as it was.
            switch (name)
            {
                case "Tab":
                    Init();
                    break;
                // Un and Uploaded clear isStatisticsOption so GetUploadedTableItem pages by state
                // counts. All and PartialReject set it so paging follows the authorised unit key
                // pages instead.
                case "Un":
                    isStatisticsOption = false;
                    Provider["GridData"] = GetUnloadTableItem();
                    break;
                case "Uploaded":
                    isStatisticsOption = false;
                    Provider["GridData"] = GetUploadedTableItem();
                    break;
                case "All":
                    isStatisticsOption = true;
                    Provider["GridData"] = GetUploadedTableItem();
                    break;
                case "Check":
                    // Requires a non-null EntityId entry, since ToString is called on it; an empty
                    // string reaches OnOutPutErrorInfo and produces its prompt message.
                    OnOutPutErrorInfo(Provider["EntityId"].ToString());
                    return;
                case "OperateStatistics":
                    Provider["OperateStatistics"] = OperateStatistics();
                    return;
                case "PartialReject":
                    isStatisticsOption = true;
                    Provider["GridData"] = GetUploadedTableItem();
                    break;
                case "ToDo":
                    Provider["WorkFlowToDoItems"] = GetTodoItems();
                    break;
                case "Flow":
                    Provider["IsSupportUploadFlow"] = IsSupportUploadFlow();
                    break;
                default:
                    break;
            }
            // Runs for every event that did not return early, using whatever SelectedIndex is
            // currently in Provider.
            SampleWebTabImplOnClick();

            //每次事件完成后，刷新工具栏统计信息
            updateToolBar();
        }

        private List<CSTableTool> OperateStatistics()
        {
            // Builds one history row per OperateHistoryRecord for the unit in EntityId, filtered
            // by State, which is Uploaded when unset. EntityId must be present. The row layout
            // depends on the flow type judged from task, period and unit, as the three branches
            // below show.
            RolDataState state = RolDataState.Uploaded;
            string entityId = Provider["EntityId"].ToString();
            if (Provider["State"] != null)
                state = (RolDataState)Provider["State"];
            List<OperateHistoryRecord> list = DataUploadManager.Instance.GetOperateHistory(TaskID, Period, DataAreaCode, entityId, state);
            var uploadType = DataUploadManager.Instance.JudgeUploadType(TaskID, Period, entityId);
            List<CSTableTool> csTableTool = new List<CSTableTool>();
            // In the report-flow case each row lists every form with its comment. When the unit
            // has a workflow task config, comments are taken from the workflow comment store,
            // matched by the record's group tag and form id, instead of from the record.
            if (uploadType == UploadFlowType.ReportFlow)
            {
                List<Comment> commentsComeFromWorkFlow = null;
                // commentsComeFromWorkFlow stays null for other units, and that null is what the
                // loop below tests to choose between the record's own comment and the workflow
                // one.
                if (IsWorkFlowEntity(TaskID, entityId, Period))//是报送工作流单位
                {
                    commentsComeFromWorkFlow = new CommentDAO().QueryByContent(Utils.TranslateRolDataStateToActionId(state), TaskID,
                            Period, DataAreaCode, entityId);
                }

                for (int i = 0; i < list.Count; i++)
                {
                    OperateHistoryRecord ohr = list[i];
                    string groupId = ohr.GroupTag;//这次上报的组ID
                    CSTableTool temp = new CSTableTool();
                    temp.FormNames = new List<string>();
                    temp.Illustrates = new List<string>();
                    temp.UploadCount = ohr.Order;
                    // Only this branch formats the time explicitly; the other branches use
                    // DateTime's default ToString, which follows the current culture.
                    temp.UploadTime = ohr.OperateTime.ToString("yyyy-MM-dd HH:mm:ss");
                    foreach (KeyValuePair<int, string> keyvalue in ohr.FormAndComment)
                    {
                        var formId = keyvalue.Key;
                        temp.FormNames.Add(GetFormName(formId));
                        temp.Illustrates.Add(
                            commentsComeFromWorkFlow == null ? keyvalue.Value : GetFormComment(formId, groupId, commentsComeFromWorkFlow));
                    }
                    csTableTool.Add(temp);
                }
            }
            else if (uploadType == UploadFlowType.RejectAsEachForm)
            {

                // Per-form rejection: a record with a whole-unit comment gets a leading AllForms
                // entry followed by its per-form entries. For example, comment "redo" with forms
                // {5:"a", 9:"b"} gives names [AllForms, title of 5, title of 9] and illustrates
                // ["redo", "a", "b"].
                for (int i = 0; i < list.Count; i++)
                {
                    OperateHistoryRecord ohr = list[i];
                    var hasWhollyComment = ohr.WhollyComment != null;
                    if (hasWhollyComment)
                    {

                        // A record with a whole-unit comment but no form map produces no row at
                        // all.
                        if (ohr.FormAndComment != null)
                        {
                            CSTableTool temp = new CSTableTool();
                            temp.FormNames = new List<string>();
                            temp.Illustrates = new List<string>();
                            temp.UploadCount = ohr.Order;
                            temp.UploadTime = ohr.OperateTime.ToString();
                            temp.FormNames.Add(AllForms);
                            temp.Illustrates.Add(ohr.WhollyComment);
                            foreach (KeyValuePair<int, string> keyvalue in ohr.FormAndComment)
                            {
                                var formId = keyvalue.Key;
                                temp.FormNames.Add(GetFormName(formId));
                                temp.Illustrates.Add(keyvalue.Value);
                            }

                            csTableTool.Add(temp);
                        }

                    }
                    else
                    {
                        // Without a whole-unit comment a row is always added, with empty form and
                        // comment lists when FormAndComment is null.
                        CSTableTool temp = new CSTableTool();
                        temp.FormNames = new List<string>();
                        temp.Illustrates = new List<string>();
                        temp.UploadCount = ohr.Order;
                        temp.UploadTime = ohr.OperateTime.ToString();
                        if (ohr.FormAndComment != null)
                        {
                            foreach (KeyValuePair<int, string> keyvalue in ohr.FormAndComment)
                            {
                                var formId = keyvalue.Key;
                                temp.FormNames.Add(GetFormName(formId));

                                temp.Illustrates.Add(keyvalue.Value);
                            }

                        }
                        csTableTool.Add(temp);
                    }

                }
            }
            else
            {
                // Any other flow type shows only the whole-unit comment, one AllForms row per
                // record; FormAndComment is not read here.
                for (int i = 0; i < list.Count; i++)
                {
                    OperateHistoryRecord ohr = list[i];
                    CSTableTool temp = new CSTableTool();
                    temp.FormNames = new List<string>();
                    temp.Illustrates = new List<string>();
                    temp.UploadCount = ohr.Order;
                    temp.UploadTime = ohr.OperateTime.ToString();
                    temp.FormNames.Add(AllForms);
                    temp.Illustrates.Add(ohr.WhollyComment);
                    csTableTool.Add(temp);
                }
            }
            return csTableTool;
        }

        private bool IsWorkFlowEntity(int taskId, string entityKey, string period)
        {
            // A unit counts as a workflow unit when a task configuration exists for this task,
            // unit and period.
            TaskConfig taskConfig = new TaskConfigController(Context).QueryConfigByTaskIdAndUnit(taskId, entityKey, period);
            return taskConfig == null ? false : true;
        }

        private string GetFormComment(int formId, string uploadGroupTag, List<Comment> commentsComeFromWorkFlow)
        {
            // Gathers every workflow comment from the same upload group that names this form, each
            // followed by a line break. For example, two matching comments "x" and "y" give "x",
            // newline, "y", newline. The result is an empty string when none match.
            StringBuilder builder = new StringBuilder();
            foreach (var comment in commentsComeFromWorkFlow)
            {
                if (comment.GroupId.Equals(uploadGroupTag) && comment.Comment_FormIds.Contains(formId))
                {
                    builder.AppendLine(comment.Comment_Content);
                }
            }
            return builder.ToString();
        }

        private string GetFormName(int formId)
        {
            // Resolves the form title through a new runtime view controller on each call, so a
            // history row with many forms makes one lookup per form.
            IRunTimeViewController r = ViewDefinitionsManagerFactory.NewInstance().GetRuntimeViewController();
            FormDefine formDefine = r.QueryFormById(formId);
            return formDefine.Title;
        }

        private void updateToolBar()
        {
            // Called after each event that reaches the end of Action so the toolbar's statistics
            // follow the grid just loaded.
            ModelTDataUploadToolBar m = Domain.FindModel("ModelNDataUploadToolBar").Origin<ModelTDataUploadToolBar>();
            m.UpdateStatisticInfo();
        }

        /// <summary>
        /// 获取列表未上报单位数据
        /// </summary>
        public List<MyTableItem> GetUnloadTableItem()
        {
            // Reads task, period, area and current unit from the tree model directly rather than
            // through the properties above, so a missing entry here fails without their wrapped
            // messages.
            DataInputEntityTreeModel m = Domain.FindModel("ModelNDataInputEntityTree").Origin<DataInputEntityTreeModel>();
            CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo taskInfo = (CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo)m.Provider["TaskInfo"];
            int taskId = taskInfo.TaskId;
            string period = taskInfo.PeriodKeyData;
            string dataAreaCode = taskInfo.DataAreaCode;
            EntityData entityData = (EntityData)m.Provider["CurrentEntity"];

            ModelTDataUploadToolBar tb = Domain.FindModel("ModelNDataUploadToolBar").Origin<ModelTDataUploadToolBar>();
            // Republishes whether the task uploads per form on each grid load; Init uses the same
            // flag to decide whether the partial-return tab exists.
            Provider["ViewRejectForms"] = tb.IsUploadEachForm(TaskID);
            // The & operator evaluates both sides. When either period or area is null the method
            // returns null, not an empty list, so GridData may be null.
            if ((period != null) & (dataAreaCode != null))
            {
                var myTableItemList = new List<MyTableItem>();
                // A current unit without an id is queried as key "0".
                string curEntityKey = entityData.EntityId ?? "0";
                bool allChildren = false;
                if (Provider["ViewAllChildren"] != null)
                    allChildren = (bool)Provider["ViewAllChildren"];

                int count = 0;
                int pageIndex;
                // PageIndex is reset to 1 when it is absent or not parseable as an integer. The
                // paging itself is done by the query, which receives this one-based page and
                // pageSize.
                if (Provider["PageIndex"] == null || (int.TryParse(Provider["PageIndex"].ToString(), out pageIndex) == false))
                {
                    Provider["PageIndex"] = 1;
                }
                pageIndex = (int)Provider["PageIndex"];

                List<StatisticRecord> statisticRecords = null;

                // A failure while querying reaches the caller.
                try
                {
                    int statisticCount;
                    statisticRecords = DataUploadManager.Instance.GetUnUploadEntitys(taskId, period, dataAreaCode, Context, curEntityKey, allChildren, pageIndex, pageSize, out statisticCount);
                    // The total unit count becomes a page count by rounding up: 61 units with
                    // pageSize 30 give 61/30 = 2 plus 1 for the remainder, so 3 pages, while
                    // exactly 60 give 2.
                    count = (statisticCount % pageSize == 0) ? (statisticCount / pageSize) : (statisticCount / pageSize + 1);
                }
                catch (Exception ex)
                {
                    throw new Exception("未能获取未" + StaticName.Upload + "单位", ex);
                }

                Provider["PageCount"] = count;

                if (statisticRecords == null)
                    return new List<MyTableItem>();

                if (statisticRecords.Count > 0)
                {
                    // The query already returned only the requested page, so rows are taken from
                    // index 0 up to pageSize. Index counts within the page, 1 to 30, not across
                    // pages.
                    for (int i = 0; i < pageSize; i++)
                    {
                        if (i >= statisticRecords.Count)
                            break;

                        MyTableItem temp = new MyTableItem();

                        StatisticRecord record = statisticRecords[i];
                        temp.Index = i + 1;

                        temp.EntityCode = record.EntityKey;
                        temp.EntityName = record.EntityTitle;
                        temp.Gid = temp.EntityCode;

                        // Every row in this grid is labelled not uploaded; the record's own state
                        // is not consulted.
                        temp.DataState = "未" + StaticName.Upload;
                        myTableItemList.Add(temp);
                    }
                }
                return myTableItemList;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获取列表已上报单位数据
        /// </summary>
        public List<MyTableItem> GetUploadedTableItem()
        {
            DataInputEntityTreeModel m = Domain.FindModel("ModelNDataInputEntityTree").Origin<DataInputEntityTreeModel>();
            CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo taskInfo = (CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo)m.Provider["TaskInfo"];
            int taskId = taskInfo.TaskId;
            string period = taskInfo.PeriodKeyData;
            string dataAreaCode = taskInfo.DataAreaCode;

            ModelTDataUploadToolBar tb = Domain.FindModel("ModelNDataUploadToolBar").Origin<ModelTDataUploadToolBar>();
            Provider["ViewRejectForms"] = tb.IsUploadEachForm(TaskID);
            if ((period != null) & (dataAreaCode != null))
            {
                var myTableItemList = new List<MyTableItem>();
                EntityData entityData = (EntityData)m.Provider["CurrentEntity"];
                string curEntityKey = entityData.EntityId ?? "0";
                bool allChildren = false;
                if (Provider["ViewAllChildren"] != null)
                    allChildren = (bool)Provider["ViewAllChildren"];
                // The state filter defaults to Uploaded when the page has not set State.
                var state = RolDataState.Uploaded;
                if (Provider["State"] != null)
                    state = (RolDataState)Provider["State"];

                int count = 0;
                int pageIndex;
                if (Provider["PageIndex"] == null || (int.TryParse(Provider["PageIndex"].ToString(), out pageIndex) == false))
                {
                    Provider["PageIndex"] = 1;
                }
                pageIndex = (int)Provider["PageIndex"];

                List<StatisticRecord> statisticRecords = null;//上报统计数据

                try
                {
                    // The key pages are fetched in both modes. entityTmp feeds the count query in
                    // the state mode, while dicKeyArray is indexed directly in the statistics
                    // mode.
                    Dictionary<string, string> entityTmp;
                    //得到已经按key和分页排序好的数据，这样的话，后面不需要再进行分页，以免重复查询数据库
                    EntityKeyAndTitleOrderlyDic[] dicKeyArray = DataUploadManager.GetAuthDataKeyInfo(taskId, Context, curEntityKey,
                                                allChildren, period, dataAreaCode, pageSize, out entityTmp);
                    // State mode, from the Un and Uploaded events, pages only over units in the
                    // chosen state, so PageCount reflects that state. Statistics mode pages over
                    // every authorised unit.
                    if (isStatisticsOption == false)
                    {

                        // The number of entries in statisticsCount is used as the page count, and
                        // each entry supplies the unit keys handed to the state query for that
                        // page.
                        Dictionary<int, EntityKeyAndTitleOrderlyDic> statisticsCount = DataUploadManager.Instance.GetStatisticsCount(taskId, period, dataAreaCode, state, Context, entityTmp, pageSize);
                        int countNumber = statisticsCount.Count;

                        // With no matching units the query is skipped, statisticRecords stays null and
                        // an empty list is returned with a page count of 0.
                        if (countNumber > 0)
                        {
                            // Pages are addressed from zero while PageIndex is one-based, so page
                            // 1 reads element 0. An index beyond the page count throws, and the
                            // error reaches the caller.
                            statisticRecords = DataUploadManager.Instance.GetStatisticsByState(taskId, period, dataAreaCode, state, Context, statisticsCount[pageIndex - 1]);
                        }
                        count = countNumber;//总页数
                    }
                    else
                    {

                        // No count check guards this index; an empty key array or an out-of-range
                        // page throws, and the error reaches the caller.
                        statisticRecords = DataUploadManager.Instance.GetStatisticsByState(taskId, period, dataAreaCode, state, Context, dicKeyArray[pageIndex - 1]);
                        // The page count here is the number of key pages, whatever number of units
                        // are in the chosen state.
                        count = dicKeyArray.Length;
                    }

                }
                catch (Exception ex)
                {
                    throw new Exception("未能获取" + StaticName.Upload + "统计数据", ex);
                }

                Provider["PageCount"] = count;

                if (statisticRecords == null)
                    return new List<MyTableItem>();

                if (statisticRecords.Count > 0)
                {
                    // As in the unuploaded grid, the records are one page, so Index restarts at 1
                    // on each page.
                    for (int i = 0; i < pageSize; i++)
                    {
                        if (i >= statisticRecords.Count)
                            break;

                        MyTableItem temp = new MyTableItem();

                        StatisticRecord record = statisticRecords[i];
                        temp.Index = i + 1;

                        temp.EntityCode = record.EntityKey;
                        temp.EntityName = record.EntityTitle;

                        if (record.DataState == RolDataState.NotUpload)
                        {
                            // A not-uploaded unit shows a dash in every column by default. If it
                            // has uploads on record (UploadTimes > 0), the upload count, times,
                            // check state, result button and rejected-form totals are filled in,
                            // while the confirm and reject counts stay as dashes.
                            temp.UploadTime = temp.ConfirmTime = temp.RejectTime = temp.FirstUploadTime = temp.LastUploadTime = temp.CheckStateButton = temp.CheckResultButton = temp.RejectFormsTotal = "——";
                            if (record.UploadTimes > 0)
                            {
                                temp.UploadTime = record.UploadTimes.ToString();
                                temp.FirstUploadTime = record.FirstUploadTime.ToString();
                                temp.LastUploadTime = record.LastUploadTime.ToString();
                                temp.CheckStateButton = TranslateToStringCheckState(record.CheckState);
                                // Rendered as RejectFormCount/CurrentRejectFormCount, so counts of
                                // 4 and 1 give "4/1".
                                temp.RejectFormsTotal = string.Format("{0}/{1}", record.RejectFormCount, record.CurrentRejectFormCount);
                                temp.CheckResultButton = "查看";
                            }
                        }
                        else
                        {
                            temp.UploadTime = record.UploadTimes.ToString();
                            temp.ConfirmTime = record.ConfirmTimes.ToString();
                            temp.RejectTime = record.RejectTimes.ToString();
                            temp.FirstUploadTime = record.FirstUploadTime.ToString();
                            temp.LastUploadTime = record.LastUploadTime.ToString();
                            temp.CheckStateButton = TranslateToStringCheckState(record.CheckState);
                            temp.RejectFormsTotal = string.Format("{0}/{1}", record.RejectFormCount, record.CurrentRejectFormCount);
                            temp.CheckResultButton = "查看";
                        }

                        temp.Gid = temp.EntityCode;
                        // Reading DataState is guarded; if the getter throws, the row is labelled
                        // as not uploaded.
                        RolDataState state1 = default(RolDataState);
                        try
                        {
                            state1 = record.DataState;
                        }
                        catch (Exception)
                        {
                            state1 = RolDataState.NotUpload;
                        }
                        // Confirmed, Uploaded, Rejected and PartRejected get their own labels;
                        // every other state, including NotUpload, reads as not uploaded.
                        if (state1 == RolDataState.Confirmed)
                        {
                            temp.DataState = "已" + StaticName.Confirm;
                        }
                        else if (state1 == RolDataState.Uploaded)
                        {
                            temp.DataState = "已" + StaticName.Upload;
                        }
                        else if (state1 == RolDataState.Rejected)
                        {
                            temp.DataState = "已" + StaticName.Return;
                        }
                        else if (state1 == RolDataState.PartRejected)
                        {
                            temp.DataState = "部分" + StaticName.Return;
                        }
                        else
                        {
                            temp.DataState = "未" + StaticName.Upload;
                        }

                        myTableItemList.Add(temp);

                    }

                }
                return myTableItemList;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Set by Action before the grid loads and read only by GetUploadedTableItem to choose its
        /// paging mode; it keeps its last value between events.
        /// </summary>
        private bool isStatisticsOption = false;

        /// <summary>
        /// Precomputed label that FullTableItemButtonField puts into the check-state button for
        /// rejected units.
        /// </summary>
        string CheckStateInReject = "已" + StaticName.Return;

        private string TranslateToStringCheckState(CheckState checkState)
        {
            // The empty-name guard returns a dash. Otherwise Accepted maps to the correct label,
            // WrongAccept to the wrong label, and NotCheck or any other value to not checked.
            if (string.IsNullOrEmpty(checkState.ToString()))
            {
                return "——";
            }
            switch (checkState)
            {
                case CheckState.Accepted:
                    return "正确";
                case CheckState.WrongAccept:
                    return "错误";
                case CheckState.NotCheck:
                default:
                    return "未审核";
            }
        }

        //通过CheckState和DataState取得表格的审核状态
        //采用CheckStateInReject，避免每次通过ToString()得到审核是否通过的状态
        private void FullTableItemButtonField(MyTableItem item, CheckState checkState, RolDataState state)
        {
            // A rejected unit shows only the returned label, whatever its check state.
            if (state == RolDataState.Rejected)
            {
                item.CheckStateButton = CheckStateInReject;
                return;
            }

            // At most one message is appended, since checkState holds a single value; a value
            // outside the three leaves the button text empty.
            string checkString = "";
            if (checkState == CheckState.Accepted)
            {
                checkString = checkString + "审核通过";
            }
            if (checkState == CheckState.WrongAccept)
            {
                checkString = checkString + item.EntityName + "审核错误 单击以查看错误详细信息";
            }
            if (checkState == CheckState.NotCheck)
            {
                checkString = checkString + item.EntityName + "未经审核 单击查看审核结果";
            }
            item.CheckStateButton = checkString;
        }
        #region 在线审核部分

        /// <summary>
        /// 点击单位审核标志的时候进行审核并输出filter_data表里的错误信息
        /// </summary>
        /// <param name="EntityId"></param>
        private void OnOutPutErrorInfo(string EntityId)
        {
            // Writes its outcome only into Provider: ErrorInfo for the prompt or the zero-error
            // summary, ErrorInfoUnhandle for the error list, and Info for missing formulas, too
            // many errors or a failure.
            if (string.IsNullOrEmpty(EntityId))
            {
                Provider["ErrorInfo"] = "请点击表格中单位的审核状态按钮进行查看";
                return;
            }
            string entityKey = EntityId;
            if (!string.IsNullOrEmpty(entityKey))
            {
                // The check runs against the default auto-execute scheme only; when the task has
                // none, the scheme list holds 0.
                var entity = CheckFactory.NewCheckEntity(Context, TaskID, Period, DataAreaCode, entityKey);
                List<int> schemeIds = new List<int>(1) { DefaultScheme };
                ICheckForms checkerForms = CheckFactory.NewCheckForms();
                SyncCheck checker = CheckFactory.NewSyncCheck(TaskID, Period, DataAreaCode, checkerForms, schemeIds,
                    "在线客户端上报审核", 0);//提示类型默认为开启 
                var errProcesser = CheckFactory.NewCheckErrorProcesser(checker);
                try
                {
                    bool expressExecuted;
                    // expressExecuted reports whether any formula ran. When it is false, the
                    // method stops with the no-formula message and leaves ErrorInfo untouched.
                    checker.Excute(Context, entity, errProcesser, out expressExecuted);
                    if (!expressExecuted)//没有执行到公式提示
                    {
                        Provider["Info"] = "不包含任务审核公式，无法进行审核。";
                        return;
                    }

                    // Errors are handed to MakeError, which flattens them into a capped list; with
                    // no errors a fixed zero-count summary is shown.
                    if (errProcesser.ErrorCount > 0)
                    {
                        Provider["ErrorInfoUnhandle"] = MakeError(errProcesser.ReturnResultInfo());
                    }
                    else
                    {
                        Provider["ErrorInfo"] = "审核信息： 错误 0 条， 警告 0 条， 提示 0 条";
                    }
                }
                catch (TooManyError)
                {
                    // TooManyError from the check is reported with the cap from MaxErrorNum, and
                    // no error list is published.
                    Provider["Info"] = String.Format("审核信息太多，只显示前{0}条!", MaxErrorNum);
                }
                catch (Exception ex)
                {

                    // Other failures are logged outside the current transaction with the message
                    // and stack trace under the current user's id, and the page sees only a
                    // generic message.
                    Context.LogOutsideTransaction(LogUtils.NewLogInfo(LogKind.Err, "上报时审核出错",
                        (ex.Message + "\r\n" + ex.StackTrace), CaltaFen.Nep.Context.GetRolContext(Context).UserID,
                        "在线客户端上报"));
                    Provider["Info"] = "审核出现异常。";
                }
            }
        }

        /// <summary>
        /// 装载错误处理
        /// </summary>
        /// <param name="resultInfo"></param>
        /// <returns></returns>
        private List<IFormulaErrorInfo> MakeError(CheckResultInfo resultInfo)
        {
            // Walks the unit, form and formula error dictionaries in their enumeration order and
            // stops once MaxErrorNum errors are collected. count starts at 1, so with a cap of 3,
            // errors are added at counts 1, 2 and 3, and the check 4 > 3 then ends every loop.
            int count = 1;
            var formulaErrorList = new List<IFormulaErrorInfo>();
            var entityErrorInfo = resultInfo.EntityErrorManager.EntityErrorInfo;
            foreach (var value in entityErrorInfo)
            {
                if (count > MaxErrorNum)
                    break;
                var formErrorInfo = value.Value.FormErrorInfo;
                foreach (var info in formErrorInfo)
                {
                    if (count > MaxErrorNum)
                        break;
                    var formulaErrorInfo = info.Value.FormulaErrorInfo;
                    foreach (var errInfo in formulaErrorInfo)
                    {
                        if (count > MaxErrorNum)
                            break;
                        formulaErrorList.Add(errInfo.Value);
                        count++;
                    }
                }
            }
            return formulaErrorList;
        }

        #endregion

        /// <summary>
        /// 获取统计后汇总的实体集合
        /// </summary>
        public List<MyTableItem> GetAllTableItem()
        {
            // Unlike the two paged grid methods, this loads every unit in any state at once and
            // pages the result in memory.
            DataInputEntityTreeModel m = Domain.FindModel("ModelNDataInputEntityTree").Origin<DataInputEntityTreeModel>();
            CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo taskInfo = (CaltaFen.ROL.UI.EntityTree.DataInputEntityTreeModel.TaskInfo)m.Provider["TaskInfo"];
            int taskId = taskInfo.TaskId;
            string period = taskInfo.PeriodKeyData;
            string dataAreaCode = taskInfo.DataAreaCode;
            EntityData entityData = (EntityData)m.Provider["CurrentEntity"];
            if ((period != null) & (dataAreaCode != null))
            {
                var myTableItemList = new List<MyTableItem>();
                string curEntityKey = entityData.EntityId ?? "0";
                bool allChildren = false;
                if (Provider["ViewAllChildren"] != null)
                    allChildren = (bool)Provider["ViewAllChildren"];

                // RolDataState.All fetches records in every state for the current unit, with the
                // ViewAllChildren flag passed through.
                List<StatisticRecord> statisticRecords = DataUploadManager.Instance.GetStatisticsByState(taskId, period, dataAreaCode, RolDataState.All, Context, curEntityKey, allChildren);

                // The page count rounds up: 65 records with pageSize 30 give 2 full pages plus 1,
                // so 3.
                int count = statisticRecords.Count / pageSize;
                if (statisticRecords.Count % pageSize != 0)
                    count++;


                Provider["PageCount"] = count;
                int pageIndex;
                // PageIndex must already hold an int here. It is set to 1 when it is 0 or beyond
                // the page count, and to 0 when there are no records, and the result is written
                // back to Provider.
                pageIndex = (int)Provider["PageIndex"];
                if (count == 0)
                {
                    pageIndex = 0;
                }
                else pageIndex = pageIndex <= count && pageIndex != 0 ? pageIndex : 1;

                Provider["PageIndex"] = pageIndex;

                // With more records than one page, only the slice for pageIndex is emitted. Page 3
                // of 65 records starts at (3-1)*30 = 60 and stops at the end, giving records 61 to
                // 65. Index here is the absolute position, so those rows read 61 to 65.
                if ((statisticRecords.Count > 0) && (statisticRecords.Count > pageSize))
                {
                    int startIndex = 0;
                    if (pageIndex > 0)
                    {
                        startIndex = ((pageIndex - 1) * pageSize);
                    }
                    for (int i = startIndex; (i < statisticRecords.Count && i < (startIndex + pageSize)); i++)
                    {
                        MyTableItem temp = new MyTableItem();

                        var record = statisticRecords[i];
                        temp.Index = i + 1;


                        // Only Gid carries the unit key in this grid; EntityCode is not set.
                        temp.Gid = record.EntityKey;
                        temp.EntityName = record.EntityTitle;
                        // Not-uploaded units show dashes in every column, with no special case for
                        // earlier uploads as in GetUploadedTableItem.
                        if (record.DataState == RolDataState.NotUpload)
                        {
                            temp.UploadTime = temp.ConfirmTime = temp.RejectTime = temp.FirstUploadTime = temp.LastUploadTime = temp.CheckStateButton = temp.CheckResultButton = temp.RejectFormsTotal = "——";
                        }
                        else
                        {
                            temp.UploadTime = record.UploadTimes.ToString();
                            temp.ConfirmTime = record.ConfirmTimes.ToString();
                            temp.RejectTime = record.RejectTimes.ToString();
                            temp.FirstUploadTime = record.FirstUploadTime.ToString();
                            temp.LastUploadTime = record.LastUploadTime.ToString();
                            temp.CheckStateButton = TranslateToStringCheckState(record.CheckState);
                            temp.RejectFormsTotal = string.Format("{0}/{1}", record.RejectFormCount, record.CurrentRejectFormCount);
                            temp.CheckResultButton = "查看";
                        }
                        RolDataState state = record.DataState;
                        switch (state)
                        {
                            case RolDataState.Uploaded:
                                temp.DataState = "已" + StaticName.Upload;
                                break;
                            case RolDataState.Confirmed:
                                temp.DataState = "已" + StaticName.Confirm;
                                break;
                            case RolDataState.Rejected:
                                temp.DataState = "已" + StaticName.Return;
                                break;
                            case RolDataState.PartRejected:
                                temp.DataState = "部分" + StaticName.Return;
                                break;
                            default:
                                temp.DataState = "未" + StaticName.Upload;
                                break;

                        }
                        myTableItemList.Add(temp);
                    }
                }
                else //获取最后一页
                    if ((statisticRecords.Count > 0) && (statisticRecords.Count <= pageSize))
                    {
                        // When everything fits on one page, all records are emitted whatever
                        // pageIndex holds; with no records the list stays empty.
                        for (int i = 0; i < statisticRecords.Count; i++)
                        {
                            MyTableItem temp = new MyTableItem();

                            var record = statisticRecords[i];
                            temp.Index = i + 1;

                            temp.Gid = record.EntityKey;
                            temp.EntityName = record.EntityTitle;
                            if (record.DataState == RolDataState.NotUpload)
                            {
                                temp.UploadTime = temp.ConfirmTime = temp.RejectTime = temp.FirstUploadTime = temp.LastUploadTime = temp.CheckStateButton = temp.CheckResultButton = temp.RejectFormsTotal = "——";
                            }
                            else
                            {
                                temp.UploadTime = record.UploadTimes.ToString();
                                temp.ConfirmTime = record.ConfirmTimes.ToString();
                                temp.RejectTime = record.RejectTimes.ToString();
                                temp.FirstUploadTime = record.FirstUploadTime.ToString();
                                temp.LastUploadTime = record.LastUploadTime.ToString();
                                temp.CheckStateButton = TranslateToStringCheckState(record.CheckState);
                                temp.RejectFormsTotal = string.Format("{0}/{1}", record.RejectFormCount, record.CurrentRejectFormCount);
                                temp.CheckResultButton = "查看";
                            }

                            RolDataState state = record.DataState;
                            switch (state)
                            {
                                case RolDataState.Uploaded:
                                    temp.DataState = "已" + StaticName.Upload;
                                    break;
                                case RolDataState.Confirmed:
                                    temp.DataState = "已" + StaticName.Confirm;
                                    break;
                                case RolDataState.Rejected:
                                    temp.DataState = "已" + StaticName.Return;
                                    break;
                                case RolDataState.PartRejected:
                                    temp.DataState = "部分" + StaticName.Return;
                                    break;
                                default:
                                    temp.DataState = "未" + StaticName.Upload;
                                    break;

                            }
                            myTableItemList.Add(temp);
                        }
                    }

                return myTableItemList;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获取待办事项
        /// </summary>
        /// <returns></returns>
        private List<WorkFlowToDoItem> GetTodoItems()
        {
            // Collects items from every to-do source registered with the integration point. Each
            // source fills its own list, which is then appended, so the result keeps source order.
            List<ToDoSource> sources = new List<ToDoSource>();
            List<WorkFlowToDoItem> totalItems = new List<WorkFlowToDoItem>();
            ToDoItemIntegration.Default.GetAllToDoSource(sources);
            foreach (ToDoSource source in sources)
            {
                List<WorkFlowToDoItem> items = new List<WorkFlowToDoItem>();
                source.GetAllToDoItems(Context, items);
                totalItems.AddRange(items);
            }
            return totalItems;
        }
        #endregion


        /// <summary>
        /// 初始化
        /// </summary>
        public void Init()
        {
            // Tabs and the initial toolbar state are set only on the first request, not on
            // postbacks, so later events keep the tab list and selection held in Provider.
            if (!IsPostBack)
            {

                ModelTDataUploadToolBar tb = Domain.FindModel("ModelNDataUploadToolBar").Origin<ModelTDataUploadToolBar>();
                Provider["ViewRejectForms"] = tb.IsUploadEachForm(TaskID);


                // Two flags give four tab sets: per-form uploading adds the partial-return tab
                // (TabItem6), and having to-do items adds the to-do tab (TabItem7). The first five
                // tabs are the same in all four, so indexes 0 to 4 mean the same tabs to
                // SampleWebTabImplOnClick.
                if ((bool)Provider["ViewRejectForms"])
                {
                    if (IsSupportUploadFlow())
                    {
                        Provider["Items"] = new TabItem[]{
                      new TabItem("TabItem1","未"+StaticName.Upload+"(不包含"+StaticName.Return+")",true),
                       new TabItem("TabItem2","已"+StaticName.Upload+"(不包含"+StaticName.Confirm+")",true),
                       new TabItem("TabItem3","已"+StaticName.Return,true),
                       new TabItem("TabItem4","已"+StaticName.Confirm,true),
                       new TabItem("TabItem5",StaticName.Upload+"统计",true),
                       new TabItem("TabItem6","部分"+StaticName.Return,true),
                       new TabItem("TabItem7","待办事项",true),
                      };
                    }
                    else
                    {
                        Provider["Items"] = new TabItem[]{
                      new TabItem("TabItem1","未"+StaticName.Upload+"(不包含"+StaticName.Return+")",true),
                       new TabItem("TabItem2","已"+StaticName.Upload+"(不包含"+StaticName.Confirm+")",true),
                       new TabItem("TabItem3","已"+StaticName.Return,true),
                       new TabItem("TabItem4","已"+StaticName.Confirm,true),
                       new TabItem("TabItem5",StaticName.Upload+"统计",true),
                       new TabItem("TabItem6","部分"+StaticName.Return,true),
                      };
                    }
                }
                else
                {
                    if (IsSupportUploadFlow())
                    {
                        Provider["Items"] = new TabItem[]{
                      new TabItem("TabItem1","未"+StaticName.Upload+"(不包含"+StaticName.Return+")",true),
                       new TabItem("TabItem2","已"+StaticName.Upload+"(不包含"+StaticName.Confirm+")",true),
                       new TabItem("TabItem3","已"+StaticName.Return,true),
                       new TabItem("TabItem4","已"+StaticName.Confirm,true),
                       new TabItem("TabItem5",StaticName.Upload+"统计",true),
                       new TabItem("TabItem7","待办事项",true),
                      };
                    }
                    else
                    {
                        Provider["Items"] = new TabItem[]{
                      new TabItem("TabItem1","未"+StaticName.Upload+"(不包含"+StaticName.Return+")",true),
                       new TabItem("TabItem2","已"+StaticName.Upload+"(不包含"+StaticName.Confirm+")", true),
                       new TabItem("TabItem3","已"+StaticName.Return,true),
                       new TabItem("TabItem4","已"+StaticName.Confirm,true),
                       new TabItem("TabItem5",StaticName.Upload+"统计",true),
                      };
                    }
                }
                //当点击刷新页面返回时为Tab索引，索引值为0-（Items.length-1）
                //其他值表示为未点击tab之前（ModelInit已运行过）
                Provider["SelectedIndex"] = 0;
                // The first tab is selected, so the toolbar starts with Upload set on and Confirm
                // and Reject set off, the same as the unuploaded-tab branch in
                // SampleWebTabImplOnClick.
                tb = Domain.FindModel("ModelNDataUploadToolBar").Origin<ModelTDataUploadToolBar>();
                tb.ItemStateSet("Upload", true, true);
                tb.ItemStateSet("Confirm", true, false);
                tb.ItemStateSet("Reject", true, false);
            }
        }

        private void SampleWebTabImplOnClick()
        {
            ModelTDataUploadToolBar tb = Domain.FindModel("ModelNDataUploadToolBar").Origin<ModelTDataUploadToolBar>();

            // The to-do tab sits at index 5 or 6 as the partial-return tab is shown or not; it is
            // known as 7 here and in the toolbar.
            TabItem[] items = Provider["Items"] as TabItem[];
            // Convert.ToInt32 turns a missing SelectedIndex into 0, which lands in the
            // unuploaded-tab branch.
            int selectedIndex = Convert.ToInt32(Provider["SelectedIndex"]);
            // The bounds check keeps the lookup inside the tab list. On a match, the stored
            // SelectedIndex itself is replaced by 7, so it stays 7 until the page sets a new
            // index.
            if (items != null && selectedIndex >= 0 && selectedIndex < items.Length && items[selectedIndex].Name == "TabItem7")
                Provider["SelectedIndex"] = 7;

            // Only the to-do and unuploaded branches set Submit and Return; every other branch
            // leaves them in whatever state an earlier event gave them.
            if (Convert.ToInt32(Provider["SelectedIndex"]) == 7)//ToDo
            {
                // 工具栏的状态
                tb.ItemStateSet("Upload", true, true);
                tb.ItemStateSet("Confirm", true, true);
                tb.ItemStateSet("Reject", true, true);
                tb.ItemStateSet("Submit", true, true);
                tb.ItemStateSet("Return", true, true);
            }

            else if (Convert.ToInt32(Provider["SelectedIndex"]) == 4)
            {
                //插入统计Tab后，需统计隐藏 转报部分退回 提交 退回
                tb.ItemStateSet("Upload", true, false);
                tb.ItemStateSet("Confirm", true, false);
                tb.ItemStateSet("Reject", true, false);
            }
            else if (Convert.ToInt32(Provider["SelectedIndex"]) == 0 | Convert.ToInt32(Provider["SelectedIndex"]) == -1)
            {//未属性页

                // -1 is treated the same as the first tab.
                tb.ItemStateSet("Upload", true, true);
                tb.ItemStateSet("Confirm", true, false);
                tb.ItemStateSet("Reject", true, false);
                tb.ItemStateSet("Submit", true, false);
                tb.ItemStateSet("Return", true, false);

            }
            else
            {
                switch (Convert.ToInt32(Provider["SelectedIndex"]))
                {
                    case 1://已上报
                        tb.ItemStateSet("Upload", true, false);
                        tb.ItemStateSet("Confirm", true, true);
                        tb.ItemStateSet("Reject", true, true);
                        break;
                    // Index 2 is the returned tab (TabItem3), where only Upload is set on.
                    case 2:
                        tb.ItemStateSet("Upload", true, true);
                        tb.ItemStateSet("Confirm", true, false);
                        tb.ItemStateSet("Reject", true, false);
                        break;
                    // Index 3 is the confirmed tab (TabItem4), where only Reject is set on.
                    case 3:
                        tb.ItemStateSet("Upload", true, false);
                        tb.ItemStateSet("Confirm", true, false);
                        tb.ItemStateSet("Reject", true, true);
                        break;
                    // Index 5, the partial-return tab when shown, and any other index fall here
                    // and get the same states as the uploaded tab.
                    default://默认
                        tb.ItemStateSet("Upload", true, false);
                        tb.ItemStateSet("Confirm", true, true);
                        tb.ItemStateSet("Reject", true, true);
                        break;
                }
            }

            HiddenToolbar();

        }
        private void HiddenToolbar()
        {
            IRunTimeViewController view = ViewDefinitionsManagerFactory.NewInstance().GetRuntimeViewController();

            var taskDefine = view.QueryTaskDefine(TaskID);
            // The run options are compared by exact equality, so only these four values match; a
            // value with any other combination of flags does not.
            if (taskDefine.RunOptions == TaskRunOptions.None || taskDefine.RunOptions == TaskRunOptions.EnterByTreeNode
                || taskDefine.RunOptions == TaskRunOptions.EnterByCatalog || taskDefine.RunOptions == (TaskRunOptions.CanOnlyDestinedEntity | TaskRunOptions.EnterByTreeNode))
            {
                ModelTDataUploadToolBar tb = Domain.FindModel("ModelNDataUploadToolBar").Origin<ModelTDataUploadToolBar>();
            }
        }

        /// <summary>
        /// 每页数量
        /// </summary>
        int pageSize = 30;
    }

}
