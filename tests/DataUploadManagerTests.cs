/*
 * Exercises the upload manager directly on the example host's units tree. Each test works in a
 * data area of its own, so every unit starts out not uploaded. State changes go through
 * UploadBatch, ConfirmBatch, RejectBatch and OperateAll, and are read back through the state,
 * statistics, paging and history queries. The batch calls return the keys of the units they
 * changed, so an empty result marks a refused transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaltaFen.ROL.DataState;
using CaltaFen.ROL.DataState.DataContext;
using CaltaFen.ROL.DataState.Type;
using CaltaFen.ROL.DataState.UploadFlowJudger;
using CaltaFen.ROL.FmlCheck;
using Xunit;

namespace Tests
{
    /// <summary>The upload manager's rules, on the example's units tree: A (A1 (A11, A12), A2, A3).</summary>
    public class DataUploadManagerTests : PortalTest
    {
        private static List<string> Units(params string[] keys)
        {
            return keys.ToList();
        }

        /// <summary>
        /// Reads one unit's statistics row from task 1 over all states and A's whole descendant
        /// scope, so any unit of the tree can be found.
        /// </summary>
        private StatisticRecord Record(string unit)
        {
            return Manager.GetStatisticsByState(1, Period, Area, RolDataState.All, Context, "A", true).Single(r => r.EntityKey == unit);
        }

        [Fact]
        public void StatesChangeOnlyFromTheirAllowedStates()
        {
            // A unit that is not yet uploaded can be neither confirmed nor returned, and both
            // calls change nothing.
            Assert.Empty(Manager.ConfirmBatch(Context, 1, Period, Area, Units("A1"), ""));
            Assert.Empty(Manager.RejectBatch(Context, 1, Period, Area, Units("A1"), "", true));
            Assert.Equal(new[] { "A1" }, Manager.UploadBatch(Context, 1, Period, Area, Units("A1"), "", true));
            // A second upload of an already uploaded unit is refused.
            Assert.Empty(Manager.UploadBatch(Context, 1, Period, Area, Units("A1"), "", true));
            Assert.Equal(new[] { "A1" }, Manager.ConfirmBatch(Context, 1, Period, Area, Units("A1"), "ok"));
            Assert.Empty(Manager.ConfirmBatch(Context, 1, Period, Area, Units("A1"), ""));
            // Returning also works from the confirmed state, and a returned unit can be uploaded
            // again.
            Assert.Equal(new[] { "A1" }, Manager.RejectBatch(Context, 1, Period, Area, Units("A1"), "redo", true));
            Assert.Equal(RolDataState.Rejected, State("A1"));
            Assert.Equal(new[] { "A1" }, Manager.UploadBatch(Context, 1, Period, Area, Units("A1"), "", true));

            StatisticRecord record = Record("A1");
            // After the sequence above, A1 has two uploads, one confirmation and one return.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { record.UploadTimes, record.ConfirmTimes, record.RejectTimes });
            Assert.True(record.FirstUploadTime <= record.LastUploadTime);
        }

        [Fact]
        public void InOrderModeRefusesAParentBeforeItsChildrenButUploadAllOrdersThem()
        {
            // With task 1 in the in-order set, A1 is refused because its children are not all up
            // when the batch runs, even though A11 is in the same batch. Only A11 goes up.
            Host.TasksUploadInOrder.Add(1);
            Assert.Equal(new[] { "A11" }, Manager.UploadBatch(Context, 1, Period, Area, Units("A1", "A11"), "", true));

            // UploadAll returns the child first and the parent last, so A1 passes once A12 has
            // joined A11.
            string[] done = Manager.OperateAll(Context, 1, Period, Area, "A1", new Dictionary<string, RolDataState>(), "",
                EntityOperateType.UploadAll, Units("A1", "A12"), false);
            Assert.Equal(new[] { "A12", "A1" }, done);
        }

        [Fact]
        public void ReturnByFormsLeavesTheUnitPartlyReturnedUntilEveryFormIsUpAgain()
        {
            Upload("A1");
            // Returning forms 102 and 103 leaves A1 partly returned, with both forms pending.
            Manager.RejectBatch(Context, 1, new List<int> { 102, 103 }, Period, Area, Units("A1"), "forms");
            Assert.Equal(RolDataState.PartRejected, State("A1"));
            Assert.Equal(new[] { 102, 103 }, Manager.GetCurrentRejectForm(1, Period, Area, "A1").Cast<int>());

            // Uploading one returned form clears only that form. The unit becomes uploaded once
            // the last pending form, 103, is up.
            Manager.UploadBatch(Context, 1, new List<int> { 102 }, Period, Area, Units("A1"), "");
            Assert.Equal(RolDataState.PartRejected, State("A1"));
            Assert.Equal(new[] { 103 }, Manager.GetCurrentRejectForm(1, Period, Area, "A1").Cast<int>());
            Manager.UploadBatch(Context, 1, new List<int> { 103 }, Period, Area, Units("A1"), "");
            Assert.Equal(RolDataState.Uploaded, State("A1"));

            Manager.RejectBatch(Context, 1, new List<int> { 102 }, Period, Area, Units("A1"), "again");
            // A whole upload also clears a pending form return.
            Upload("A1");
            Assert.Equal(RolDataState.Uploaded, State("A1"));
            Assert.Empty(Manager.GetCurrentRejectForm(1, Period, Area, "A1"));
            var counts = Manager.GetStatisticsRejectForm(1, Period, Area, "A1");
            // Return counts add up per form over both rounds: 102 twice and 103 once, which gives
            // the total of 3 checked below.
            Assert.Equal(new[] { "102:2", "103:1" }, counts.Select(c => c.FormId + ":" + c.RejectCount));
            Assert.Equal(3, Record("A1").RejectFormCount);
        }

        [Fact]
        public void UploadIsOpenBeforeTheDeadlineAndWithoutOne()
        {
            // Both tasks of the host data accept uploads in the test period.
            Assert.True(UpLoadDeadlineJudger.Instance.CanUpload(1, Period));
            Assert.True(UpLoadDeadlineJudger.Instance.CanUpload(2, Period));
        }

        [Fact]
        public void ScopeIsTheUnitWithItsDirectChildrenOrAllDescendants()
        {
            Upload("A11");
            // With direct children only, A's scope is A plus A1, A2 and A3, four units. With all
            // descendants it is six, of which five are still original after A11's upload.
            Assert.Equal(4, Manager.GetStatisticsSummary(1, Period, Area, Context, "A", false).TotleCount);
            StatisticsSummary all = Manager.GetStatisticsSummary(1, Period, Area, Context, "A", true);
            Assert.Equal(new[] { 6, 5, 1 }, new[] { all.TotleCount, all.OriginalCount, all.UploadCount });
            // Key "0" gives a single unit on its own, and the same six units when all descendants
            // are included.
            Assert.Equal(1, Manager.GetStatisticsSummary(1, Period, Area, Context, "0", false).TotleCount);
            Assert.Equal(6, Manager.GetStatisticsSummary(1, Period, Area, Context, "0", true).TotleCount);
        }

        [Fact]
        public void PagesSplitTheScopeInTreeOrder()
        {
            int total;
            // Page 2 of size 4 over the tree order A, A1, A11, A12, A2, A3 holds the last two
            // units.
            var page = Manager.GetUnUploadEntitys(1, Period, Area, Context, "A", true, 2, 4, out total);
            Assert.Equal(6, total);
            Assert.Equal(new[] { "A2", "A3" }, page.Select(r => r.EntityKey));

            Dictionary<string, string> scope;
            // Pages of 4 split the six scope keys into pages of 4 and 2, and the scope dictionary
            // holds all six.
            var pages = DataUploadManager.GetAuthDataKeyInfo(1, Context, "A", true, Period, Area, 4, out scope);
            Assert.Equal(new[] { 4, 2 }, pages.Select(p => p.Count));
            Assert.Equal(6, scope.Count);

            Upload("A1", "A2", "A3");
            // The uploaded units A1, A2 and A3 are grouped in pages of 2: page 0 holds A1 and A2,
            // and page 1 holds only A3.
            var uploaded = Manager.GetStatisticsCount(1, Period, Area, RolDataState.Uploaded, Context, scope, 2);
            Assert.Equal(new[] { 0, 1 }, uploaded.Keys);
            Assert.Equal(new[] { "A3" }, uploaded[1].Keys);
            // The second scope page, A2 and A3, is queried by its own key list.
            Assert.Equal(new[] { "A2", "A3" }, Manager.GetStatisticsByState(1, Period, Area, RolDataState.Uploaded, Context, pages[1]).Select(r => r.EntityKey));
        }

        [Fact]
        public void HistoryNumbersEachKindAndTagsEachBatch()
        {
            Manager.UploadBatch(Context, 1, Period, Area, Units("A1", "A2"), "first", true);
            Manager.RejectBatch(Context, 1, new List<int> { 101 }, Period, Area, Units("A1"), "forms");
            Manager.UploadBatch(Context, 1, Period, Area, Units("A1"), "second", true);

            // Upload history is numbered per kind, so A1's two uploads are 1 and 2, each with its
            // batch comment.
            var uploads = Manager.GetOperateHistory(1, Period, Area, "A1", RolDataState.Uploaded);
            Assert.Equal(new[] { "1", "2" }, uploads.Select(r => r.Order));
            Assert.Equal(new[] { "first", "second" }, uploads.Select(r => r.WhollyComment));
            // A whole upload carries no per-form comments.
            Assert.Empty(uploads[0].FormAndComment);
            // Units of one batch share a group tag, and a later batch gets a different one.
            Assert.Equal(uploads[0].GroupTag, Manager.GetOperateHistory(1, Period, Area, "A2", RolDataState.Uploaded)[0].GroupTag);
            Assert.NotEqual(uploads[0].GroupTag, uploads[1].GroupTag);

            var returns = Manager.GetOperateHistory(1, Period, Area, "A1", RolDataState.PartRejected);
            // A return by forms has no whole comment; its comment sits under each returned form.
            Assert.Null(Assert.Single(returns).WhollyComment);
            Assert.Equal("forms", returns[0].FormAndComment[101]);

            string comment = null;
            // The ref overload hands back the comment of the latest operation, the second upload.
            Manager.GetCurrentState(1, Period, Area, "A1", ref comment);
            Assert.Equal("second", comment);
        }

        [Fact]
        public void UploadStoresTheAuditResultOfTheAutoExecuteScheme()
        {
            Upload("A1", "A2");
            // Upload stores the audit result: A1 passes, and A2 is accepted with errors. Task 2
            // stores no audit at all.
            Assert.Equal(CheckState.Accepted, Record("A1").CheckState);
            Assert.Equal(CheckState.WrongAccept, Record("A2").CheckState);
            Manager.UploadBatch(Context, 2, Period, Area, Units("A1"), "", true);
            var task2 = Manager.GetStatisticsByState(2, Period, Area, RolDataState.Uploaded, Context, "A", false);
            Assert.Equal(CheckState.NotCheck, Assert.Single(task2).CheckState);
        }

        [Fact]
        public void UploadTypeFollowsTheWorkflowConfigThenTheRunOptions()
        {
            // The upload type depends on the unit and the task: A3 of task 1 uses the report flow,
            // A1 uploads by form, and task 2 returns by each form.
            Assert.Equal(UploadFlowType.ReportFlow, Manager.JudgeUploadType(1, Period, "A3"));
            Assert.Equal(UploadFlowType.UploadForm, Manager.JudgeUploadType(1, Period, "A1"));
            Assert.Equal(UploadFlowType.RejectAsEachForm, Manager.JudgeUploadType(2, Period, "A1"));
        }
    }
}
