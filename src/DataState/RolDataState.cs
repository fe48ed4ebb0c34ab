using System.Collections.Generic;

namespace CaltaFen.ROL.DataState
{
    /// <summary>
    /// The upload state of a unit for a task, period and data area. The older names are aliases of
    /// the newer ones.
    /// </summary>
    public enum RolDataState
    {
        NotUpload = 1,
        Uploaded = 2,
        Confirmed = 4,
        Rejected = 8,
        PartRejected = 16,
        Exception = 32,
        UnSubmit = 64,
        All = NotUpload | Uploaded | Confirmed | Rejected | PartRejected,

        Initial = NotUpload,
        HadSubmit = Uploaded,
        BackTo = Rejected,
        PartialBackTo = PartRejected
    }

    /// <summary>
    /// The message a comment dialog sends to the domain: a comment with its type, or named comments
    /// keyed by side (0 own unit, 1 subordinate) and task.
    /// </summary>
    public class MSGComment
    {
        public MSGComment(string comment, string commentType, bool hasError)
        {
            Comment = comment;
            CommentType = commentType;
            HasError = hasError;
        }

        public MSGComment(string name, IDictionary<int, IDictionary<int, string>> items)
        {
            Name = name;
            Items = items;
        }

        public string Comment { get; private set; }
        public string CommentType { get; private set; }
        public bool HasError { get; private set; }
        public string Name { get; private set; }
        public IDictionary<int, IDictionary<int, string>> Items { get; private set; }
    }
}

namespace CaltaFen.ROL.DataState.DataContext
{
    /// <summary>The states the toolbar's batch operations select units by.</summary>
    public static class Constants
    {
        public const RolDataState Original = RolDataState.NotUpload;
        public const RolDataState Upload = RolDataState.Uploaded;
        public const RolDataState Confirm = RolDataState.Confirmed;
        public const RolDataState Reject = RolDataState.Rejected;
        public const RolDataState PartialReject = RolDataState.PartRejected;
    }

    /// <summary>Which operation a posted comment belongs to.</summary>
    public enum CommantState
    {
        Confirm,
        ConfirmAll,
        Reject,
        RejectAll
    }

    public enum EntityOperateType
    {
        UploadAll,
        RejectAll
    }
}

namespace CaltaFen.ROL.DataState.Interface
{
    public class DataUploadAuthorityException : System.Exception
    {
    }
}
