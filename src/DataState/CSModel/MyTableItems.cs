/*
 * Defines four serializable data holders that carry values with no logic of their own. MyTableItem
 * adds row fields on top of WebTableItem and keeps counts and times as strings. TabItem and
 * CheckRejectFormsItem offer constructor overloads that leave some properties at their defaults,
 * while CSTableTool is filled only through its setters.
 */
using CaltaFen.ROL.BLL.Workflow.Checker;
using CaltaFen.ROL.Definitions;
using CaltaFen.ROL.UI.Controls;
using CaltaFen.ROL.Workflow.Report;
using CaltaFen.Nep.Extensions;
using System;
using System.Collections.Generic;

namespace CaltaFen.ROL.DataState.CSModel
{
    [Serializable]
    public class MyTableItem : WebTableItem
    {
        public int Index { get; set; }

        /// <summary>
        /// Counts and times are stored as plain strings, so nothing here parses or range-checks
        /// them; an empty or non-numeric value is kept as given.
        /// </summary>
        public string EntityCode { get; set; }
        public string EntityName { get; set; }
        public string CTime { get; set; }
        public string CCount { get; set; }
        public string AllCount { get; set; }
        public string Count { get; set; }
        public string LastUploadTime { get; set; }
        public string CheckStateButton { get; set; }
        public string CheckResultButton { get; set; }
        public string Grid { get; set; }
        public string UploadTime { get; set; }
        public string RejectTime { get; set; }
        public string ConfirmTime { get; set; }
        public string DataState { get; set; }
        public string FirstUploadTime { get; set; }
        //驳回的表
        public string RejectForms { get; set; }
        //驳回的表的累计次数
        public string RejectFormsTotal { get; set; }
    }

    [Serializable]
    public class TabItem
    {
        public string Name { get; set; }

        public string Text { get; set; }
        public string Domain { get; set; }

        public bool CanClick { get; set; }

        public TabItem()
        {
        }

        public TabItem(string name, string text, string domain, bool canClick)
        {
            this.Name = name;
            this.Text = text;
            this.Domain = domain;
            this.CanClick = canClick;
        }

        /// <summary>
        /// With this overload Domain stays null.
        /// </summary>
        public TabItem(string name, string text, bool canClick)
        {
            this.Name = name;
            this.Text = text;
            this.CanClick = canClick;
        }

        /// <summary>
        /// Domain stays null, and CanClick is set to false, which is also its default value.
        /// </summary>
        public TabItem(string name, string text)
        {
            this.Name = name;
            this.Text = text;
            this.CanClick = false;
        }
    }

    [Serializable]
    public class CSTableTool
    {

        public string UploadCount { get; set; }
        public string UploadTime { get; set; }
        public string Reports { get; set; }
        /// <summary>
        /// Both lists start out null, because nothing initializes them; callers must assign a list
        /// before adding items.
        /// </summary>
        public List<string> Illustrates { get; set; }
        public List<string> FormNames { get; set; }
    }

    [Serializable]
    public class CheckRejectFormsItem
    {
        public int Index { get; set; }
        public string FormName { get; set; }
        public int FormId { get; set; }
        public int RejectTimes { get; set; }
        /// <summary>
        /// There is no parameterless constructor, so every instance gets Index, FormId and FormName
        /// when it is created.
        /// </summary>
        public CheckRejectFormsItem(int index,int formId,string formName, int rejectTimes)
        {
            this.Index = index;
            this.FormName = formName;
            this.FormId = formId;
            this.RejectTimes = rejectTimes;
        }
        /// <summary>
        /// RejectTimes keeps its default of 0 with this overload.
        /// </summary>
        public CheckRejectFormsItem(int index, int formId, string formName)
        {
            this.Index = index;
            this.FormName = formName;
            this.FormId = formId;
        }

    }

}
