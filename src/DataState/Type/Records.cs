using System;
using System.Collections.Generic;
using CaltaFen.ROL.FmlCheck;

namespace CaltaFen.ROL.DataState.Type
{
    /// <summary>The upload statistics of one unit.</summary>
    public class StatisticRecord
    {
        public string EntityKey { get; set; }
        public string EntityTitle { get; set; }
        public RolDataState DataState { get; set; }
        public int UploadTimes { get; set; }
        public int ConfirmTimes { get; set; }
        public int RejectTimes { get; set; }
        public DateTime FirstUploadTime { get; set; }
        public DateTime LastUploadTime { get; set; }
        public CheckState CheckState { get; set; }
        /// <summary>Returns of forms counted over all operations.</summary>
        public int RejectFormCount { get; set; }
        /// <summary>Forms returned now.</summary>
        public int CurrentRejectFormCount { get; set; }
    }

    /// <summary>
    /// One operation on a unit: a whole-unit operation has WhollyComment and an empty FormAndComment,
    /// a forms operation has FormAndComment and no WhollyComment.
    /// </summary>
    public class OperateHistoryRecord
    {
        public string Order { get; set; }
        public DateTime OperateTime { get; set; }
        public string GroupTag { get; set; }
        public IDictionary<int, string> FormAndComment { get; set; }
        public string WhollyComment { get; set; }
    }

    public class FormRejectCountRecord
    {
        public int FormId { get; set; }
        public int RejectCount { get; set; }
    }

    /// <summary>Unit keys and titles in tree order.</summary>
    public class EntityKeyAndTitleOrderlyDic : OrderedDictionary<string, string>
    {
    }

    /// <summary>The number of units per state in a scope.</summary>
    public class StatisticsSummary
    {
        public int TotleCount { get; set; }
        public int OriginalCount { get; set; }
        public int UploadCount { get; set; }
        public int ConfirmCount { get; set; }
        public int RejectCount { get; set; }
        public int PartialRejectCount { get; set; }
    }
}
