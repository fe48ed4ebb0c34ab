/*
 * An upload model that adds nothing to what Model supplies.
 */
using CaltaFen.ROL.UI.Core;

namespace CaltaFen.ROL.DataState.CSModel
{
    public class ModelTDataUpload : Model
    {

        public ModelTDataUpload()
            : base()
        {

        }
    }
}
