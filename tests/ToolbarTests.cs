/*
 * Drives the upload toolbar through the PortalTest base. Each test opens a portal, sends text
 * commands through Run, and reads the toolbar's state from Bar: the enable and visibility maps,
 * alert messages and the data state of each unit. Tests first set up conditions with Upload, the
 * exe configuration, Host deadlines or the order-mode task list. Flag tests then run the tab
 * Select again before asserting.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using CaltaFen.ROL.DataState;
using CaltaFen.ROL.UI.EntityTree.New;
using Xunit;

namespace Tests
{
    /// <summary>The toolbar's button states and the refusals of its operations.</summary>
    public class ToolbarTests : PortalTest
    {
        /// <summary>
        /// The value is cast again on every read. A stored value of another type makes the cast
        /// throw InvalidCastException.
        /// </summary>
        private Dictionary<string, bool> Enabled
        {
            get { return (Dictionary<string, bool>)Bar["EnableDic"]; }
        }

        [Fact]
        public void LockedPeriodTurnsEveryActionButtonOff()
        {
            Open(period: "202511");
            // Each button name is passed as the assertion message, so a failure names the button
            // that stayed enabled.
            foreach (string item in new[] { "Upload", "Confirm", "Reject", "UploadAll", "ConfirmAll", "RejectAll" })
                Assert.False(Enabled[item], item);
            Assert.Equal("当前任务在此时期下填报功能关闭，不能进行上报！", Bar["AlertMessage"]);
        }

        [Fact]
        public void ConfirmAllNeedsEveryUnitUpAndReturnAllAnyUnitUp()
        {
            Open(unit: "A1");
            Assert.False(Enabled["RejectAll"]);
            // With only the two children up, ConfirmAll stays off while RejectAll turns on, since
            // A1 itself is not yet up.
            Upload("A11", "A12");
            Run("ModelNDataUploadTab Select");
            Assert.False(Enabled["ConfirmAll"]);
            Assert.True(Enabled["RejectAll"]);
            Upload("A1");
            Run("ModelNDataUploadTab Select");
            Assert.True(Enabled["ConfirmAll"]);
            Assert.False(Enabled["UploadAll"]);
            // Returning one child through Manager directly, not through the toolbar, turns
            // ConfirmAll back off and UploadAll on.
            Manager.RejectBatch(Context, 1, Period, Area, new List<string> { "A11" }, "", true);
            Run("ModelNDataUploadTab Select");
            Assert.False(Enabled["ConfirmAll"]);
            Assert.True(Enabled["UploadAll"]);
        }

        [Fact]
        public void ParentTaskSettingHidesTheActionButtons()
        {
            // This writes to the exe config file on disk. RefreshSection makes the next
            // appSettings read reload the file, and the finally block removes the key again so it
            // does not carry into other tests.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Add("LTParentTask", "9");
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            try
            {
                Open();
                Run("ModelNDataUploadTab Select");
                var visible = (Dictionary<string, bool>)Bar["ItemVisible"];
                Assert.False(visible["Upload"]);
                Assert.False(visible["RejectAll"]);
            }
            finally
            {
                config.AppSettings.Settings.Remove("LTParentTask");
                config.Save();
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        [Fact]
        public void UploadIsRefusedWithoutSelectionAndAfterTheDeadlineButNotOnTheReturnedTab()
        {
            Open();
            Run("ModelNDataUploadTab Select SelectedKeys=");
            Run("ModelNDataUploadToolBar Command Command=Upload");
            Assert.Equal("请先选择单位！", Bar["AlertMessage"]);

            // A deadline of yesterday for task 1 makes uploads on the default tab be refused.
            Host.Deadlines[1] = DateTime.Now.AddDays(-1);
            Run("ModelNDataUploadTab Select SelectedKeys=A1");
            Run("ModelNDataUploadToolBar Command Command=Upload");
            Assert.Equal("上报失败，上报已经截止。", Bar["AlertMessage"]);
            Assert.Equal(RolDataState.NotUpload, State("A1"));

            // Tab index 2 is the returned tab, where the same upload past the deadline goes
            // through.
            Run("ModelNDataUploadTab Select SelectedIndex=2 SelectedKeys=A1");
            Run("ModelNDataUploadToolBar Command Command=Upload");
            Assert.Equal(RolDataState.Uploaded, State("A1"));
        }

        [Fact]
        public void UploadCountsTheRefusedUnits()
        {
            Open();
            // A1 is already up before the second upload, so one of the two selected units is
            // refused, and the message reports that count.
            Upload("A1");
            Run("ModelNDataUploadTab Select SelectedKeys=A1,A2");
            Run("ModelNDataUploadToolBar Command Command=Upload");
            Assert.Equal("操作已完成，1个单位上报失败。缺少相关权限或存在未上报的下级单位！", Bar["AlertMessage"]);
        }

        [Fact]
        public void UploadOfAReportFlowUnitAsksForTheFormsFirst()
        {
            Open();
            // A3 needs forms chosen first, so the command only raises NeedSelectForm and leaves
            // the state unchanged.
            Run("ModelNDataUploadTab Select SelectedKeys=A3");
            Run("ModelNDataUploadToolBar Command Command=Upload");
            Assert.Equal(true, Bar["NeedSelectForm"]);
            Assert.Equal(RolDataState.NotUpload, State("A3"));
        }

        [Fact]
        public void ReturnIsOfferedOnlyOnItsTabs()
        {
            Open();
            Upload("A1");
            Run("ModelNDataUploadTab Select SelectedIndex=0 SelectedKeys=A1");
            // Tab 0 does not offer return, so the command leaves A1 Uploaded.
            Run("ModelNDataUploadToolBar Command Command=Reject NowCommentState=Reject Comment=x");
            Assert.Equal(RolDataState.Uploaded, State("A1"));
        }

        [Fact]
        public void ReturnAllWithNothingUpSaysSo()
        {
            Open(unit: "A1");
            Run("ModelNDataUploadToolBar Command Command=RejectAll NowCommentState=RejectAll Comment=x");
            Assert.Equal("没有可以退回的下级单位。", Bar["AlertMessage"]);
        }

        [Fact]
        public void BatchOperationsNeedAParentUnit()
        {
            Open();
            // An empty EntityData leaves the tree with no parent unit for the batch command to
            // work on.
            Page("ModelNDataInputEntityTree")["CurrentEntity"] = new EntityData();
            Run("ModelNDataUploadToolBar Command Command=UploadAll");
            Assert.Equal("请先选择一个上级单位！", Bar["AlertMessage"]);
        }

        [Fact]
        public void ParentCheckRefusesWhileTheParentIsUpInOrderMode()
        {
            // With task 1 in order mode, returning children is checked against the parent's state.
            // Here A1 is uploaded last, after both children.
            Host.TasksUploadInOrder.Add(1);
            Open(unit: "A1");
            Upload("A11", "A12", "A1");
            Run("ModelNDataUploadToolBar CheckZhuJi");
            Assert.Equal("请确保当前单位已退回，再退回下级单位！", Bar["AlertMessage"]);
        }
    }
}
