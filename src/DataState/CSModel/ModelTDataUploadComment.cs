/*
 * On the "Comment" action, reads a comment and its type from Provider and sends them with an error
 * flag as an MSGComment message, keyed by that type's full name.
 */
using System;
using CaltaFen.ROL.UI.Core;
using CaltaFen.ROL.UI.Controls;


namespace CaltaFen.ROL.DataState.CSModel
{
    public class ModelTDataUploadComment : Model
    {
        string comment;
        string commenttype;


        public override void Action(string name)
        {
            switch (name)
            {
                case "Comment":
                    comment = Provider["ProviderComment"].ToString();
                    commenttype = Provider["ProviderCommentType"].ToString();
                    bool hasError = false;
                    // HasError is optional, and when it is missing or does not parse as a boolean,
                    // hasError stays false.
                    if (Provider["HasError"] != null)
                        bool.TryParse(Provider["HasError"].ToString(), out hasError);
                    SendMessage(typeof(MSGComment).FullName, new MSGComment(comment, commenttype, hasError));
                    break;
            }
        }
    }
}
