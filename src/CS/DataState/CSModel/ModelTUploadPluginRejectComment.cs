/*
 * Backs a page for rejecting uploaded plugin tasks with comments. Action routes a named request to
 * one of three steps: Init builds a task-by-entity grid of upload states for the page, InitReject
 * loads the uploaded tasks and records them as parent-side or child-side in the shared
 * reject-comment cache, and RejectSubmit sends the entered comments as a message. The steps share
 * state through the Provider keys and ParamCacheController. RejectSubmit reads TaskItem and
 * IsParent, so InitReject must have succeeded earlier for the same cache.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using CaltaFen.ROL.Portal.Modules.DataInput.FmlPlugin.DataUploadPlugin;

namespace CaltaFen.ROL.CS.DataState.CSModel
{
    public class ModelTUploadPluginRejectComment : CaltaFen.ROL.UI.Core.Model
    {
        public override void Action(string name)
        {
            switch (name)
            {
                case "Init":
                    Init();
                    break;
                case "InitReject":
                    InitReject();
                    break;
                case "RejectSubmit":
                    // The side key is 0 when the cache says the own-unit side was chosen and 1
                    // otherwise. It becomes the only outer key of the message payload.
                    int isParent = ParamCacheController.IsParent ? 0 : 1;
                    // TaskItem holds the rows InitReject stored, with Comment filled in by the
                    // page. Without a prior successful InitReject the list is missing and the loop
                    // cannot run.
                    IList<CommonWebTableItem> selectedItems = Provider["TaskItem"] as IList<CommonWebTableItem>;
                    IDictionary<int, string> comments = new Dictionary<int, string>();
                    foreach (var itemSelected in selectedItems)
                    {
                        // Codes are task IDs written by ConvertToItem, so they convert back to
                        // int. Dictionary.Add throws if two selected rows carry the same code.
                        comments.Add(Convert.ToInt32(itemSelected.Code), itemSelected.Comment);
                    }
                    IDictionary<int, IDictionary<int, string>> commentsBySide = new Dictionary<int, IDictionary<int, string>>();
                    commentsBySide.Add(isParent, comments);
                    // For example, with IsParent false and rows coded "5" and "7", the payload is
                    // {1: {5: comment5, 7: comment7}} tagged "DataUpLoadPlugin_Reject". The
                    // message type's full name is used as the send key.
                    SendMessage(typeof(CaltaFen.ROL.DataState.MSGComment).FullName, new CaltaFen.ROL.DataState.MSGComment("DataUpLoadPlugin_Reject", commentsBySide));
                    break;
            }
        }

        private void InitReject()
        {
            var service = UploadPluginManager.NewInstance(this.ROLContext);

            bool isChildEntity = false;

            // Task ID, period, data area and entity key all come from Provider. Convert.ToInt32
            // throws if PluginTask is not numeric.
            IList<CommonWebTableItem> taskItems = ConvertToItem(service.GetAllUploadedTasks(
                Convert.ToInt32(
                Provider["PluginTask"]),
                Provider["Period"].ToString(),
                Provider["DataAreaCode"].ToString(),
                Provider["EntityKey"].ToString(),
                ref isChildEntity));
            // An empty result skips classification and falls through to the no-tasks message at
            // the end.
            if (taskItems.Count > 0)
            {
                // IsChildEntity returns a classification code. 2 selects the child branch, 1
                // selects the own-unit branch, and any other value only sets a message. The
                // service is queried again for each test.
                if (service.IsChildEntity(
                    Convert.ToInt32(Provider["PluginTask"]),
                    Provider["Period"].ToString(),
                    Provider["DataAreaCode"].ToString(),
                    Provider["EntityKey"].ToString()) == 2)
                {
                    //子下级
                    ParamCacheController.IsParent = false;
                    ParamCacheController.SetSelectedChildTask(taskItems);
                    // Only the two accepted branches store TaskItem, which is what RejectSubmit
                    // later reads.
                    Provider["TaskItem"] = taskItems;
                    return;
                }
                else if (service.IsChildEntity(
                    Convert.ToInt32(Provider["PluginTask"]),
                    Provider["Period"].ToString(),
                    Provider["DataAreaCode"].ToString(),
                    Provider["EntityKey"].ToString()) == 1)
                {
                    //本单位
                    ParamCacheController.SetSelectedParentTask(taskItems);
                    ParamCacheController.IsParent = true;
                    Provider["TaskItem"] = taskItems;
                    return;
                }
                else
                {
                    // For this code neither the cache nor TaskItem is touched. The page just gets
                    // ShowMessage.
                    Provider["ShowMessage"] = "只允许退回非直接下级与本单位任务，请与管理员联系！";
                    return;
                }
            }
            // This is reached only when no uploaded tasks were returned.
            Provider["ShowMessage"] = "暂无上报任务！";
        }

        /// <summary>
        /// Each access goes through ParamCacheManager.GetCacheController. InitReject writes
        /// IsParent and the selected tasks through it, and RejectSubmit reads IsParent back.
        /// </summary>
        public RejectCommentCache ParamCacheController
        {
            get
            {
                return ParamCacheManager.GetCacheController();
            }
        }

        /// <summary>
        /// Each task becomes one row whose Gid and Code are both the ID string, for example ID 12
        /// gives "12". Comment is left for the page to fill.
        /// </summary>
        private IList<CommonWebTableItem> ConvertToItem(IList<CaltaFen.ROL.Definitions.TaskDefine> taskDefines)
        {
            List<CommonWebTableItem> webItems = new List<CommonWebTableItem>();

            foreach (var taskDefine in taskDefines)
            {
                CommonWebTableItem itemWeb = new CommonWebTableItem();
                itemWeb.Gid = taskDefine.ID.ToString();
                itemWeb.Title = taskDefine.Title;
                itemWeb.Code = taskDefine.ID.ToString();
                webItems.Add(itemWeb);
            }
            return webItems;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void Init()
        {
            // This throws if PluginTask is not numeric.
            int taskId = Convert.ToInt32(Provider["PluginTask"]);
            //获取插件服务
            var service = UploadPluginManager.NewInstance(this.ROLContext);
            List<string> TaskTitles = new List<string>();
            List<string> DirectChilds = new List<string>();
            // When CanUploadControl is false, nothing is written to Provider.
            if (service.CanUploadControl)
            {
                IList<CaltaFen.ROL.Definitions.TaskDefine> taskAll = service.GetAllTaskDefines();
                // If no task matches taskId, the empty default instance stays. If several match,
                // the last one wins.
                CaltaFen.ROL.Definitions.TaskDefine taskDefine = new CaltaFen.ROL.Definitions.TaskDefine();
                foreach (var task in taskAll)
                {
                    if (task.ID == taskId)
                        taskDefine = task;
                }
                //获取实体标题，以及实体上报状态
                //当前主体实体包含期间实体时，应该不取有期间时间的实体查询视图
                string EntityKey = Provider["EntityKey"].ToString();
                int masterEntityViewId = 0;
                // This keeps the last master entity view whose table is not a period entity. If
                // none qualifies, the value stays 0 and triggers the exception below.
                foreach (int entityViewId in taskDefine.MasterEntitiesID)
                {
                    CaltaFen.ROL.Definitions.EntityViewDefine entityView = CaltaFen.ROL.Definitions.DataDefinitionsManagerFactory.NewInstance().GetEntityViewRuntimeController().QueryEntityView(entityViewId);
                    if (!new CaltaFen.ROL.DataAccess.DefaultDataAccessProvider(this.ROLContext).NewSimpleAccess().IsPeriodEntity(entityView.TableID))
                    {
                        masterEntityViewId = entityViewId;
                    }
                }
                if (masterEntityViewId == 0)
                {
                    throw new Exception("获取主控实体的实体视图出错");
                }
                CaltaFen.ROL.DataAccess.IEntityTable entityTable = GetEntityTable(masterEntityViewId);
                // The null check below does not protect the TaskArray rows and the inner loop, which
                // read ChildRows.Count and enumerate it unguarded.
                IList<CaltaFen.ROL.DataAccess.IDataRow> ChildRows = entityTable.GetChildRows(EntityKey);
                // The current entity's own title goes first in DirectChilds, matching column 0 of
                // every TaskArray row.
                CaltaFen.ROL.DataAccess.IDataRow dataRow = entityTable.FindByEntityKey(EntityKey);
                DirectChilds.Add(dataRow.Title);
                if (ChildRows != null && ChildRows.Count > 0)
                {
                    foreach (var row in ChildRows)
                    {
                        // One title per child row, as TaskArray has one column per child row.
                        DirectChilds.Add(row.Title);
                    }
                }
                // One comment variable is filled by ref on every GetCurrentState call, and each
                // call's value is copied into its cell right away.
                string comment = string.Empty;
                var currentPeriod = Provider["Period"];
                var currentDataAreaCode = Provider["DataAreaCode"];
                // For example, 3 tasks and 2 child rows give 3 rows of 3 cells each. Column 0 is
                // the current entity and columns 1 and 2 follow ChildRows order. Row order matches
                // taskAll and TaskTitles.
                CSTaskArray[][] TaskArray = new CSTaskArray[taskAll.Count][];
                int i = 0;
                foreach (var task in taskAll)
                {
                    TaskTitles.Add(task.Title);
                    TaskArray[i] = new CSTaskArray[ChildRows.Count + 1];
                    CaltaFen.ROL.DataState.RolDataState dataState = CaltaFen.ROL.DataState.DataUploadManager.Instance.GetCurrentState(task.ID, currentPeriod.ToString(), currentDataAreaCode.ToString(), EntityKey, ref comment);
                    TaskArray[i][0] = new CSTaskArray();
                    // The state is stored as the enum's name, not as a display label from
                    // GetTaskState.
                    TaskArray[i][0].State = dataState.ToString();
                    TaskArray[i][0].Comment = comment;
                    int j = 1;
                    foreach (var child in ChildRows)
                    {
                        CaltaFen.ROL.DataState.RolDataState childDataState = CaltaFen.ROL.DataState.DataUploadManager.Instance.GetCurrentState(task.ID, currentPeriod.ToString(), currentDataAreaCode.ToString(), child.EntityKey.ToString(), ref comment);
                        TaskArray[i][j] = new CSTaskArray();
                        TaskArray[i][j].State = childDataState.ToString();
                        TaskArray[i][j].Comment = comment;
                        j++;
                    }
                    i++;
                }
                //传给客户端
                Provider["TaskArray"] = TaskArray;
                Provider["TaskTitles"] = TaskTitles;
                Provider["DirectChilds"] = DirectChilds;
            }

        }

        /// <summary>
        /// This maps an upload state to a display label. Exception, UnSubmit and any value not
        /// listed give an empty string.
        /// </summary>
        private string GetTaskState(CaltaFen.ROL.DataState.RolDataState rolDataState)
        {
            string taskState = string.Empty;
            switch (rolDataState)
            {
                case CaltaFen.ROL.DataState.RolDataState.BackTo:
                    taskState = "被退回";
                    break;
                case CaltaFen.ROL.DataState.RolDataState.Confirmed:
                    taskState = "已确认";
                    break;
                case CaltaFen.ROL.DataState.RolDataState.Exception:
                    taskState = string.Empty;
                    break;
                case CaltaFen.ROL.DataState.RolDataState.HadSubmit:
                    taskState = "已上报";
                    break;
                case CaltaFen.ROL.DataState.RolDataState.Initial:
                    taskState = "初始状态";
                    break;
                case CaltaFen.ROL.DataState.RolDataState.UnSubmit:
                    taskState = string.Empty;
                    break;
                case CaltaFen.ROL.DataState.RolDataState.PartialBackTo:
                    taskState = "部分退回";
                    break;
            }
            return taskState;
        }

        private CaltaFen.ROL.DataAccess.IEntityTable GetEntityTable(int EntityViewId)
        {
            // The entity view is queried as of the date derived from the current period, so the
            // tree reflects that period's version.
            CaltaFen.ROL.Definitions.EntityViewDefine entityViewDefine = CaltaFen.ROL.UI.EntityTree.EntityUtil.GetEntityViewDefine(EntityViewId);
            CaltaFen.ROL.DataAccess.IEntityQuery query = CaltaFen.ROL.UI.EntityTree.EntityUtil.NewEntityQuery(this.ROLContext, entityViewDefine, GetQueryVersionDate());
            CaltaFen.ROL.DataAccess.IEntityTable table = query.ExecuteReader(this.ROLContext);
            return table;
        }

        private DateTime GetQueryVersionDate()
        {
            try
            {
                string period = Provider["Period"].ToString();
                // This parses the Period string and takes its latest date. Any exception here
                // falls back to DateVersionForAll.
                return new com.miletra.period.PeriodWrapper(period).GetLastestDate();
            }
            catch (Exception)
            {
            }
            return CaltaFen.ROL.Definitions.TableDefine.DateVersionForAll;
        }

        [Serializable]
        public class CSTaskUploadStateListItem
        {
            public string Gid { get; set; }
            public string TaskTitle { get; set; }
            public string UploadState { get; set; }
            public string ViewPostil { get; set; }
        }
        /// <summary>
        /// This is one grid cell, holding the state name and the comment returned by
        /// GetCurrentState. Init does not set Gid.
        /// </summary>
        [Serializable]
        public class CSTaskArray
        {
            public string Gid { get; set; }
            public string State { get; set; }
            public string Comment { get; set; }
        }
    }
}
