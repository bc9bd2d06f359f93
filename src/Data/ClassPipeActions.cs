using CalvoMex.GlobalClass;
using Autodesk.Revit.DB;
using System.Windows.Controls;

namespace CalvoMex.Data
{
    // used with the rotate fitting class and gui
    public class RotatePipeSettings
    {
        public string Angle = "0"; // temporary value inputted by the user, what they want the final angle to be.
        public string ReturnAngle = "0"; // value to pass back to the user
    }

    // used with the cut pipe function and gui
    public class CutPipeSettings
    {
        public bool CustomSelected; // if the custom option has been ticked in the GUI.
        public CutPipeMode CutMode; // the option which has been set in the GUI.
        /// <summary>
        /// Starts empty rather than null, so code reading it must handle the case where nothing was
        /// typed.
        /// </summary>
        public string EnteredLength = ""; // a user entered input which they have typed in to be applied to the pipe
        /// <summary>
        /// Both standard options are kept as text, so callers parse them before use.
        /// </summary>
        public string StandardSelectedMetric = "5";// an option which has been selected which was standard and metric
        public string StandardSelectedImperial = "10"; // an option which has been selected which was standard and imperial
        public string ReturnSelected = "5"; // a read off from the check, which was the previous selected option.
    }
}
