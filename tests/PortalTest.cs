using System;
using System.Collections.Generic;
using System.Linq;
using CaltaFen.Nep;
using CaltaFen.ROL.DataState;
using CaltaFen.ROL.DataState.CSModel;
using CaltaFen.ROL.UI.Core;
using Example;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh page on the example's host data: the task 1 opened for unit A in period 202612, in a
    /// data area of the test's own, so that the upload manager's state of other tests stays apart.
    /// </summary>
    public abstract class PortalTest
    {
        protected const string Period = "202612";
        protected readonly string Area = "T" + Guid.NewGuid().ToString("N");
        protected readonly Portal Portal = new Portal();

        protected PortalTest()
        {
            Portal.LoadHostData("host.json");
        }

        /// <summary>Opens the task for the unit and loads the toolbar and the tabs.</summary>
        protected void Open(int taskId = 1, string unit = "A", string period = Period)
        {
            Run("ModelNDataInputEntityTree Load TaskInfo={0},{1},1,{2} CurrentEntity={3}", taskId, period, Area, unit);
            Run("ModelNDataUploadToolBar Load");
            Run("ModelNDataUploadTab Tab");
        }

        protected string Run(string line, params object[] args)
        {
            return Portal.Run(string.Format(line, args));
        }

        protected static HostStore Host
        {
            get { return HostStore.Data; }
        }

        protected IProvider Tab
        {
            get { return Portal.Domain.FindModel("ModelNDataUploadTab").Provider; }
        }

        protected IProvider Bar
        {
            get { return Portal.Domain.FindModel("ModelNDataUploadToolBar").Provider; }
        }

        protected static DataUploadManager Manager
        {
            get { return DataUploadManager.Instance; }
        }

        protected readonly Context Context = new Context();

        protected RolDataState State(string unit, int taskId = 1)
        {
            return Manager.GetCurrentState(taskId, Period, Area, unit);
        }

        /// <summary>Uploads the units of task 1 whole, past the toolbar.</summary>
        protected void Upload(params string[] units)
        {
            Manager.UploadBatch(Context, 1, Period, Area, units.ToList(), "", true);
        }

        protected ModelTDataUploadTab TabModel
        {
            get { return (ModelTDataUploadTab)Portal.Domain.FindModel("ModelNDataUploadTab"); }
        }

        protected List<MyTableItem> Grid
        {
            get { return (List<MyTableItem>)Tab["GridData"]; }
        }

        protected Dictionary<string, object> Counts
        {
            get { return (Dictionary<string, object>)Bar["ItemData"]; }
        }

        protected IProvider Page(string name)
        {
            return Portal.Domain.FindModel(name).Provider;
        }
    }
}
