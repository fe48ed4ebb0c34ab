/*
 * Checks the tab model's layout, paging, history and audit rules by changing host data before Open
 * and reading the tab provider after each command. Tab counts depend on per-form tasks and work
 * items, and grids page at thirty rows. Failing queries reach the caller as exceptions with their
 * messages, and history rows name either the unit or its forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaltaFen.ROL.DataState;
using CaltaFen.ROL.DataState.CSModel;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>The tab model's layouts, paging, history layouts and audit paths.</summary>
    public class TabTests : PortalTest
    {
        [Theory]
        [InlineData(1, false, 5)]
        [InlineData(2, true, 7)]
        [InlineData(2, false, 6)]
        public void TabsPerFormUploadAndToDo(int taskId, bool withWorkItems, int tabs)
        {
            // Without work items one fewer tab shows. Task 2 adds one more tab and shows returned
            // forms.
            if (!withWorkItems)
                Host.WorkItems.Clear();
            Open(taskId);
            Assert.Equal(tabs, ((TabItem[])Tab["Items"]).Length);
            Assert.Equal(taskId == 2, Tab["ViewRejectForms"]);
        }

        [Fact]
        public void GridsArePagedByThirty()
        {
            // Thirty more direct children of A make a direct scope of 34 units.
            for (int i = 1; i <= 30; i++)
                Host.Units.Add(new UnitRow { EntityKey = "B" + i, Title = "B" + i, Parent = "A" });
            Open();
            Upload("A1", "B30");
            // With A1 and B30 uploaded, 32 units are left: A, A2, A3 and B1 to B29. Page 2 holds
            // rows 31 and 32, which are B28 and B29.
            Run("ModelNDataUploadTab Un PageIndex=2");
            Assert.Equal(2, Tab["PageCount"]);
            Assert.Equal(new[] { "B28", "B29" }, Grid.Select(r => r.Gid));

            Run("ModelNDataUploadTab Uploaded State=Uploaded PageIndex=1");
            Assert.Equal(1, Tab["PageCount"]);
            Assert.Equal(new[] { "A1", "B30" }, Grid.Select(r => r.Gid));

            // Page 2 of all units holds rows 31 to 34, B27 to B30, and the last of them is
            // uploaded.
            Tab["PageIndex"] = 2;
            List<MyTableItem> rows = TabModel.GetAllTableItem();
            Assert.Equal(new[] { 31, 32, 33, 34 }, rows.Select(r => r.Index));
            Assert.Equal("已上报", rows.Last().DataState);
        }

        [Fact]
        public void GridQueryFailuresReachTheCaller()
        {
            Open();
            Upload("A1");
            // Asking for page 2 of a one-page uploaded list fails. Clearing task 1's master
            // entities makes the not-uploaded query fail.
            Exception beyond = Assert.Throws<Exception>(() => Run("ModelNDataUploadTab Uploaded State=Uploaded PageIndex=2"));
            Assert.Equal("未能获取上报统计数据", beyond.Message);

            Host.Tasks.Single(t => t.ID == 1).MasterEntitiesID.Clear();
            Exception noUnits = Assert.Throws<Exception>(() => Run("ModelNDataUploadTab Un PageIndex=1"));
            Assert.Equal("未能获取未上报单位", noUnits.Message);
        }

        /// <summary>
        /// Runs the history job and returns its latest row.
        /// </summary>
        private CSTableTool History(string unit, string state)
        {
            Run("ModelNDataUploadTab OperateStatistics EntityId={0} State={1}", unit, state);
            return ((List<CSTableTool>)Tab["OperateStatistics"]).Last();
        }

        [Fact]
        public void HistoryOfAWholeUnitFlowShowsTheWholeComment()
        {
            Open();
            Manager.UploadBatch(Context, 1, Period, Area, new List<string> { "A1" }, "whole", true);
            CSTableTool row = History("A1", "Uploaded");
            // A whole upload names the unit and carries the whole comment.
            Assert.Equal(new[] { "单位" }, row.FormNames);
            Assert.Equal(new[] { "whole" }, row.Illustrates);
        }

        [Fact]
        public void HistoryOfAPerFormTaskShowsTheUnitThenOrOnlyTheForms()
        {
            Open(2);
            Manager.UploadBatch(Context, 2, Period, Area, new List<string> { "A1" }, "whole", true);
            Manager.RejectBatch(Context, 2, new List<int> { 101, 102 }, Period, Area, new List<string> { "A1" }, "forms");
            CSTableTool upload = History("A1", "Uploaded");
            Assert.Equal(new[] { "单位" }, upload.FormNames);
            Assert.Equal(new[] { "whole" }, upload.Illustrates);
            // A return by forms names each form with the shared comment.
            CSTableTool forms = History("A1", "PartRejected");
            Assert.Equal(new[] { "资产负债表", "利润表" }, forms.FormNames);
            Assert.Equal(new[] { "forms", "forms" }, forms.Illustrates);
        }

        [Fact]
        public void AuditWithoutFormulasOrWithTooManyErrorsSaysSo()
        {
            Open(2);
            // Task 2 has no audit formulas. With only one result kept in memory, A2's list is cut
            // to its first error.
            Run("ModelNDataUploadTab Check EntityId=A2");
            Assert.Equal("不包含任务审核公式，无法进行审核。", Tab["Info"]);

            Host.MaxKeepCheckResultsInMem = 1;
            Open();
            Run("ModelNDataUploadTab Check EntityId=A2");
            Assert.Equal("审核信息太多，只显示前1条!", Tab["Info"]);
        }
    }
}
