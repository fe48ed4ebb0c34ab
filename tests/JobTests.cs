/*
 * Drives the data-upload page through the portal's command lines, one test per job, and checks
 * what the toolbar, tab and dialog models publish in their providers. Open loads the entity tree,
 * the toolbar and the tabs for a unit. Later Run lines select rows, switch tabs or fire toolbar
 * commands, and the tests read back counts, grid rows, alert messages and tree state changes.
 * Setup steps and checks that need no page go straight through the upload manager and the host
 * store, so the page's results can be compared with the stored states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaltaFen.ROL.CS.DataState.CSModel;
using CaltaFen.ROL.DataState;
using CaltaFen.ROL.DataState.CSModel;
using CaltaFen.ROL.FmlCheck.CheckBusiness;
using CaltaFen.ROL.Portal.Modules.DataInput.FmlPlugin.DataUploadPlugin;
using CaltaFen.ROL.UI.Controls;
using CaltaFen.ROL.Workflow.Report.Comment;
using CaltaFen.ROL.Workflow.Report.ToDo;
using Xunit;

namespace Tests
{
    /// <summary>One test a job of the data-upload page, through the models as the example host joins them.</summary>
    public class JobTests : PortalTest
    {
        [Fact]
        public void ToolbarLoadsItemsCountsAndButtonStates()
        {
            Open();
            // The toolbar has 15 items. From unit A the scope is A and its three direct children,
            // and all four are not uploaded.
            Assert.Equal(15, ((ToolItem[])Bar["Items"]).Length);
            Assert.Equal(4, Counts["TotleNum"]);
            Assert.Equal(4, Counts["UnUploadNum"]);
            var enable = (Dictionary<string, bool>)Bar["EnableDic"];
            // With nothing uploaded, the upload buttons are on and confirm-all and return-all are
            // off.
            Assert.True(enable["Upload"]);
            Assert.True(enable["UploadAll"]);
            Assert.False(enable["ConfirmAll"]);
            Assert.False(enable["RejectAll"]);

            // Selecting A1, running Upload and then switching to the uploaded tab (index 1) moves
            // one unit from the not-uploaded count to the uploaded count and turns return-all on.
            Run("ModelNDataUploadTab Select SelectedKeys=A1");
            Run("ModelNDataUploadToolBar Command Command=Upload");
            Run("ModelNDataUploadTab Uploaded SelectedIndex=1");
            Assert.Equal(1, Counts["UploadNum"]);
            Assert.Equal(3, Counts["UnUploadNum"]);
            Assert.True(((Dictionary<string, bool>)Bar["EnableDic"])["RejectAll"]);
        }

        [Fact]
        public void TabsFollowPerFormUploadAndToDoSupport()
        {
            Open();
            var items = (TabItem[])Tab["Items"];
            // Task 1 with the host's work items gives six tabs, with no TabItem6. Task 1 does not
            // show returned forms.
            Assert.Equal(new[] { "TabItem1", "TabItem2", "TabItem3", "TabItem4", "TabItem5", "TabItem7" }, items.Select(i => i.Name));
            Assert.Equal(false, Tab["ViewRejectForms"]);
            Assert.Equal(0, Tab["SelectedIndex"]);
        }

        [Fact]
        public void UnitsNotUploadedArePagedFromTheScope()
        {
            Open();
            Upload("A2");
            // After A2 is uploaded, the not-uploaded grid holds the remaining direct-scope units
            // in tree order on one page.
            Run("ModelNDataUploadTab Un PageIndex=1");
            var rows = Grid;
            Assert.Equal(new[] { "A", "A1", "A3" }, rows.Select(r => r.Gid));
            Assert.All(rows, r => Assert.Equal("未上报", r.DataState));
            Assert.Equal(1, Tab["PageCount"]);

            // With all children included, the grid adds A11 and A12 after A1.
            Run("ModelNDataUploadTab Un ViewAllChildren=true");
            Assert.Equal(new[] { "A", "A1", "A11", "A12", "A3" }, Grid.Select(r => r.Gid));
        }

        [Fact]
        public void UnitsByStateShowTimesCountsAndAudit()
        {
            Open();
            Upload("A1", "A2");
            // On the uploaded tab filtered to the uploaded state, the first row's UploadTime shows
            // "1". The audit buttons follow the stored results: pass for A1 and error for A2.
            Run("ModelNDataUploadTab Uploaded SelectedIndex=1 State=Uploaded PageIndex=1");
            var rows = Grid;
            Assert.Equal(new[] { "A1", "A2" }, rows.Select(r => r.Gid));
            Assert.Equal("已上报", rows[0].DataState);
            Assert.Equal("1", rows[0].UploadTime);
            Assert.Equal("正确", rows[0].CheckStateButton);
            Assert.Equal("错误", rows[1].CheckStateButton);
            Assert.Equal(1, Tab["PageCount"]);

            // The all-state view lists the four direct-scope units with their states, and a
            // never-uploaded unit shows a dash as its time.
            Run("ModelNDataUploadTab All State=All");
            Assert.Equal(new[] { "未上报", "已上报", "已上报", "未上报" }, Grid.Select(r => r.DataState));
            Assert.Equal("——", Grid[0].UploadTime);
        }

        [Fact]
        public void AllUnitsTableShowsDashesForUnitsNeverUploaded()
        {
            Open();
            Upload("A1");
            // GetAllTableItem reads the page index from the provider, so the index is set before
            // the call.
            Tab["PageIndex"] = 1;
            List<MyTableItem> rows = TabModel.GetAllTableItem();
            Assert.Equal(new[] { "A", "A1", "A2", "A3" }, rows.Select(r => r.Gid));
            // Never-uploaded A shows dashes for both its first and last upload times, while A1 has
            // a real time.
            Assert.Equal("——", rows[0].FirstUploadTime);
            Assert.Equal("——", rows[0].LastUploadTime);
            Assert.NotEqual("——", rows[1].FirstUploadTime);
            Assert.Equal("已上报", rows[1].DataState);
            Assert.Equal(1, Tab["PageCount"]);
            Assert.Equal(1, Tab["PageIndex"]);
        }

        [Fact]
        public void AuditOfOneUnitListsItsErrors()
        {
            Open();
            // A2's audit lists two unhandled formula errors. A1's summary counts zero errors,
            // warnings and hints. An empty unit key yields the prompt to click a unit's audit
            // button.
            Run("ModelNDataUploadTab Check EntityId=A2");
            var errors = (List<IFormulaErrorInfo>)Tab["ErrorInfoUnhandle"];
            Assert.Equal(new[] { "资产合计 = 负债合计 + 所有者权益合计", "营业利润 >= 0" }, errors.Select(e => e.FormulaText));

            Run("ModelNDataUploadTab Check EntityId=A1");
            Assert.Equal("审核信息： 错误 0 条， 警告 0 条， 提示 0 条", Tab["ErrorInfo"]);
            Run("ModelNDataUploadTab Check EntityId=");
            Assert.Equal("请点击表格中单位的审核状态按钮进行查看", Tab["ErrorInfo"]);
        }

        [Fact]
        public void HistoryOfAReportFlowUnitListsItsFormsWithTheYearAndWorkflowComments()
        {
            Open();
            Run("ModelNDataUploadTab Select SelectedKeys=A3");
            // A3 is uploaded with forms 101 and 102. The group tag of that upload ties the added
            // workflow comment on form 102 to this operation.
            Run("ModelNDataUploadToolBar Upload FormList=101,102");
            string groupTag = Manager.GetOperateHistory(1, Period, Area, "A3", RolDataState.Uploaded)[0].GroupTag;
            Host.Comments.Add(new Comment { ActionId = 1, TaskId = 1, Period = Period, DataAreaCode = Area, EntityKey = "A3",
                GroupId = groupTag, Comment_FormIds = new List<int> { 102 }, Comment_Content = "利润下降" });
            Run("ModelNDataUploadTab OperateStatistics EntityId=A3 State=Uploaded");
            // A single history row shows the first upload, dated today, listing both forms with an
            // empty note for 101 and the workflow comment for 102.
            var row = Assert.Single((List<CSTableTool>)Tab["OperateStatistics"]);
            Assert.Equal("1", row.UploadCount);
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), row.UploadTime.Substring(0, 10));
            Assert.Equal(new[] { "资产负债表", "利润表" }, row.FormNames);
            Assert.Equal(new[] { "", "利润下降" }, row.Illustrates.Select(i => i.Trim()));
        }

        [Fact]
        public void ToDoItemsAndUploadFlowSupport()
        {
            Open();
            // The to-do job lists the two workflow nodes, and the flow job reports upload-flow
            // support.
            Run("ModelNDataUploadTab ToDo");
            var items = (List<WorkFlowToDoItem>)Tab["WorkFlowToDoItems"];
            Assert.Equal(new[] { "填报", "审核" }, items.Select(i => i.NodeTitle));
            Run("ModelNDataUploadTab Flow");
            Assert.Equal(true, Tab["IsSupportUploadFlow"]);
        }

        [Fact]
        public void UploadSelectedUnits()
        {
            Open();
            // Uploading two selected units gives the success message, reports both under key 2 of
            // the tree changes and clears the selection.
            Run("ModelNDataUploadTab Select SelectedKeys=A1,A2");
            Run("ModelNDataUploadToolBar Command Command=Upload");
            Assert.Equal(RolDataState.Uploaded, State("A1"));
            Assert.Equal(RolDataState.Uploaded, State("A2"));
            Assert.Equal("上报成功！", Bar["AlertMessage"]);
            Assert.Equal(new[] { "A1", "A2" }, ((Dictionary<int, string[]>)Bar["EntityTreeChangeState"])[2]);
            Assert.Empty((List<WebTableKey>)Tab["SelectedKeys"]);
        }

        [Fact]
        public void UploadAllReportsUnitsSkippedAfterTheDeadline()
        {
            // From A1, upload-all sends the children before the parent.
            Open(unit: "A1");
            Run("ModelNDataUploadToolBar Command Command=UploadAll");
            Assert.Equal("全部上报成功！", Bar["AlertMessage"]);
            Assert.Equal(new[] { "A12", "A11", "A1" }, ((Dictionary<int, string[]>)Bar["EntityTreeChangeState"])[2]);

            // A11 is returned and task 1's deadline is moved to yesterday before the page is
            // reopened at A.
            Manager.RejectBatch(Context, 1, Period, Area, new List<string> { "A11" }, "", true);
            Host.Deadlines[1] = DateTime.Now.AddDays(-1);
            Open();
            Run("ModelNDataUploadToolBar Command Command=UploadAll");
            // Three units fail on the deadline, matching the count of A, A2 and A3, the units
            // never uploaded. Returned A11 still goes up again, while A2 stays not uploaded.
            Assert.Equal("有3家单位上报失败，上报已经截止。其余上报成功。", Bar["AlertMessage"]);
            Assert.Equal(RolDataState.Uploaded, State("A11"));
            Assert.Equal(RolDataState.NotUpload, State("A2"));
        }

        [Fact]
        public void ConfirmSelectedUnitsOnTheUploadedTab()
        {
            Open();
            Upload("A1", "A2");
            // Index 1 selects the uploaded tab, where only the selected A1 is confirmed and A2
            // stays uploaded.
            Run("ModelNDataUploadTab Select SelectedIndex=1 SelectedKeys=A1");
            Run("ModelNDataUploadToolBar Command Command=Confirm NowCommentState=Confirm Comment=ok");
            Assert.Equal(RolDataState.Confirmed, State("A1"));
            Assert.Equal(RolDataState.Uploaded, State("A2"));
            Assert.Equal("确认成功！", Bar["AlertMessage"]);
            Assert.Equal(1, Counts["ConfirmNum"]);
        }

        [Fact]
        public void ConfirmAllConfirmsTheUploadedUnitsOfTheScope()
        {
            Open(unit: "A1");
            Upload("A11", "A12");
            // Confirm-all from A1 confirms the uploaded children and leaves A1, which is not
            // uploaded, alone.
            Run("ModelNDataUploadToolBar Command Command=ConfirmAll NowCommentState=ConfirmAll Comment=ok");
            Assert.Equal(RolDataState.Confirmed, State("A11"));
            Assert.Equal(RolDataState.Confirmed, State("A12"));
            Assert.Equal(RolDataState.NotUpload, State("A1"));
            Assert.Equal("全部确认成功！", Bar["AlertMessage"]);
        }

        [Fact]
        public void ReturnSelectedUnitsWholeOrByForms()
        {
            Open();
            Upload("A1", "A2");
            Run("ModelNDataUploadTab Select SelectedIndex=1 SelectedKeys=A1");
            // A whole return sets A1 to returned. A return with FormList only partly returns A2,
            // which the tree changes list under key 16.
            Run("ModelNDataUploadToolBar Command Command=Reject NowCommentState=Reject Comment=redo");
            Assert.Equal(RolDataState.Rejected, State("A1"));
            Assert.Equal("退回成功！", Bar["AlertMessage"]);

            Run("ModelNDataUploadTab Select SelectedKeys=A2");
            Run("ModelNDataUploadToolBar Command Command=Reject NowCommentState=Reject Comment=redo FormList=102");
            Assert.Equal(RolDataState.PartRejected, State("A2"));
            Assert.Equal(new[] { "A2" }, ((Dictionary<int, string[]>)Bar["EntityTreeChangeState"])[16]);
            Assert.Equal(1, Counts["RejectNum"]);
            Assert.Equal(1, Counts["PartialRejectNum"]);
        }

        [Fact]
        public void ReturnAllLeavesTheParentOut()
        {
            Open(unit: "A1");
            Run("ModelNDataUploadToolBar Command Command=UploadAll");
            // Return-all from A1 returns the children but leaves the parent A1 uploaded.
            Run("ModelNDataUploadToolBar Command Command=RejectAll NowCommentState=RejectAll Comment=redo");
            Assert.Equal(RolDataState.Rejected, State("A11"));
            Assert.Equal(RolDataState.Rejected, State("A12"));
            Assert.Equal(RolDataState.Uploaded, State("A1"));
            Assert.Equal("全部退回成功！", Bar["AlertMessage"]);
        }

        [Fact]
        public void WorkflowBatchRunsTheSelectedGroupsThatOfferTheAction()
        {
            Open();
            // Index 5 is the workflow tab, where keys 0 and 1 select the host's first two work
            // items.
            Run("ModelNDataUploadTab Select SelectedIndex=5 SelectedKeys=0,1");
            var enable = (Dictionary<string, bool>)Bar["EnableDic"];
            Assert.True(enable["Upload"] && enable["Submit"] && enable["Return"]);
            Run("ModelNDataUploadToolBar Command Command=Upload Comment=go");
            // Only the first work item offers upload at its activity, so it is done and the other
            // is reported as not handled.
            Assert.Equal("1 条上报成功。\n1 条未处理，不能对活动【审核】进行【上报】操作。", Bar["AlertMessage"]);
            Assert.True(Host.WorkItems[0].Done);
            Assert.False(Host.WorkItems[1].Done);
        }

        [Fact]
        public void ParentCheckBeforeReturningChildren()
        {
            Open();
            // The parent check run before returning children passes on the host data.
            Run("ModelNDataUploadToolBar CheckZhuJi");
            Assert.Equal("CheckPassed", Bar["AlertMessage"]);
        }

        [Fact]
        public void SelectionOfAReportFlowUnitNeedsAFormChoice()
        {
            Open();
            // A3 uses the report flow, so a selection that includes it needs a form choice.
            Run("ModelNDataUploadTab Select SelectedKeys=A1,A3");
            Run("ModelNDataUploadToolBar NeedSelectForm");
            Assert.Equal(true, Bar["NeedSelectForm"]);
        }

        [Fact]
        public void CommentDialogSendsTheCommentToTheDomain()
        {
            // The comment dialog posts one MSGComment to the domain, keyed by its type's full name
            // and carrying the dialog's comment, type and error flag.
            Run("ModelTDataUploadComment Comment ProviderComment=fine ProviderCommentType=Confirm HasError=true");
            var message = Assert.Single(Portal.Domain.Messages);
            Assert.Equal(typeof(MSGComment).FullName, message.Key);
            var comment = (MSGComment)message.Value;
            Assert.Equal("fine", comment.Comment);
            Assert.Equal("Confirm", comment.CommentType);
            Assert.True(comment.HasError);
        }

        [Fact]
        public void ReturnedFormsOfAUnitNowAndCounted()
        {
            Open();
            Upload("A1");
            // Forms 102 and 103 are returned, then 103 is uploaded, returned and uploaded again.
            // This leaves 102 pending, with return counts of 1 for 102 and 2 for 103.
            Manager.RejectBatch(Context, 1, new List<int> { 102, 103 }, Period, Area, new List<string> { "A1" }, "");
            Manager.UploadBatch(Context, 1, new List<int> { 103 }, Period, Area, new List<string> { "A1" }, "");
            Manager.RejectBatch(Context, 1, new List<int> { 103 }, Period, Area, new List<string> { "A1" }, "");
            Manager.UploadBatch(Context, 1, new List<int> { 103 }, Period, Area, new List<string> { "A1" }, "");

            string dialog = "ModelTCheckRejectForms CheckRejectForms TaskId=1 Period=202612 DataAreaCode={0} EntityKey=A1 PageIndex=0 SelectedIndex={1}";
            // SelectedIndex 1 lists the forms pending now, only 102. Index 0 lists every returned
            // form with its return count.
            Run(dialog, Area, 1);
            var now = (List<CheckRejectFormsItem>)Page("ModelTCheckRejectForms")["CheckRejectFormItems"];
            Assert.Equal(new[] { "利润表" }, now.Select(i => i.FormName));
            Run(dialog, Area, 0);
            var counted = (List<CheckRejectFormsItem>)Page("ModelTCheckRejectForms")["CheckRejectFormItems"];
            Assert.Equal(new[] { 102, 103 }, counted.Select(i => i.FormId));
            Assert.Equal(new[] { 1, 2 }, counted.Select(i => i.RejectTimes));
            Assert.Equal(1, Page("ModelTCheckRejectForms")["PageCount"]);
        }

        [Fact]
        public void PluginShowsTheTaskStatesOfAUnitAndItsChildren()
        {
            Open(unit: "A1");
            Upload("A11");
            // From A1, the plugin lists both tasks, A1 with its two children, and each unit's
            // state per task. In task 1 only A11 is uploaded, and task 2 also has three entries.
            Run("ModelTUploadPluginRejectComment Init PluginTask=1 Period=202612 DataAreaCode={0} EntityKey=A1", Area);
            var plugin = Page("ModelTUploadPluginRejectComment");
            Assert.Equal(new[] { "月报", "快报" }, (List<string>)plugin["TaskTitles"]);
            Assert.Equal(new[] { "一分公司", "一分公司甲厂", "一分公司乙厂" }, (List<string>)plugin["DirectChilds"]);
            var states = (ModelTUploadPluginRejectComment.CSTaskArray[][])plugin["TaskArray"];
            Assert.Equal(new[] { RolDataState.NotUpload, RolDataState.Uploaded, RolDataState.NotUpload },
                states[0].Select(s => (RolDataState)Enum.Parse(typeof(RolDataState), s.State)));
            Assert.Equal(3, states[1].Length);
        }

        [Fact]
        public void PluginOffersTheUploadedTasksOfAUnitBelowTheDirectChildren()
        {
            Open();
            Upload("A11");
            // A11 lies below A's direct children. The plugin offers task 1, where A11 is uploaded,
            // and marks the cache as not parent.
            Run("ModelTUploadPluginRejectComment InitReject PluginTask=1 Period=202612 DataAreaCode={0} EntityKey=A11", Area);
            var plugin = Page("ModelTUploadPluginRejectComment");
            Assert.Equal(new[] { "1" }, ((IList<CommonWebTableItem>)plugin["TaskItem"]).Select(i => i.Code));
            Assert.False(ParamCacheManager.GetCacheController().IsParent);
        }

        [Fact]
        public void PluginReturnSendsTheCommentsKeyedBySide()
        {
            Open();
            Upload("A11");
            Run("ModelTUploadPluginRejectComment InitReject PluginTask=1 Period=202612 DataAreaCode={0} EntityKey=A11", Area);
            // The TaskItem value "1:check" puts the comment "check" at Items[1][1] of the plugin's
            // return message.
            Run("ModelTUploadPluginRejectComment RejectSubmit TaskItem=1:check");
            var message = (MSGComment)Assert.Single(Portal.Domain.Messages).Value;
            Assert.Equal("DataUpLoadPlugin_Reject", message.Name);
            Assert.Equal("check", message.Items[1][1]);
        }
    }
}
