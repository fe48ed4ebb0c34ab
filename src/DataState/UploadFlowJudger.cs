using System;
using CaltaFen.ROL.Definitions;

namespace CaltaFen.ROL.DataState.UploadFlowJudger
{
    /// <summary>How a unit's data goes up: whole, through the report workflow, or form by form.</summary>
    public enum UploadFlowType
    {
        UploadForm,
        ReportFlow,
        RejectAsEachForm
    }

    public class UpLoadDeadlineJudger
    {
        public static readonly UpLoadDeadlineJudger Instance = new UpLoadDeadlineJudger();

        /// <summary>False once the task's upload deadline has passed.</summary>
        public bool CanUpload(int taskId, string period)
        {
            DateTime? deadline = new DataOptions(taskId).UploadDeadline;
            return deadline == null || DateTime.Now <= deadline.Value;
        }
    }
}
