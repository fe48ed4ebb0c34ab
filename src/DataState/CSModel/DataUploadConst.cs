/*
 * Holds the string names shared by the data upload models. There are item names for the submit,
 * return, upload, confirm and reject actions in single and "All" forms, and names for counts of
 * total, uploaded, not uploaded, confirmed, rejected and partially rejected items. There are also
 * three target names.
 */
using CaltaFen.ROL.UI.Core;

namespace CaltaFen.ROL.DataState.CSModel
{
    public class DataUploadConst
    {
        public const string ItemName_Submit = "Submit";
        public const string ItemName_Return = "Return";

        public const string ItemName_Upload = "Upload";
        public const string ItemName_UploadAll = "UploadAll";
        public const string ItemName_Confirm = "Confirm";
        public const string ItemName_ConfirmAll = "ConfirmAll";
        public const string ItemName_Reject = "Reject";
        public const string ItemName_RejectAll = "RejectAll";

        public const string ItemName_TotleNum = "TotleNum";
        public const string ItemName_UploadNum = "UploadNum";
        public const string ItemName_UnUploadNum = "UnUploadNum";
        public const string ItemName_ConfirmNum = "ConfirmNum";
        public const string ItemName_RejectNum = "RejectNum";
        public const string ItemName_Close = "Close";
        public const string Target = "default";
        public const string Target_Statistics = "statistics";
        public const string Target_Action = "action";

        public const string ItemName_PartialRejectNum = "PartialRejectNum";

    }
}
