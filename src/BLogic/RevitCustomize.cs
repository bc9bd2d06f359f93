/*
 * Opens each template family listed in RALRETIAClassTemplate.RALRETIA_ClassTemplateInfo from
 * Resources/Templates under the assembly folder, in a subfolder named by the last four characters
 * of the resources path. When a template opens as a family document, it is closed again with its
 * changes saved.
 */
using CalvoMex.GlobalClass;
using System;
using System.IO;
using Autodesk.Revit.DB;
using CalvoMex.Data;

namespace CalvoMex.BLogic
{
    class RevitCustomize
    {
        private void updateTemplate(string itemkey, RALRETIAClassTemplate.TemplateInfo iteminfo)
        {
            var templateName = iteminfo.TemplateName;

            var resourcesPath = GlobalClass.MyGlobals.MyAssemblyResourcesPath;
            // MyAssemblyResourcesPath must be at least four characters long; a shorter string
            // throws IndexOutOfRangeException here, outside the try block.
            var ver = $"{resourcesPath[resourcesPath.Length-4]}{resourcesPath[resourcesPath.Length - 3]}{resourcesPath[resourcesPath.Length - 2]}{resourcesPath[resourcesPath.Length - 1]}";

            var fullpath = Path.Combine(MyGlobals.MyAssemblyPath, $"Resources", $"Templates", ver, $"{templateName}.rfa");

            Document doc = null;
            try
            {
                doc = GlobalClass.MyGlobals.rvt_Application.OpenDocumentFile(fullpath);
            }
            catch (Exception ex)
            {
                var outtext = ex.Message;
            }

            if (doc != null && doc.IsFamilyDocument)
            {
                doc.Close(true);
            }
        }

        public void CustomizeTemplates()
        {
            foreach (var item in RALRETIAClassTemplate.RALRETIA_ClassTemplateInfo)
            {
                this.updateTemplate(item.Key, item.Value);
            }
        }
    }
}
