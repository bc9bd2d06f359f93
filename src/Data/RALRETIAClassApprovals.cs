/*
 * Loads two approval tables from embedded JSON when the class is first used. Approvals comes from
 * a resource chosen by the current assortment setting. ApprovalsAlgolia links each approval key to
 * a description and a logo file name. Lookups go from a description to a key by scanning
 * descriptions, and from a key to a description directly; both fold the NSF variants into the
 * single key "nsf". The description-to-key step feeds the localized text lookup and the cached
 * logo bitmaps.
 */
using System;
using System.Collections.Generic;

namespace CalvoMex.Data
{
    public static class RALRETIAClassApprovals
    {
        public static Dictionary<string, Dictionary<string, List<string>>> Approvals = new Dictionary<string, Dictionary<string, List<string>>>();

        public class ApprovalsInfoStruct
        {
            public string Desc;
            public string FileName;
            [Newtonsoft.Json.JsonIgnore]
            public System.Windows.Media.Imaging.BitmapImage Image;
            public System.Windows.Media.Imaging.BitmapImage ImageSmall;
        }

        public static Dictionary<string, ApprovalsInfoStruct> ApprovalsAlgolia = new Dictionary<string, ApprovalsInfoStruct>(StringComparer.InvariantCultureIgnoreCase);

        public static void LoadRALRETIAClassApprovals()
        {
            JSonTools jt = new JSonTools();
            // The resource name is built from the assortment in effect when this runs. Calling it
            // again after that setting changes loads the other assortment's file.
            jt.LoadFromResource($"approvals_{GlobalClass.MyGlobals.MyUserSettings.Assortment}.json", out Approvals);
            jt.LoadFromResource($"approvalskey.json", out ApprovalsAlgolia);
        }

        public static bool TestApprovalsContains(List<string> approvals, string key)
        {
            // Any key starting with "nsf" (case-sensitive) counts as present when the list holds
            // any of the three NSF codes. For example, key "nsfansican-372" with a list holding
            // only "nsf" returns true.
            if (key.StartsWith("nsf"))
            {
                return approvals.Contains("nsf") || approvals.Contains("nsfansican-16") || approvals.Contains("nsfansican-372");
            }
            else
            {
                return approvals.Contains(key);
            }
        }

        public static string GatherAllNSFKeys(string key)
        {
            // Only these two variants are folded. "nsf" itself and every other key come back
            // unchanged.
            if (key.Equals("nsfansican-16") || key.Equals("nsfansican-372"))
            {
                return "nsf";
            }
            return key;
        }


        static RALRETIAClassApprovals()
        {
            LoadRALRETIAClassApprovals();
        }

        public static bool GetApprovalsAlgoliaKey(string value, out string key)
        {
            foreach (var a in ApprovalsAlgolia)
            {
                // Desc is matched case-sensitively, and the first matching entry in enumeration
                // order wins. Its key is normalised, so the description of an NSF variant yields
                // "nsf".
                if (a.Value.Desc.Equals(value))
                {
                    key = GatherAllNSFKeys(a.Key); //all nfs gathered to one key!
                    return true;
                }
            }
            key = "";
            return false;
        }

        public static bool GetApprovalsAlgoliaValue(string key, out string value)
        {
            ApprovalsInfoStruct ai;
            // Normalising first means "nsfansican-16" reads the description stored under the "nsf"
            // entry.
            if (ApprovalsAlgolia.TryGetValue(GatherAllNSFKeys(key), out ai))
            {
                value = ai.Desc;
                return true;
            }
            value = "";
            return false;
        }

        public static string GetApprovalLangDesc(string selectedApproval)
        {
            string key;
            string desc;
            // Chains the description-to-key scan with the loaded ApprovalList. An empty string
            // comes back when either step finds nothing.
            if (GetApprovalsAlgoliaKey(selectedApproval, out key))
            {
                if (AlgoliaDataConnect.AlgoliaDb.ApprovalList.TryGetValue(key, out desc))
                {
                    return desc;
                }
            }
            return "";
        }

        public static System.Windows.Media.Imaging.BitmapImage GetApprovalImage(string selectedApproval, bool small)
        {
            System.Windows.Media.Imaging.BitmapImage bi = null;
            string approval;

            if (GetApprovalsAlgoliaKey(selectedApproval, out approval))
            {
                ApprovalsInfoStruct ai;
                if (ApprovalsAlgolia.TryGetValue(approval, out ai))
                {
                    if ((!small && (ai.Image == null)) ||
                        (small && (ai.ImageSmall == null)))
                    {
                        string url = @"https://media.pim.example/Data/Environments/000001/Attachment/Bijlage/Images/PRD/Logo/Approvals/";
                        string post;
                        if (small)
                        {
                            post = "?W=25";
                        }
                        else
                        {
                            post = "?W=35";
                        }
                        string fn = ai.FileName;
                        // When the file name is blank, the description itself is used as the file
                        // name. Unlike application logos, no ".png" is appended here.
                        if (fn.Equals(""))
                        {
                            fn = ai.Desc;
                        }
                        bi = new System.Windows.Media.Imaging.BitmapImage(new Uri(url + fn + post));
                        if (small)
                        {
                            ai.ImageSmall = bi;
                        }
                        else
                        {
                            ai.Image = bi;
                        }
                        ApprovalsAlgolia[approval] = ai;
                    }
                    else
                    {
                        if (small)
                        {
                            bi = ai.ImageSmall;
                        }
                        else
                        {
                            bi = ai.Image;
                        }
                    }
                    return bi;
                }
            }

            return null;
        }

    }
}
