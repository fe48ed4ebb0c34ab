using System.Collections.Generic;
using CaltaFen.ROL.DataState;
using Xunit;

namespace Tests
{
    /// <summary>One test a job, through the models as the example host joins them.</summary>
    public class JobTests : PortalTest
    {
        private RolDataState State(string unit)
        {
            return DataUploadManager.Instance.GetCurrentState(1, Period, Area, unit);
        }

        private Dictionary<string, object> Counts
        {
            get { return (Dictionary<string, object>)Bar["ItemData"]; }
        }

        [Fact]
        public void UploadConfirmAndRejectSelectedUnits()
        {
            Open();
            Run("ModelNDataUploadTab Select SelectedKeys=A1,A2");
            Run("ModelNDataUploadToolBar Command Command=Upload");
            Assert.Equal(RolDataState.Uploaded, State("A1"));
            Assert.Equal(RolDataState.Uploaded, State("A2"));
            Assert.Equal(2, Counts["UploadNum"]);

            Run("ModelNDataUploadTab Select SelectedIndex=1 SelectedKeys=A1");
            Run("ModelNDataUploadToolBar Command Command=Confirm NowCommentState=Confirm Comment=ok");
            Assert.Equal(RolDataState.Confirmed, State("A1"));
            Assert.Equal(1, Counts["ConfirmNum"]);

            Run("ModelNDataUploadTab Select SelectedKeys=A1,A2");
            Run("ModelNDataUploadToolBar Command Command=Reject NowCommentState=Reject Comment=redo FormList=102");
            Assert.Equal(RolDataState.PartRejected, State("A1"));
            Assert.Equal(RolDataState.PartRejected, State("A2"));
            Assert.Equal(2, Counts["PartialRejectNum"]);
            Assert.Equal(0, Counts["UploadNum"]);
        }
    }
}
