/*
 * Answers the "CheckRejectForms" action. It reads the task, period, data area, unit and paging
 * values from Provider and fetches the rejected forms from DataUploadManager. When SelectedIndex
 * is 1 it gets plain form IDs, and for any other value it gets per-form reject counts. It then
 * writes one page of display items and the total page count back into Provider. Each item on the
 * page gets its title from the runtime view controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CaltaFen.ROL.UI.Core;
using CaltaFen.ROL.Definitions;
using CaltaFen.ROL.DataState;
using CaltaFen.ROL.DataState.CSModel;

namespace CaltaFen.ROL.CS.DataState.CSModel
{
    /// <summary>
    /// 查看退回的报表
    /// </summary>
    public class ModelTCheckRejectForms: Model
    {
        #region 常量
        /// <summary>
        /// 页面大小
        /// </summary>
        public const int PageSize = 18;
        #endregion

        /// <summary>
        /// Any action name other than "CheckRejectForms" is ignored.
        /// </summary>
        public override void Action(string name)
        {
            switch (name)
            {
                case "CheckRejectForms":
                    GetCheckRejectFormsItems();
                    break;
            }
        }

        /// <summary>
        /// 取得报表项
        /// </summary>
        public void GetCheckRejectFormsItems()
        {
            int taskId = Convert.ToInt32(Provider["TaskId"]);
            string period = Provider["Period"].ToString();
            string dataAreaCode = Provider["DataAreaCode"].ToString();
            string unitCode = Provider["EntityKey"].ToString();
            int pageIndex = Convert.ToInt32(Provider["PageIndex"]);
            int selectIndex = Convert.ToInt32(Provider["SelectedIndex"]);

            List<CheckRejectFormsItem> items = new List<CheckRejectFormsItem>();

            int pageCount = 0;
            // PageIndex is zero-based, so with PageSize 18, page 2 covers positions 36 up to but
            // not including 54.
            int beginIndex = pageIndex * PageSize;
            int endIndex = beginIndex + PageSize;
            // Row numbers start at 1 and carry on across pages, so page 2 starts numbering at 37.
            int orderIndex = beginIndex+1;
            if (selectIndex == 1)
            {
                //0是"按表统计"，1是"按表退回"
                IList formIds = CaltaFen.ROL.DataState.DataUploadManager.Instance.GetCurrentRejectForm(taskId, period, dataAreaCode, unitCode);
                
                // This is ceiling division: 40 forms give 40 / 18 = 2 plus one for the remainder
                // of 4, making 3 pages, and 0 forms give 0 pages.
                pageCount = formIds.Count / PageSize;
                if (formIds.Count % PageSize != 0)
                    pageCount++;

                // Keeps the last page from reading past the list, so page 2 of 40 forms stops at
                // index 40 and yields rows 37 to 40.
                if (endIndex > formIds.Count)
                    endIndex = formIds.Count;

                // If beginIndex is at or past the count, the loop does not run and an empty list
                // is returned.
                for (int i = beginIndex; i < endIndex; i++)
                {
                    int formId = Convert.ToInt32(formIds[i]);
                    CheckRejectFormsItem item = new CheckRejectFormsItem(orderIndex++, formId, GetFormName(formId));
                    items.Add(item);
                }
                
            }
            else
            {
                //统计退回报表数
                List<CaltaFen.ROL.DataState.Type.FormRejectCountRecord> records = DataUploadManager.Instance.GetStatisticsRejectForm(taskId, period, dataAreaCode, unitCode);

                pageCount = records.Count / PageSize;
                if (records.Count % PageSize != 0)
                    pageCount++;

                if (endIndex > records.Count)
                    endIndex = records.Count;

                // The records are walked with a counter, skipping those before beginIndex and
                // stopping at endIndex, so this branch gives the same slice as the ID branch.
                int i = 0;
                foreach (CaltaFen.ROL.DataState.Type.FormRejectCountRecord record in records)
                {
                    if (i<beginIndex)
                    {
                        i++;
                        continue;
                    }
                    if (i >= endIndex)
                        break;

                    // Unlike the ID branch, each item also carries the reject count for its form.
                    CheckRejectFormsItem item = new CheckRejectFormsItem(orderIndex++, record.FormId, GetFormName(record.FormId),record.RejectCount);
                    items.Add(item);
                    i++;
                }
            }
            

            // Callers read these two Provider keys after the action runs.
            Provider["CheckRejectFormItems"] = items;
            Provider["PageCount"] = pageCount;
        }

        /// <summary>
        /// 由报表ID取得报表名
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        private string GetFormName(int formId)
        {
            // A new controller is obtained for every call, which means one lookup per item on the
            // page.
            IRunTimeViewController ctrl = ViewDefinitionsManagerFactory.NewInstance().GetRuntimeViewController();
            FormDefine formDef = ctrl.QueryFormById(formId);
            return formDef.Title;
        }

        public override void Load()
        {
        }
    }
}
