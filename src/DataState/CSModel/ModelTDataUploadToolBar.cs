/*
 * Drives a toolbar for uploading, confirming and returning reporting units' data. Init builds
 * counter labels and action buttons. Clicks read the selected unit keys and tab index from the
 * upload tab model, and the task, period, data area and current parent from the entity tree model.
 * They then call DataUploadManager batch operations, or, on tab index 7, run workflow actions over
 * the user's grouped work items. Confirm, return and workflow actions all pass through OnComment,
 * which picks the handler from a pending comment state or a stored action id. Results go back
 * through the provider: an alert text, an EntityTreeChangeState map from state code to unit keys,
 * button state maps, and a cleared selection, with counts re-queried through UpdateStatisticInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using CaltaFen.ROL.Definitions;
using CaltaFen.ROL.UI.EntityTree;
using CaltaFen.ROL.DataState;
using CaltaFen.ROL.Workflow.Report.Workflow;
using CaltaFen.ROL.Workflow.Report.WfForm;
using CaltaFen.ROL.UI.Controls;
using CaltaFen.ROL.UI.Controls.New;
using CaltaFen.ROL.UI.Core;
using CaltaFen.ROL.DataAccess;
using CaltaFen.ROL.DataState.DataContext;
using CaltaFen.ROL.DataState.Interface;
using CaltaFen.ROL.DataState.Type;
using CaltaFen.ROL.DataState.UploadFlowJudger;
using CaltaFen.ROL.StaticNames;
using com.jiuqi.dna.workflow.definition;
using com.jiuqi.dna.workflow.service;
using com.jiuqi.dna.workflow.engine;
using CaltaFen.Nep;
using CaltaFen.ROL.Workflow.Report.Action;
using CaltaFen.ROL.Workflow.Report.ToDo;
using CaltaFen.ROL.UI.Task;

namespace CaltaFen.ROL.DataState.CSModel
{
    public class ModelTDataUploadToolBar : WebToolbar
    {
        #region Private Members

        /// <summary>
        /// These names identify toolbar items in AddItem, serve as keys in the VisibleDic and
        /// EnableDic maps written by ItemStateSet, and address the counters in SetItemData;
        /// ItemName_Upload is also an Action name that runs Upload directly.
        /// </summary>
        private const string ItemName_Submit = "Submit";
        private const string ItemName_Return = "Return";
        private const string ItemName_Upload = "Upload";
        private const string ItemName_UploadAll = "UploadAll";
        private const string ItemName_Confirm = "Confirm";
        private const string ItemName_ConfirmAll = "ConfirmAll";
        private const string ItemName_Reject = "Reject";
        private const string ItemName_RejectAll = "RejectAll";
        private const string ItemName_TotleNum = "TotleNum";
        private const string ItemName_UploadNum = "UploadNum";
        private const string ItemName_UnUploadNum = "UnUploadNum";
        private const string ItemName_ConfirmNum = "ConfirmNum";
        private const string ItemName_PartialRejectNum = "PartialRejectNum";
        private const string ItemName_RejectNum = "RejectNum";
        private const string ItemName_Close = "Close";
        private const string ItemName_Refresh = "Refresh";
        /// <summary>
        /// 当前操作的实体KeyInfos
        /// </summary>
        private List<string> DataKeyInfos
        {
            // Rebuilt from the upload tab's SelectedKeys on every read by taking each key's Gid,
            // so it shows the selection at that moment and is empty after ClearTableSelectItem.
            // The getter always returns a new list; a missing SelectedKeys entry makes the foreach
            // throw instead of giving an empty list.
            get
            {
                var uploadTabModel = this.Domain.FindModel("ModelNDataUploadTab");
                var dataKeyInfos = new List<string>();
                foreach (var item in (List<WebTableKey>)uploadTabModel.Provider["SelectedKeys"])
                {
                    dataKeyInfos.Add(item.Gid);
                }
                return dataKeyInfos;
            }
        }
        /// <summary>
        /// 当前任务ID
        /// </summary>
        private int TaskID
        {
            get
            {
                // Any failure here, such as no entity tree model or no TaskInfo, surfaces as a
                // plain Exception with a fixed message, and the original exception type and
                // message are not kept.
                try
                {
                    var entityTreeModel = this.Domain.FindModel("ModelNDataInputEntityTree").Origin<CaltaFen.ROL.UI.EntityTree.New.DataInputEntityTreeModel>();
                    var taskInfo = entityTreeModel.Provider["TaskInfo"] as DataInputEntityTreeModel.TaskInfo;
                    return taskInfo.TaskId;
                }
                catch (Exception)
                {
                    throw new Exception("未能获取当前任务");
                }
            }
        }
        /// <summary>
        /// 当前时期
        /// </summary>
        private string Period
        {
            get
            {
                var entityTreeModel = this.Domain.FindModel("ModelNDataInputEntityTree").Origin<CaltaFen.ROL.UI.EntityTree.New.DataInputEntityTreeModel>();
                var taskInfo = entityTreeModel.Provider["TaskInfo"] as DataInputEntityTreeModel.TaskInfo;
                string period = taskInfo.PeriodKeyData;
                // A null or empty PeriodKeyData gives the empty string, so callers never see null;
                // unlike TaskID and DataArea, a failed lookup here is not rewrapped.
                if (period != null && period != string.Empty)
                {
                    return period;
                }
                return "";
            }
        }

        /// <summary>
        /// Data area code of the current task, read from the same TaskInfo as TaskID and Period;
        /// failures are rewrapped the same way as in TaskID.
        /// </summary>
        private string DataArea
        {
            get
            {
                try
                {
                    var entityTreeModel = this.Domain.FindModel("ModelNDataInputEntityTree").Origin<CaltaFen.ROL.UI.EntityTree.New.DataInputEntityTreeModel>();
                    var taskInfo = entityTreeModel.Provider["TaskInfo"] as DataInputEntityTreeModel.TaskInfo;
                    return taskInfo.DataAreaCode;
                }
                catch (Exception)
                {
                    throw new Exception("未能获取当前数据分区");
                }
            }
        }
        /// <summary>
        /// 上级实体
        /// </summary>
        private string ParentEntityKeyData
        {
            get
            {
                var entityTreeModel = this.Domain.FindModel("ModelNDataInputEntityTree").Origin<CaltaFen.ROL.UI.EntityTree.New.DataInputEntityTreeModel>();
                var parentEntity = entityTreeModel.Provider["CurrentEntity"] as CaltaFen.ROL.UI.EntityTree.New.EntityData;
                // A null EntityId yields "0", which OnUploadAll, OnConfirmAll, OnRejectAll and
                // their comment handlers take to mean that no parent unit is chosen, and they
                // refuse to run.
                string parent = parentEntity.EntityId ?? "0";
                return parent;
            }
        }

        /// <summary>
        /// 是否查找全部下级
        /// </summary>
        private bool ViewAllChildren
        {
            get
            {
                if (this.IsPostBack)//如果是返回后刷新界面则需要取得 树窗体是否 ，ViewAll 事件
                {
                    // On the first load the result is always false; only on postback is the upload
                    // tab's ViewAllChildren value used, and a null entry there also gives false.
                    // UpdateStatisticInfo passes this flag to the summary query.
                    var uploadModel = this.Domain.FindModel("ModelNDataUploadTab").Origin<ModelTDataUploadTab>();
                    if (uploadModel.Provider["ViewAllChildren"] != null)
                    {
                        return (bool)uploadModel.Provider["ViewAllChildren"];
                    }
                }
                return false;
            }
        }
        #endregion
        /// <summary>
        /// Nothing is kept between reads: every access runs GetAllWorkItemGroup again and stamps
        /// the current Context on each group, so two reads in one request may return different
        /// lists.
        /// </summary>
        List<WorkItemGroup> WfGroupItemsCache
        {
            get
            {
                //每个活动都应该重新取一下，因为要取当前待办人的权限信息
                List<WorkItemGroup> workItemGroups = GetAllWorkItemGroup();
                if (workItemGroups != null)
                {
                    foreach (WorkItemGroup workItem in workItemGroups)
                    {
                        workItem.Context = this.Context;
                    }
                }
                return workItemGroups;
            }
        }

        /// <summary>
        /// Init runs on every load, postbacks included; only the first load resets the button
        /// states and fills the counters.
        /// </summary>
        public override void Load()
        {
            this.Init();
        }

        /// <summary>
        /// WfOperate treats each selected key as a position in the list returned here, so the order
        /// produced by WorkItemGrouper is what links a selected row to its group.
        /// </summary>
        private List<WorkItemGroup> GetAllWorkItemGroup()
        {
            var ctrl = new WorkflowController();
            IList<KeyValuePair<ProcessInstance, IDictionary<string, string>>> filters;
            // The out parameter receives per-process-instance filter values, which are handed to
            // the grouper together with the work items.
            var allWorkItems = ctrl.QueryActiveWorkItemsByUserName(CaltaFen.Nep.Context.GetRolContext(this.Context).UserName, out filters);
            var wiGrouper = new WorkItemGrouper(this.Context);
            wiGrouper.Add(allWorkItems, filters);
            var groups = wiGrouper.GetAllGroups();
            return groups;
        }

        /// <summary>
        /// Named actions sent from the page. "Init" is accepted but does nothing, and unknown names
        /// are ignored. The Upload name calls Upload directly, so it skips the form-selection check
        /// that OnUpload performs.
        /// </summary>
        public override void Action(string name)
        {
            switch (name)
            {
                case "Init":
                    break;
                case "Command":
                    this.Command();
                    break;
                case "CheckZhuJi":
                    CheckZhuJi();
                    break;
                case ItemName_Upload:
                    Upload();
                    break;
                case "NeedSelectForm":
                    IsNeedSelectForm();
                    break;
            }
        }

        /// <summary>
        /// Sets NeedSelectForm to true as soon as one selected unit's upload type is not
        /// UploadForm, then stops scanning. It never writes false, so a true left from an earlier
        /// request stays. Example: keys A and B, where A judges UploadForm and B another type, give
        /// true after B is checked.
        /// </summary>
        public void IsNeedSelectForm()
        {
            int taskId = this.TaskID;
            string period = this.Period;
            if (this.DataKeyInfos != null)
            {
                UploadFlowType uploadFlowType = UploadFlowType.UploadForm;
                foreach (var item in this.DataKeyInfos)
                {
                    uploadFlowType = DataUploadManager.Instance.JudgeUploadType(taskId, period, item);
                    if (uploadFlowType != UploadFlowType.UploadForm)
                    {
                        this.Provider["NeedSelectForm"] = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// When the task's DataOptions require in-order upload, the current parent unit's own state
        /// is checked first, and an Upload or Confirm state blocks the action with a message. In
        /// every other case the alert receives the literal CheckPassed.
        /// </summary>
        private void CheckZhuJi()
        {
            var taskDataOpt = new DataOptions(this.TaskID);
            if (taskDataOpt.UploadInOrder)//如果为通过按各机构录入模式填报则要求主集必须已上报
            {
                var state = DataUploadManager.Instance.GetCurrentState(this.TaskID, this.Period, this.DataArea, this.ParentEntityKeyData);
                if (state == Constants.Upload || state == Constants.Confirm)
                {
                    this.SendMessage(string.Concat("请确保当前单位已", StaticName.Return, "，再", StaticName.Return, "下级单位！"));
                    return;
                }
            }
            this.SendMessage("CheckPassed");
        }

        /// <summary>
        /// Builds every toolbar item on each call: six non-clickable text counters, single-unit and
        /// batch action buttons, the workflow Submit and Return buttons, and Close. The batch
        /// buttons share the BatchOperate group with the grouptext style.
        /// </summary>
        public void Init()
        {
            //填报控制栏按钮

            //应填报数量
            ToolItem TotleNum = new ToolItem();
            TotleNum.Name = ItemName_TotleNum;
            TotleNum.Title = "应" + StaticName.Upload;
            TotleNum.CanClick = false;
            TotleNum.Style = "text";
            TotleNum.Target = "default";
            TotleNum.Width = 90;
            // Counters are text items with CanClick false and width 90; their numbers are filled
            // later by UpdateStatisticInfo through SetItemData.
            this.AddItem(TotleNum, OnReject);

            //已填报数量
            ToolItem UploadNum = new ToolItem();
            UploadNum.Name = ItemName_UploadNum;
            UploadNum.Title = "已" + StaticName.Upload;
            UploadNum.CanClick = false;
            UploadNum.Style = "text";
            UploadNum.Target = "default";
            UploadNum.Width = 90;
            this.AddItem(UploadNum, OnReject);

            //未填报数量
            ToolItem UnUploadNum = new ToolItem();
            UnUploadNum.Name = ItemName_UnUploadNum;
            UnUploadNum.Title = "未" + StaticName.Upload;
            UnUploadNum.CanClick = false;
            UnUploadNum.Style = "text";
            UnUploadNum.Target = "default";
            UnUploadNum.Width = 90;
            this.AddItem(UnUploadNum, OnReject);

            //已确认数量
            ToolItem ConfirmNum = new ToolItem();
            ConfirmNum.Name = ItemName_ConfirmNum;
            ConfirmNum.Title = "已" + StaticName.Confirm;
            ConfirmNum.CanClick = false;
            ConfirmNum.Style = "text";
            ConfirmNum.Target = "default";
            ConfirmNum.Width = 90;
            this.AddItem(ConfirmNum, OnReject);

            //已驳回数量
            ToolItem RejectNum = new ToolItem();
            RejectNum.Name = ItemName_RejectNum;
            RejectNum.Title = "已" + StaticName.Return;
            RejectNum.CanClick = false;
            RejectNum.Style = "text";
            RejectNum.Target = "default";
            RejectNum.Width = 90;
            this.AddItem(RejectNum, OnReject);

            //部分驳回数量
            ToolItem PartialRejectNum = new ToolItem();
            PartialRejectNum.Name = ItemName_PartialRejectNum;
            PartialRejectNum.Title = "部分" + StaticName.Return;
            PartialRejectNum.CanClick = false;
            PartialRejectNum.Style = "text";
            PartialRejectNum.Target = "default";
            PartialRejectNum.Width = 90;
            // The partial-reject counter is registered with a null handler, while the other five
            // counters are registered with OnReject.
            this.AddItem(PartialRejectNum, null);


            //操作按钮
            ToolItem Upload = new ToolItem();
            // Single-unit action buttons use the none style and act on the rows selected in the
            // upload tab.
            Upload.CanClick = true;
            Upload.Name = ItemName_Upload;
            Upload.Title = StaticName.Upload;
            Upload.Target = "action";
            Upload.Width = 50;
            Upload.ImageCssClass = "datainputdatainputupload";
            Upload.Style = "none";
            this.AddItem(Upload, OnUpload);

            // The Upload variable now points at a new ToolItem, so the item already added under
            // ItemName_Upload keeps its own settings; Confirm and Reject are reused the same way
            // below.
            Upload = new ToolItem();
            Upload.CanClick = true;
            Upload.Name = ItemName_UploadAll;
            Upload.Title = "全部" + StaticName.Upload;
            Upload.Target = "action";
            Upload.Width = 50;
            Upload.ImageCssClass = "datainputdatainputupload";
            Upload.Style = "grouptext";
            Upload.Group = "BatchOperate";
            this.AddItem(Upload, OnUploadAll);

            ToolItem Confirm = new ToolItem();
            Confirm.CanClick = true;
            Confirm.Name = ItemName_Confirm;
            Confirm.Title = StaticName.Confirm;
            Confirm.Target = "action";
            Confirm.Width = 50;
            Confirm.ImageCssClass = "datainputdatainputconfirm";
            Confirm.Style = "none";
            this.AddItem(Confirm, OnConfirm);

            Confirm = new ToolItem();
            Confirm.CanClick = true;
            Confirm.Name = ItemName_ConfirmAll;
            Confirm.Title = "全部" + StaticName.Confirm;
            Confirm.Target = "action";
            Confirm.Width = 60;
            Confirm.ImageCssClass = "datainputdatainputconfirm";
            Confirm.Style = "grouptext";
            Confirm.Group = "BatchOperate";
            this.AddItem(Confirm, OnConfirmAll);

            ToolItem Reject = new ToolItem();
            Reject.CanClick = true;
            Reject.Name = ItemName_Reject;
            Reject.Title = StaticName.Return;
            Reject.Target = "action";
            Reject.Width = 60;
            Reject.ImageCssClass = "datainputdatainputreject";
            Reject.Style = "none";
            this.AddItem(Reject, OnReject);

            // Submit and Return only record a workflow action id through OnSubmit and OnReturn and
            // have no batch counterpart.
            ToolItem Submit = new ToolItem();
            Submit.Name = ItemName_Submit;
            Submit.Title = "提交";
            Submit.CanClick = true;
            Submit.Target = "action";
            Submit.Width = 50;
            Submit.ImageCssClass = "datainputdatainputupload";
            Submit.Style = "none";
            this.AddItem(Submit, OnSubmit);

            ToolItem Return = new ToolItem();
            Return.Name = ItemName_Return;
            Return.Title = "驳回";
            Return.CanClick = true;
            Return.Target = "action";
            Return.Width = 50;
            Return.Style = "none";
            Return.ImageCssClass = "datainputdatainputreject";
            this.AddItem(Return, OnReturn);

            Reject = new ToolItem();
            Reject.CanClick = true;
            Reject.Name = ItemName_RejectAll;
            Reject.Title = "全部" + StaticName.Return;
            Reject.Target = "action";
            Reject.Width = 60;
            Reject.ImageCssClass = "datainputdatainputreject";
            Reject.Style = "grouptext";
            Reject.Group = "BatchOperate";
            this.AddItem(Reject, OnRejectAll);

            ToolItem Close = new ToolItem();
            Close.Name = ItemName_Close;
            Close.Title = "关闭";
            Close.CanClick = true;
            Close.Target = "action";
            Close.Width = 50;
            Close.ImageCssClass = "datainputdatainputclose";
            // Close is the only item given an explicit Order, the value "99999".
            Close.Order = "99999";
            this.AddItem(Close, OnClose);

            // The partial-reject counter is marked visible and enabled on every load, postbacks
            // included; the other items' states are written here only on the first load.
            this.ItemStateSet(ItemName_PartialRejectNum, true, true);
            if (!this.IsPostBack)
            {
                this.Update();
                // On the first load Upload is left enabled and every other action button is
                // visible but disabled; UpdateStatisticInfo then fills the counters and may enable
                // the batch buttons again from the counts.
                this.ItemStateSet(ItemName_Upload, true, true);
                this.ItemStateSet(ItemName_UploadAll, true, false);
                this.ItemStateSet(ItemName_Confirm, true, false);
                this.ItemStateSet(ItemName_ConfirmAll, true, false);
                this.ItemStateSet(ItemName_Reject, true, false);
                this.ItemStateSet(ItemName_RejectAll, true, false);
                this.ItemStateSet(ItemName_Submit, true, false);
                this.ItemStateSet(ItemName_Return, true, false);
                this.UpdateStatisticInfo();
            }
        }

        /// <summary>
        /// Clicking Close changes no server state.
        /// </summary>
        private void OnClose(string name)
        {
        }

        /// <summary>
        /// Stores the workflow submit action id before OnComment runs. That id is read back only
        /// when the upload tab index is 7; on other tabs OnComment needs a NowCommentState entry in
        /// the provider and throws without one.
        /// </summary>
        private void OnSubmit(string name)
        {
            this.Domain.SetUserData("NowCommantState", WorkflowConst.ActionId_Submit);
            this.OnComment();
            return;
        }

        /// <summary>
        /// Same flow as OnSubmit, using the reject-by action id.
        /// </summary>
        private void OnReturn(string name)
        {
            this.Domain.SetUserData("NowCommantState", WorkflowConst.ActionId_RejectBy);
            this.OnComment();
            return;
        }

        /// <summary>
        /// Upserts one item's visible and enabled flags into two dictionaries kept in the provider.
        /// If either dictionary is absent, both are replaced by new ones holding only this item, so
        /// all earlier entries are dropped. Example: with no maps yet, ItemStateSet(Upload, true,
        /// false) leaves VisibleDic {Upload: true} and EnableDic {Upload: false}.
        /// </summary>
        public void ItemStateSet(string itemName, bool visible, bool enable)
        {
            if (this.Provider["VisibleDic"] != null && this.Provider["EnableDic"] != null)
            {
                var visibleList = this.Provider["VisibleDic"] as Dictionary<string, bool>;
                var enableList = this.Provider["EnableDic"] as Dictionary<string, bool>;
                if (visibleList.ContainsKey(itemName))
                {
                    visibleList[itemName] = visible;
                }
                else
                {
                    visibleList.Add(itemName, visible);
                }
                this.Provider["VisibleDic"] = visibleList;
                if (enableList.ContainsKey(itemName))
                {
                    enableList[itemName] = enable;
                }
                else
                {
                    enableList.Add(itemName, enable);
                }
                this.Provider["EnableDic"] = enableList;
            }
            else
            {
                var visibleList = new Dictionary<string, bool>();
                var enableList = new Dictionary<string, bool>();
                visibleList.Add(itemName, visible);
                enableList.Add(itemName, enable);
                this.Provider["VisibleDic"] = visibleList;
                this.Provider["EnableDic"] = enableList;
            }
        }

        /// <summary>
        /// Records the workflow upload action id in the domain user data and runs OnComment, which
        /// on tab 7 reads the id back and hands it to WfOperate; WfReject and WfConfirm follow the
        /// same pattern.
        /// </summary>
        private void WfUpload()
        {
            this.Domain.SetUserData("NowCommantState", WorkflowConst.ActionId_Upload);
            this.OnComment();
            return;
        }

        /// <summary>
        /// Reject counterpart of WfUpload.
        /// </summary>
        private void WfReject()
        {
            this.Domain.SetUserData("NowCommantState", WorkflowConst.ActionId_Reject);
            this.OnComment();
            return;
        }
        /// <summary>
        /// Same test as IsNeedSelectForm, but the answer is returned instead of stored: true at the
        /// first selected unit whose upload type is not UploadForm, and false for an empty
        /// selection or when every unit uses UploadForm.
        /// </summary>
        private bool NeedSelectForm
        {
            get
            {
                int taskId = this.TaskID;
                string period = this.Period;
                UploadFlowType uploadFlowType;
                foreach (var item in this.DataKeyInfos)
                {
                    uploadFlowType = DataUploadManager.Instance.JudgeUploadType(taskId, period, item);
                    if (uploadFlowType != UploadFlowType.UploadForm)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Confirm counterpart of WfUpload, recording the check action id.
        /// </summary>
        private void WfConfirm()
        {
            this.Domain.SetUserData("NowCommantState", WorkflowConst.ActionId_Check);
            this.OnComment();
            return;
        }

        /// <summary>
        /// When any selected unit needs a form choice, NeedSelectForm is set and nothing is
        /// uploaded in this request. Only when every unit judges UploadForm does the method fall
        /// through to Upload.
        /// </summary>
        protected void OnUpload(string name)
        {
            int taskId = this.TaskID;
            string period = this.Period;
            if (this.DataKeyInfos != null)
            {
                UploadFlowType uploadFlowType = UploadFlowType.UploadForm;

                foreach (var item in this.DataKeyInfos)
                {

                    uploadFlowType = DataUploadManager.Instance.JudgeUploadType(taskId, period, item);

                    if (uploadFlowType != UploadFlowType.UploadForm)
                    {
                        this.Provider["NeedSelectForm"] = true;
                        return;
                    }
                }
            }
            Upload();//无窗体选择，直接全部上报
            return;

        }

        /// <summary>
        /// Acts on the upload tab index: 7 goes to the workflow path; -1, 0 and 2 run a batch
        /// upload of the selected units; any other index does nothing.
        /// </summary>
        private void Upload()
        {

            var uploadTabModel = this.Domain.FindModel("ModelNDataUploadTab");
            // Convert.ToInt32 turns a missing SelectedIndex into 0, so that case uploads.
            int index = Convert.ToInt32(uploadTabModel.Provider["SelectedIndex"]);
            // A non-empty FormList in this provider limits the upload to those forms. A null or
            // empty list uploads the whole unit through the other UploadBatch overload.
            var formList = this.Provider["FormList"] as List<int>;
            if (index == 7)
            {
                this.WfUpload();
                return;
            }
            else if (index == -1 || index == 0 || index == 2)
            {
                if (this.DataKeyInfos == null || this.DataKeyInfos.Count == 0)
                {
                    this.SendMessage("请先" + "选择单位！");
                    return;
                }

                // Index 2 skips the deadline check, so the upload still runs after the deadline on
                // that tab.
                if (index != 2 && !UpLoadDeadlineJudger.Instance.CanUpload(this.TaskID, this.Period))
                {
                    this.SendMessage(StaticName.Upload + "失败，" + StaticName.Upload + "已经截止。");
                    return;
                }

                try
                {
                    var selectedItems = this.DataKeyInfos;
                    string[] successUploadItems =
                        formList == null || formList.Count == 0 ?
                        DataUploadManager.Instance.UploadBatch(this.Context, this.TaskID, this.Period, this.DataArea, selectedItems, string.Empty, true) :
                        DataUploadManager.Instance.UploadBatch(this.Context, this.TaskID, formList, this.Period, this.DataArea, selectedItems, string.Empty);
                    // Counts are refreshed before the result message is written. If
                    // UpdateStatisticInfo sets its closed-period alert, the message set just after
                    // writes to the same AlertMessage key.
                    this.UpdateStatisticInfo();

                    string message;
                    // Failures are counted as selected minus succeeded: 5 selected units with 3
                    // keys returned report 2 failures. The selection is still intact here because
                    // ClearTableSelectItem runs only after the message is built.
                    if (successUploadItems.Length != this.DataKeyInfos.Count)
                    {//没成功
                        message = "操作已完成，" + (this.DataKeyInfos.Count - successUploadItems.Length) + "个单位" + StaticName.Upload + "失败。缺少相关权限或存在未" + StaticName.Upload + "的下级单位！";
                    }
                    else
                    {//成功
                        message = StaticName.Upload + "成功！";
                    }
                    this.SendMessage(message);
                    // The entity tree receives only the succeeded keys, under the Uploaded state
                    // code.
                    var treeChange = new Dictionary<int, string[]>();
                    treeChange.Add((int)RolDataState.Uploaded, successUploadItems);
                    this.Provider["EntityTreeChangeState"] = treeChange;
                    this.ClearTableSelectItem();
                }
                catch (DataUploadAuthorityException)
                {
                    // An authority exception ends the whole batch with one message, and there is
                    // no tree change and no selection clear.
                    this.SendMessage(StaticName.Upload + "失败，缺少相关权限或存在未" + StaticName.Upload + "的下级单位！");
                }
                catch (Exception ex)
                {
                    // Other errors go through SendException with the upload-failed prefix, and the
                    // selection is kept.
                    this.SendException(StaticName.Upload + "失败", ex);
                }
            }
            return;
        }

        /// <summary>
        /// Avoids repeating the prefix. A message that already starts with str is sent as is; any
        /// other non-empty message is sent as str + ":" + message; an empty message sends str
        /// alone. Example: str "P" and ex.Message "disk full" give "P:disk full".
        /// </summary>
        private void SendException(string str, Exception ex)
        {
            if (!string.IsNullOrEmpty(ex.Message))
            {
                if (ex.Message.StartsWith(str))
                {
                    SendMessage(ex.Message);
                    return;
                }
                else
                {
                    SendMessage(str + ":" + ex.Message);
                    return;
                }
            }
            SendMessage(str);
        }
        /// <summary>
        /// Uploads, in one OperateAll call, the units under the chosen parent that are in Original,
        /// Reject or PartialReject state. It needs a parent other than "0".
        /// </summary>
        private void OnUploadAll(string name)
        {
            string parentEntityKeyData = this.ParentEntityKeyData;
            if (parentEntityKeyData == "0")
            {
                this.SendMessage("请先选择一个上级单位！");
                return;
            }

            try
            {
                var hadUpdataExpire = false;
                int updataExpireCount = 0;
                List<string> operateEntitys = null;
                int uploadCount = 0;

                // The deadline is checked once for the whole run, not per unit.
                bool expire = !UpLoadDeadlineJudger.Instance.CanUpload(this.TaskID, this.Period);

                //根据不同的状态取得向下级进行批上报的条件
                var entitysState = new Dictionary<string, RolDataState>();
                operateEntitys = new List<string>();
                List<StatisticRecord> statisticRecord = DataUploadManager.Instance.GetStatisticsByState(
                    this.TaskID, this.Period, this.DataArea, Constants.Original, this.Context, parentEntityKeyData, true);
                for (int i = 0, len = statisticRecord.Count; i < len; i++)
                {
                    // Before the deadline, Original units join the list to operate on; after it
                    // they are only counted in updataExpireCount. Reject and PartialReject units
                    // below are always sent.
                    if (!expire)
                        operateEntitys.Add(statisticRecord[i].EntityKey);
                    else
                    {
                        hadUpdataExpire = true;
                        updataExpireCount++;
                    }
                    entitysState.Add(statisticRecord[i].EntityKey, Constants.Original);
                }

                statisticRecord = DataUploadManager.Instance.GetStatisticsByState(
                    this.TaskID, this.Period, this.DataArea, Constants.Reject, this.Context, parentEntityKeyData, true);
                for (int i = 0, len = statisticRecord.Count; i < len; i++)
                {
                    operateEntitys.Add(statisticRecord[i].EntityKey);
                    entitysState.Add(statisticRecord[i].EntityKey, Constants.Reject);
                }

                statisticRecord = DataUploadManager.Instance.GetStatisticsByState(
                    this.TaskID, this.Period, this.DataArea, Constants.PartialReject, this.Context, parentEntityKeyData, true);
                for (int i = 0, len = statisticRecord.Count; i < len; i++)
                {
                    operateEntitys.Add(statisticRecord[i].EntityKey);
                    entitysState.Add(statisticRecord[i].EntityKey, Constants.PartialReject);
                }

                // Upload and Confirm units only enter the state map, not the list to operate on.
                statisticRecord = DataUploadManager.Instance.GetStatisticsByState(
                    this.TaskID, this.Period, this.DataArea, Constants.Upload, this.Context, parentEntityKeyData, true);
                for (int i = 0, len = statisticRecord.Count; i < len; i++)
                {
                    entitysState.Add(statisticRecord[i].EntityKey, Constants.Upload);
                }

                statisticRecord = DataUploadManager.Instance.GetStatisticsByState(
                    this.TaskID, this.Period, this.DataArea, Constants.Confirm, this.Context, parentEntityKeyData, true);
                for (int i = 0, len = statisticRecord.Count; i < len; i++)
                {
                    entitysState.Add(statisticRecord[i].EntityKey, Constants.Confirm);
                }


                uploadCount = operateEntitys.Count;

                // uploadEntitys is a separate copy, and the messages below compare against
                // operateEntitys.Count.
                List<string> uploadEntitys = new List<string>(uploadCount);
                uploadEntitys.AddRange(operateEntitys);

                // The returned keys are treated below as the succeeded units, and they drive both
                // the message and the tree change.
                string[] result = DataUploadManager.Instance.OperateAll(Context, TaskID, Period, DataArea, parentEntityKeyData, entitysState, string.Empty, EntityOperateType.UploadAll, uploadEntitys, false);

                this.UpdateStatisticInfo();

                // After the deadline the skipped not-uploaded units are reported. Otherwise the
                // message reports against operateEntitys.Count.
                if (hadUpdataExpire && updataExpireCount != 0)
                    this.SendMessage(
                        "有" + updataExpireCount + "家单位" + StaticName.Upload + "失败，" +
                        StaticName.Upload + "已经截止。其余" + StaticName.Upload + "成功。");
                else
                {
                    string message;
                    // Example without a deadline: 3 Original units and 1 Reject unit give 4 to
                    // operate on, and 3 returned keys report 1 failure. After the deadline, 4
                    // Original units and 2 Reject units report 4 deadline failures whatever
                    // OperateAll returned.
                    if (result.Length != operateEntitys.Count)
                    {
                        message = "操作已完成，" + (operateEntitys.Count - result.Length) + "个单位" + StaticName.Upload + "失败。缺少相关权限或存在未" + StaticName.Upload + "的下级单位！";
                    }
                    else
                    {
                        message = "全部" + StaticName.Upload + "成功！";
                    }
                    this.SendMessage(message);
                }
                // The tree-change map carries the keys that succeeded, so the entity tree can
                // restyle only those units.
                var treeChange = new Dictionary<int, string[]>();
                treeChange.Add((int)RolDataState.Uploaded, result);
                this.Provider["EntityTreeChangeState"] = treeChange;
                this.ClearTableSelectItem();
            }
            catch (DataUploadAuthorityException)
            {
                this.SendMessage(StaticName.Upload + "失败，缺少相关权限");
            }
            catch (Exception ex)
            {
                this.SendException(StaticName.Upload + "失败", ex);
            }
        }

        /// <summary>
        /// Tab 7 runs the workflow check action. Otherwise a single Confirm needs a selection, and
        /// only tab index 1 continues; other tabs return silently. The dispatch to OnConfirmComment
        /// happens inside OnComment, which picks the handler from the provider's NowCommentState
        /// entry.
        /// </summary>
        protected void OnConfirm(string name)
        {
            IProvider uploadTabProvider = this.Domain.FindModel("ModelNDataUploadTab").Provider;
            int index = Convert.ToInt32(uploadTabProvider["SelectedIndex"]);
            if (index == 7)
            {
                WfConfirm();
                return;
            }
            else
            {
                if (name.Equals(ItemName_Confirm))
                {
                    if (DataKeyInfos.Count == 0)
                    {
                        SendMessage("请先选择单位！");
                        return;
                    }
                }
                if (!(Convert.ToInt32(uploadTabProvider["SelectedIndex"]) == 1))
                {
                    return;
                }
                OnComment();
                this.Domain.SetUserData("NowCommantState", name.Equals(ItemName_ConfirmAll) ? CommantState.ConfirmAll : CommantState.Confirm);
            }
            return;
        }

        /// <summary>
        /// Confirms the selected units with the given comment, using a copy of the selection.
        /// FormList chooses between whole-unit and per-form ConfirmBatch, as in Upload.
        /// </summary>
        private void OnConfirmComment(string comment)
        {
            try
            {
                var selectedItems = new List<string>(DataKeyInfos.Count);
                selectedItems.AddRange(DataKeyInfos);
                var formList = this.Provider["FormList"] as List<int>;
                string[] result = formList == null || formList.Count == 0 ?
                               DataUploadManager.Instance.ConfirmBatch(this.Context, TaskID, Period, DataArea, selectedItems, comment) :
                               DataUploadManager.Instance.ConfirmBatch(this.Context, TaskID, formList, Period, DataArea, selectedItems, comment);
                // A null result skips the statistics refresh and the message; an empty one reports
                // every selected unit as failed.
                if (result != null)
                {
                    this.UpdateStatisticInfo();

                    string message;
                    if (result.Length != DataKeyInfos.Count)
                    {
                        message = "操作已完成，" + (DataKeyInfos.Count - result.Length) + "个单位" + StaticName.Confirm + "失败，缺少相关权限！";
                    }
                    else
                    {
                        message = StaticName.Confirm + "成功！";
                    }
                    this.SendMessage(message);
                    var treeChange = new Dictionary<int, string[]>();
                    // With no succeeded keys, no tree map is published and the selection is not
                    // cleared, so the same units remain selected.
                    if (result.Length > 0)
                    {
                        treeChange.Add((int)RolDataState.Confirmed, result);
                        this.Provider["EntityTreeChangeState"] = treeChange;
                        this.ClearTableSelectItem();
                    }
                }
            }
            catch (DataUploadAuthorityException)
            {
                this.SendMessage(StaticName.Confirm + "失败，您没有权限进行这些操作！");
            }
            catch (Exception ex)
            {
                this.SendException(StaticName.Confirm + "失败", ex);
            }
            return;
        }

        /// <summary>
        /// Only checks for a parent and starts the comment flow; the units are gathered later in
        /// OnConfirmAllComment.
        /// </summary>
        private void OnConfirmAll(string name)
        {
            if (this.ParentEntityKeyData == "0")
            {
                this.SendMessage("请先选择一个上级单位！");
                return;
            }

            this.OnComment();
            this.Domain.SetUserData("NowCommantState", CommantState.ConfirmAll);
        }

        private void OnConfirmAllComment(string comment)
        {
            // Repeats the parent check, so this handler stops on its own whenever OnComment
            // dispatches to it without a parent.
            string parentEntityKeyData = this.ParentEntityKeyData;

            if (parentEntityKeyData == "0")
            {
                this.SendMessage("请先选择一个上级单位！");
                return;
            }

            try
            {
                var operateEntitys = new List<string>();
                // Only units in Upload state under the parent are confirmed, and no FormList is
                // applied here, unlike OnConfirmComment.
                List<StatisticRecord> statisticRecord = DataUploadManager.Instance.GetStatisticsByState(
                    this.TaskID, this.Period, this.DataArea, Constants.Upload, this.Context, parentEntityKeyData, true);
                for (int i = 0, len = statisticRecord.Count; i < len; i++)
                {
                    operateEntitys.Add(statisticRecord[i].EntityKey);
                }

                string[] result = DataUploadManager.Instance.ConfirmBatch(Context, this.TaskID, Period, DataArea, operateEntitys, comment);

                this.UpdateStatisticInfo();

                string message;
                // Example: 6 uploaded units and 4 returned keys report 2 failures. With no
                // uploaded units both counts are 0, and the all-succeeded message is shown.
                if (result.Length != operateEntitys.Count)
                {
                    message = "操作已完成，" + (operateEntitys.Count - result.Length) + "个单位" + StaticName.Confirm + "失败，缺少相关权限！";
                }
                else
                {
                    message = "全部" + StaticName.Confirm + "成功！";
                }
                this.SendMessage(message);
                var treeChange = new Dictionary<int, string[]>();
                treeChange.Add((int)RolDataState.Confirmed, result);
                this.Provider["EntityTreeChangeState"] = treeChange;
                this.ClearTableSelectItem();
            }
            catch (DataUploadAuthorityException)
            {
                this.SendMessage(StaticName.Confirm + "全部失败，您没有权限进行这些操作！");
            }
            catch (Exception ex)
            {
                this.SendException(StaticName.Confirm + "确认失败", ex);
            }
        }

        /// <summary>
        /// Handles the Reject button and is also the handler registered for five counters. Tab 7
        /// runs the workflow reject. Otherwise a single Reject needs a selection, and only tab
        /// indexes 1, 2, 3 and 6 continue to OnComment; any other index returns silently.
        /// </summary>
        protected void OnReject(string name)
        {
            IProvider uploadTabProvider = this.Domain.FindModel("ModelNDataUploadTab").Provider;
            if (Convert.ToInt32(uploadTabProvider["SelectedIndex"]) == 7)
            {
                WfReject();
                return;
            }
            else
            {
                if (name.Equals(ItemName_Reject))
                {
                    if (DataKeyInfos.Count == 0)
                    {
                        SendMessage("请先选择单位！");
                        return;
                    }
                }
                if (Convert.ToInt32(uploadTabProvider["SelectedIndex"]) != 1
                    && Convert.ToInt32(uploadTabProvider["SelectedIndex"]) != 3
                    && Convert.ToInt32(uploadTabProvider["SelectedIndex"]) != 2
                    && Convert.ToInt32(uploadTabProvider["SelectedIndex"]) != 6)
                {
                    return;
                }
                OnComment();
                this.Domain.SetUserData("NowCommantState", name.Equals(ItemName_RejectAll) ? CommantState.RejectAll : CommantState.Reject);
            }
            return;
        }

        /// <summary>
        /// Returns the selected units with the comment, per form when FormList is non-empty. Unlike
        /// OnConfirmComment, the selection is cleared whether or not any unit succeeded.
        /// </summary>
        private void OnRejectComment(string comment)
        {
            try
            {
                var selectedItems = new List<string>(DataKeyInfos.Count);
                selectedItems.AddRange(DataKeyInfos);
                var formList = this.Provider["FormList"] as List<int>;
                var dataOption = new DataOptions(TaskID);
                string[] result = formList == null || formList.Count == 0 ?
                             DataUploadManager.Instance.RejectBatch(this.Context, this.TaskID, Period, DataArea, selectedItems, comment, true) :
                             DataUploadManager.Instance.RejectBatch(this.Context, this.TaskID, formList, Period, DataArea, selectedItems, comment);
                this.UpdateStatisticInfo();
                string message;
                if (result.Length != DataKeyInfos.Count)
                {
                    message = "操作已完成，" + (DataKeyInfos.Count - result.Length) + "个单位" + StaticName.Return + "失败，缺少相关权限！";
                }
                else
                {
                    message = StaticName.Return + "成功！";
                }
                this.SendMessage(message);
                var treeChange = new Dictionary<int, string[]>();
                if (result.Length > 0)
                {

                    // States are read back after the reject, and states[i] is matched to result[i]
                    // by position. Example: result [A, B] with states [Reject, PartialReject]
                    // gives Rejected [A] and PartRejected [B]; any state other than Reject counts
                    // as partial.
                    var states = DataUploadManager.Instance.GetEntitiesState(this.TaskID, this.Period, this.DataArea, result);
                    var rejectedUnits = new List<string>();
                    var partRejectedUnits = new List<string>();
                    for (int i = 0; i < result.Length; i++)
                    {
                        if (states[i] == Constants.Reject)
                            rejectedUnits.Add(result[i]);
                        else
                            partRejectedUnits.Add(result[i]);
                    }
                    // Wholly returned units go under Rejected, partly returned ones under
                    // PartRejected.
                    if (rejectedUnits.Count > 0)
                        treeChange.Add((int)RolDataState.Rejected, rejectedUnits.ToArray());
                    if (partRejectedUnits.Count > 0)
                        treeChange.Add((int)RolDataState.PartRejected, partRejectedUnits.ToArray());
                    this.Provider["EntityTreeChangeState"] = treeChange;
                }
                this.ClearTableSelectItem();
            }
            catch (DataUploadAuthorityException)
            {
                this.SendMessage(StaticName.Return + "失败，您没有权限进行这些操作！");
            }
            catch (Exception ex)
            {
                this.SendException(StaticName.Return + "失败", ex);
            }
            return;
        }

        /// <summary>
        /// Like OnConfirmAll: it checks for a parent and starts the comment flow, and
        /// OnRejectAllComment gathers the units.
        /// </summary>
        private void OnRejectAll(string name)
        {
            if (this.ParentEntityKeyData == "0")
            {
                this.SendMessage("请先选择一个上级单位！");
                return;
            }
            this.OnComment();
            this.Domain.SetUserData("NowCommantState", CommantState.RejectAll);
        }

        /// <summary>
        /// Returns, in one OperateAll call with the comment, every unit under the parent in
        /// Confirm, Upload or PartialReject state. Original and Reject units only enter the state
        /// map.
        /// </summary>
        private void OnRejectAllComment(string comment)
        {
            string parentEntityKeyData = this.ParentEntityKeyData;

            if (parentEntityKeyData == "0")
            {
                this.SendMessage("请先选择一个上级单位！");
                return;
            }

            try
            {
                var operateEntitys = new List<string>();
                var entitysState = new Dictionary<string, RolDataState>();
                var statisticRecord = DataUploadManager.Instance.GetStatisticsByState(
                    this.TaskID, this.Period, this.DataArea, Constants.Confirm, this.Context, parentEntityKeyData, true);
                for (int i = 0, len = statisticRecord.Count; i < len; i++)
                {
                    operateEntitys.Add(statisticRecord[i].EntityKey);
                    entitysState.Add(statisticRecord[i].EntityKey, Constants.Confirm);
                }

                statisticRecord = DataUploadManager.Instance.GetStatisticsByState(
                    this.TaskID, this.Period, this.DataArea, Constants.Upload, this.Context, parentEntityKeyData, true);
                for (int i = 0, len = statisticRecord.Count; i < len; i++)
                {
                    operateEntitys.Add(statisticRecord[i].EntityKey);
                    entitysState.Add(statisticRecord[i].EntityKey, Constants.Upload);
                }

                statisticRecord = DataUploadManager.Instance.GetStatisticsByState(
                    this.TaskID, this.Period, this.DataArea, Constants.PartialReject, this.Context, parentEntityKeyData, true);
                for (int i = 0, len = statisticRecord.Count; i < len; i++)
                {
                    operateEntitys.Add(statisticRecord[i].EntityKey);
                    entitysState.Add(statisticRecord[i].EntityKey, Constants.PartialReject);
                }

                statisticRecord = DataUploadManager.Instance.GetStatisticsByState(
                    this.TaskID, this.Period, this.DataArea, Constants.Original, this.Context, parentEntityKeyData, true);
                for (int i = 0, len = statisticRecord.Count; i < len; i++)
                {
                    entitysState.Add(statisticRecord[i].EntityKey, Constants.Original);
                }

                statisticRecord = DataUploadManager.Instance.GetStatisticsByState(
                    this.TaskID, this.Period, this.DataArea, Constants.Reject, this.Context, parentEntityKeyData, true);
                for (int i = 0, len = statisticRecord.Count; i < len; i++)
                {
                    entitysState.Add(statisticRecord[i].EntityKey, Constants.Reject);
                }

                // The parent itself is taken out of the list to operate on if a query returned it.
                // List.Remove drops only its first occurrence, and the parent stays in
                // entitysState.
                if (operateEntitys.Contains(parentEntityKeyData))
                {
                    operateEntitys.Remove(parentEntityKeyData);
                }

                var uploadEntitys = new List<string>(operateEntitys.Count);
                uploadEntitys.AddRange(operateEntitys);

                string[] result = DataUploadManager.Instance.OperateAll(Context, TaskID, Period, DataArea, parentEntityKeyData, entitysState, comment, EntityOperateType.RejectAll, uploadEntitys, false);

                this.UpdateStatisticInfo();
                // When both counts are zero there was nothing to return. Otherwise failures are
                // the units operated on minus the returned keys: 5 units with 5 returned keys give
                // the all-succeeded message.
                if (result.Length == 0 && operateEntitys.Count == 0)
                {
                    this.SendMessage("没有可以" + StaticName.Return + "的下级单位。");
                }
                else
                {
                    this.SendMessage(result.Length != operateEntitys.Count
                                 ? "操作已完成，" + (operateEntitys.Count - result.Length) + "个单位" + StaticName.Return + "失败，缺少相关权限！"
                                 : "全部" + StaticName.Return + "成功！"
                        );
                }
                var treeChange = new Dictionary<int, string[]>();
                // All returned keys are published under Rejected, without the Reject and
                // PartialReject split done in OnRejectComment.
                treeChange.Add((int)RolDataState.Rejected, result);
                this.Provider["EntityTreeChangeState"] = treeChange;
                this.ClearTableSelectItem();
            }
            catch (DataUploadAuthorityException)
            {
                this.SendMessage(StaticName.Return + "失败，您没有权限进行这些操作！");
            }
            catch (Exception ex)
            {
                this.SendException("全部" + StaticName.Return + "失败", ex);
            }

        }
        /// <summary>
        /// Runs the pending operation once a comment is available. Off tab 7, the provider's
        /// NowCommentState selects one of the four confirm or reject handlers, and a missing state
        /// throws. On tab 7, the action id comes from the domain user data, and a null comment
        /// becomes the empty string.
        /// </summary>
        protected void OnComment()
        {
            IProvider uploadTabProvider = this.Domain.FindModel("ModelNDataUploadTab").Provider;
            int index = Convert.ToInt32(uploadTabProvider["SelectedIndex"]);
            if (index != 7)//非工作项批处理
            {
                if (this.Provider["NowCommentState"] != null)
                {
                    // The stored value must be a CommantState; any other type throws
                    // InvalidCastException. The provider's Comment must also be set on this path,
                    // because ToString is called on it without a null check.
                    var state = (CommantState)this.Provider["NowCommentState"];
                    if (state == CommantState.Confirm)
                        OnConfirmComment(this.Provider["Comment"].ToString());
                    else if (state == CommantState.ConfirmAll)
                        OnConfirmAllComment(this.Provider["Comment"].ToString());
                    else if (state == CommantState.Reject)
                        OnRejectComment(this.Provider["Comment"].ToString());
                    else if (state == CommantState.RejectAll)
                        OnRejectAllComment(this.Provider["Comment"].ToString());
                    // Cleared after the handler returns, so a later call does not repeat it; a
                    // state matching none of the four branches is cleared too, while an exception
                    // from the Comment lookup leaves it set.
                    this.Provider["NowCommentState"] = null;
                }
                else
                    throw new Exception("系统确认标志错误");
            }
            else//工作项批处理
            {
                // Convert.ToInt32 maps missing user data to 0.
                int actionId = Convert.ToInt32(this.Domain.GetUserData("NowCommantState"));
                string comment = "";
                if (this.Provider["Comment"] == null)
                {
                    comment = "";
                }
                else
                {
                    comment = this.Provider["Comment"].ToString();
                }
                WfOperate(actionId, comment);
            }
        }
        /// <summary>
        /// Runs one workflow action over the selected work-item groups and reports how many
        /// succeeded, failed or were skipped for lack of permission.
        /// </summary>
        private void WfOperate(int actionId, string comment)
        {
            string actionName = string.Empty;
            // The group list is queried before the selection check, so the query runs even when
            // nothing is selected.
            List<WorkItemGroup> wfItemGroups = WfGroupItemsCache;
            // Turns the action id into the name used in the messages; an id outside these five
            // cases leaves the name empty.
            switch (actionId)
            {
                case WorkflowConst.ActionId_Upload://填报
                    actionName = StaticName.Upload;
                    break;
                case WorkflowConst.ActionId_Check://确认
                    actionName = StaticName.Confirm;
                    break;
                case WorkflowConst.ActionId_Reject://驳回
                    actionName = StaticName.Return;
                    break;
                case WorkflowConst.ActionId_Submit:
                    actionName = "提交";
                    break;
                case WorkflowConst.ActionId_RejectBy:
                    actionName = "驳回";
                    break;
            }

            List<string> selectIndexs = DataKeyInfos;
            // An empty selection stops here with a message, before any action runs.
            if (selectIndexs == null || selectIndexs.Count == 0)
            {
                this.SendMessage("请先选择待办事项！");
                return;//没有选择
            }

            // An empty group list leaves nothing to match the selection against, so the run stops
            // with a refresh hint.
            if (wfItemGroups == null || wfItemGroups.Count <= 0)
            {
                //缓存丢失
                this.SendMessage("错误：待办事项缓存丢失，请刷新重试！");
                return;
            }

            List<WorkItemGroup> groups = new List<WorkItemGroup>(wfItemGroups.Count);
            foreach (var index in selectIndexs)
            {
                // On this path each selected key is parsed as an integer position in the freshly
                // queried group list. A non-numeric key throws FormatException, and a position
                // past the end throws ArgumentOutOfRangeException; neither is caught here.
                groups.Add(wfItemGroups[int.Parse(index)]);
            }
            //过滤掉没有相关工作项入口权限的待办
            var dutyInfo = new StringBuilder();
            // Groups without a usable entry for this action are dropped, and their node titles are
            // collected into dutyInfo for the message.
            var workItemsInfos = FilterWfGroup(groups, actionId, dutyInfo);
            int successItemCount = 0;//成功执行的待办个数
            foreach (var workItemsInfo in workItemsInfos)
            {
                // Each permitted group runs through its own ActionBATRunner with the shared
                // comment, and each Run returning true counts as one success.
                var runner = new ActionBATRunner(ActionManager.FindById(actionId), workItemsInfo, this.Context);
                runner.MultiComment = comment;
                if (runner.Run())
                {
                    ++successItemCount;
                }
            }

            StringBuilder messageSb = new StringBuilder();//叙述性提示
            // Example: 5 selected, 4 permitted and 3 run successfully give "3 succeeded", "1
            // failed" and "1 not processed" naming the denied node titles. When all 5 succeed,
            // only the all-succeeded line appears.
            if (successItemCount == groups.Count)
            {
                messageSb.AppendFormat("全部{0}成功！", actionName);
            }
            else
            {
                messageSb.AppendFormat("{0} 条{1}成功。\n", successItemCount, actionName);
                if (workItemsInfos.Count > successItemCount)
                {
                    messageSb.AppendFormat("{0} 条{1}失败。\n", workItemsInfos.Count - successItemCount, actionName);
                }
                if (groups.Count > workItemsInfos.Count)
                {//过滤掉没有相关权限的待办
                    messageSb.AppendFormat("{0} 条未处理，不能对活动{2}进行【{1}】操作。", groups.Count - workItemsInfos.Count, actionName, dutyInfo);
                }
            }

            // The selection is cleared after the message, however many items succeeded.
            this.SendMessage(messageSb.ToString());
            this.ClearTableSelectItem();
        }

        /// <summary>
        /// Re-queries the counts for the current parent with the ViewAllChildren flag, writes them
        /// into the six counters, and re-derives the batch buttons' enabled state.
        /// </summary>
        public void UpdateStatisticInfo()
        {
            var result = DataUploadManager.Instance.GetStatisticsSummary(this.TaskID, this.Period, this.DataArea, Context, ParentEntityKeyData, ViewAllChildren);
            int totleCount = result.TotleCount;
            int uploadCount = result.UploadCount;
            int originalCount = result.OriginalCount;
            int confirmCount = result.ConfirmCount;
            int rejectCount = result.RejectCount;
            int partialRejectCount = result.PartialRejectCount;

            base.SetItemData(ItemName_TotleNum, totleCount);
            base.SetItemData(ItemName_UploadNum, uploadCount);
            base.SetItemData(ItemName_UnUploadNum, originalCount);
            base.SetItemData(ItemName_ConfirmNum, confirmCount);
            base.SetItemData(ItemName_RejectNum, rejectCount);
            base.SetItemData(ItemName_PartialRejectNum, partialRejectCount);

            // UploadAll is enabled while any unit is Original, Reject or PartialReject. ConfirmAll
            // is enabled only when some units are uploaded and none are Original or Reject;
            // PartialReject does not block it. RejectAll is enabled while any unit is Upload,
            // Confirm or PartialReject. Example: Upload 3, Original 0, Reject 0, PartialReject 1
            // enables all three.
            ItemStateSet(ItemName_UploadAll, true, originalCount != 0 || rejectCount != 0 || partialRejectCount != 0);
            ItemStateSet(ItemName_ConfirmAll, true, uploadCount != 0 && originalCount == 0 && rejectCount == 0);
            ItemStateSet(ItemName_RejectAll, true, uploadCount != 0 || confirmCount != 0 || partialRejectCount != 0);

            var runtimeViewController = ViewDefinitionsManagerFactory.NewInstance().GetRuntimeViewController();
            // A period closed for writing disables the six upload, confirm and reject buttons,
            // leaves Submit and Return as they were, and sets an alert. This runs after the enable
            // rules above, so it overrides them.
            if (!runtimeViewController.IsCurrentPeriodCanWrite(this.TaskID, this.Period))
            {
                ItemStateSet(ItemName_Upload, true, false);
                ItemStateSet(ItemName_Confirm, true, false);
                ItemStateSet(ItemName_Reject, true, false);
                ItemStateSet(ItemName_UploadAll, true, false);
                ItemStateSet(ItemName_ConfirmAll, true, false);
                ItemStateSet(ItemName_RejectAll, true, false);
                this.SendMessage("当前任务在此时期下填报功能关闭，不能进行" + StaticName.Upload + "！");
            }
            else
            {
                // When the LTParentTask setting is configured, the eight action buttons are hidden
                // through the base SetVisable.
                if (UploadPluginStatus())
                    SetButtonVisible(false);
            }
        }



        /// <summary>
        /// 过滤有权限执行的待办
        /// </summary>
        /// <param name="dutyInfo">输出没有权限执行的活动信息</param>
        private List<WorkItemsInfo> FilterWfGroup(List<WorkItemGroup> workItemGroups, int actionId, StringBuilder dutyInfo)
        {
            // Denied node titles are written once each as 【title】 followed by a comma, and the
            // last comma is trimmed. Example: denied groups titled A, B and A give "【A】,【B】".
            var dutys = new HashSet<string>();
            var workItemsInfos = new List<WorkItemsInfo>(workItemGroups.Count);
            foreach (var workItemGroup in workItemGroups)
            {
                var workItemsInfo = new WorkItemsInfo(workItemGroup);
                // A group counts as permitted only when its WorkItemsInfo finds action data for
                // this id and that data is Usable; a missing entry counts as denied.
                var actionData = workItemsInfo.FindActionDataByActionId(actionId);
                if (actionData != null && actionData.Usable)
                {
                    //有相关权限
                    workItemsInfos.Add(workItemsInfo);
                }
                else
                {
                    var duty = workItemGroup.NodeTitle;
                    if (!dutys.Contains(duty))
                    {
                        dutyInfo.AppendFormat("【{0}】,", duty);
                        dutys.Add(duty);
                    }
                }
            }
            if (dutyInfo.Length > 0)
            {
                dutyInfo.Remove(dutyInfo.Length - 1, 1);
            }
            return workItemsInfos;
        }
        /// <summary>
        /// 设置工具栏按钮是否可视
        /// </summary>
        public void SetButtonVisible(bool isVisible)
        {
            // Covers the eight action buttons; the counters and Close keep their visibility.
            base.SetVisable(ItemName_Upload, isVisible);
            base.SetVisable(ItemName_UploadAll, isVisible);
            base.SetVisable(ItemName_Confirm, isVisible);
            base.SetVisable(ItemName_ConfirmAll, isVisible);
            base.SetVisable(ItemName_Reject, isVisible);
            base.SetVisable(ItemName_RejectAll, isVisible);
            base.SetVisable(ItemName_Submit, isVisible);
            base.SetVisable(ItemName_Return, isVisible);
        }

        public bool UploadPluginStatus()
        {
            // Returns true for any non-empty LTParentTask app setting other than "0"; a missing
            // setting, an empty one or "0" gives false.
            string ParentCode = string.IsNullOrEmpty(ConfigurationManager.AppSettings["LTParentTask"]) ? "0" : ConfigurationManager.AppSettings["LTParentTask"];

            if (ParentCode == "0")
            {
                return false;
            }
            return true;
        }

        public bool IsUploadEachForm(int taskId)
        {
            try
            {
                IRunTimeViewController dotNetRunTimeController = ViewDefinitionsManagerFactory.NewInstance().GetRuntimeViewController();
                TaskDefine taskdefine = dotNetRunTimeController.QueryTaskDefine(taskId);

                // True only for these three RunOptions values; any exception during the lookup,
                // including a null task definition, also returns false.
                if (taskdefine.RunOptions == TaskRunOptions.DisableSec7
                    || taskdefine.RunOptions == TaskRunOptions.OnlyFillSelf
                    || taskdefine.RunOptions == TaskRunOptions.FillMerge)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void SendMessage(string message)
        {
            // Null or empty messages are dropped, leaving any earlier AlertMessage in place;
            // otherwise each call writes the same key.
            if (!string.IsNullOrEmpty(message))
                this.Provider["AlertMessage"] = message;
        }

        private void ClearTableSelectItem()
        {
            // A fresh empty list is stored, so later DataKeyInfos reads return an empty list
            // rather than throwing.
            this.Domain.FindModel("ModelNDataUploadTab").Provider["SelectedKeys"] = new List<WebTableKey>();
        }
    }
}
