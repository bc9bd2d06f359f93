namespace CalvoMex.Data
{
    /// <summary>
    /// Holds flags for which diameter and angle fields the edit-diameter GUI shows and allows to
    /// change. String fields start empty, not null.
    /// </summary>
    public class EditDiameterSettings
    {
        public bool editable;
        public bool valve;
        public string selectedGroupCode = "";
        public string selectedItemGroupItem = "";
        public string SelectedDiameters = "";

        //check if value is present in ItemGroup and selectable
        public bool DN1Found;
        public bool DN2Found;
        public bool DN3Found;
        public bool DN4Found;
        public bool AngleFound;

        //check if diameter, or adjustable by dropdown.
        public bool DN1Editable;
        public bool DN2Editable;
        public bool DN3Editable;
        public bool DN4Editable;
        public bool AngleEditable;
    }

}
