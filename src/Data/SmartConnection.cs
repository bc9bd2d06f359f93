/*
 * Describes one connector of a Revit element along with the connection and product data matched to
 * it. Init, also run by the constructor, resets every field so one instance can be reused for
 * another connector.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System.Security.Cryptography;

namespace CalvoMex.Data
{
    public class SmartConnection
    {
        public Element elem;
        /// <summary>
        /// Reset to 0 by Init, the same as an unset id.
        /// </summary>
        public int conIdElem;
        public Connector connElem;
        public string ConnectionProductGroup;
        public string ConnectionMainType;
        public string ConnectionSubType;
        public string NominalDiameter;
        public string Brandserie;
        public string ItemGroupCode;
        public string FamilyName;
        public string FamilyTypeName;

        public SmartConnection()
        {
            Init();
        }

        /// <summary>
        /// Strings are reset to empty rather than null, but the element and the connector are reset
        /// to null, so check those two before use.
        /// </summary>
        public void Init()
        {
            elem = null;
            conIdElem = 0;
            connElem = null;
            ConnectionProductGroup = "";
            ConnectionMainType = "";
            ConnectionSubType = "";
            NominalDiameter = "";
            Brandserie = "";
            ItemGroupCode = "";
            FamilyName = "";
            FamilyTypeName = "";
        }
    }


}
