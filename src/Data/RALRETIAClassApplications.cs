/*
 * Holds fixed lists of application names and a table that links each application name to a logo
 * file name and a search key. The table is loaded from an embedded JSON resource when the class is
 * first used. Callers turn a name into its key or a key back into a name, fetch a logo bitmap, and
 * map a name to a code pair. Bitmaps are created only on first request and stored back on the
 * shared entry, so later calls for the same name and size reuse them.
 */
using System;
using System.Collections.Generic;

namespace CalvoMex.Data
{
    public static class RALRETIAClassApplications
    {
        /// <summary>
        /// Catalogus holds eleven names. Pipetype holds the first eight of them and leaves out
        /// Steam, Vacuum and Hydrogen (H2).
        /// </summary>
        public static List<string> ApplicationsCatalogus = new List<string> { "Heating", "Cooling", "Compressed air", "Solar energy", "Potable water", "Sprinkler", "Dry fire", "Natural gas", "Steam", "Vacuum", "Hydrogen (H2)" };
        public static List<string> ApplicationsPipetype   = new List<string> { "Heating", "Cooling", "Compressed air", "Solar energy", "Potable water", "Sprinkler", "Dry fire", "Natural gas" };

        public class ApplicationsInfoStruct
        {
            public string FileName;
            public string AlgoliaKey;
            /// <summary>
            /// The JSON loader skips Image, so it starts null and only GetApplicationImage fills
            /// it. Image holds the large (W=35) bitmap and ImageSmall holds the small (W=25) one.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public System.Windows.Media.Imaging.BitmapImage Image;
            public System.Windows.Media.Imaging.BitmapImage ImageSmall;
        }

        public static Dictionary<string, ApplicationsInfoStruct> ApplicationsAlgolia = new Dictionary<string,ApplicationsInfoStruct>(StringComparer.InvariantCultureIgnoreCase);

        static RALRETIAClassApplications()
        {
            JSonTools jt = new JSonTools();
            jt.LoadFromResource("applicationskey.json", out ApplicationsAlgolia);
        }

        public static System.Windows.Media.Imaging.BitmapImage GetApplicationImage(string key, bool small)
        {
            System.Windows.Media.Imaging.BitmapImage bi = null;

            ApplicationsInfoStruct ais;
            // An unknown key returns null without building any bitmap.
            if (ApplicationsAlgolia.TryGetValue(key, out ais))
            {
                // A bitmap is built only when the slot for the requested size is empty. For
                // example, FileName "heating" with small=true gives the base address plus
                // "heating.png?W=25", and the result is stored in ImageSmall.
                if ((   !small && (ais.Image == null)) ||
                    (    small && (ais.ImageSmall == null)))
                {
                    string url = @"https://media.pim.example/Data/Environments/000001/Attachment/Bijlage/Images/PRD/Logo/Applications/";
                    string post;
                    if (small)
                    {
                        post = ".png?W=25";
                    }
                    else
                    {
                        post = ".png?W=35";
                    }
                    bi = new System.Windows.Media.Imaging.BitmapImage(new Uri(url + ais.FileName + post));
                    if (small)
                    {
                        ais.ImageSmall = bi;
                    }
                    else
                    {
                        ais.Image = bi;
                    }
                    ApplicationsAlgolia[key] = ais;
                }
                else
                {
                    if (small)
                    {
                        bi = ais.ImageSmall;
                    }
                    else
                    {
                        bi = ais.Image;
                    }
                }
                return bi;
            }

            return null;
        }

        public static string GetApplicationLangAlgoliaKey(string key)
        {

            ApplicationsInfoStruct ais;
            if (ApplicationsAlgolia.TryGetValue(key, out ais))
            {
                return ais.AlgoliaKey;
            }

            return "";
        }

        public static string FindApplicationLangByAlgoliaKey(string algoliaKey)
        {
            // Reverse lookup by a linear scan with case-sensitive Equals. It returns the first
            // entry in dictionary enumeration order whose AlgoliaKey matches, or an empty string
            // when none does.
            foreach(var k in ApplicationsAlgolia)
            {
                if (k.Value.AlgoliaKey.Equals(algoliaKey))
                {
                    return k.Key;
                }
            }
            return "";
        }

        public static void ApplicationSfbName(string selectedApplication, out string sfb, out string typ)
        {
            // The switch matches the name exactly and case-sensitively, so any name not listed,
            // such as "Vacuum" or "heating", falls to the default ("5", ""). typ is returned as
            // written, trailing spaces included: "Compressed air" gives ("54.2", "CompAir "). Some
            // names share an sfb value and differ only in typ, such as Heating and Solar energy at
            // "56.0".
            switch (selectedApplication)
            {
                case "Potable water":
                    sfb = "53.0";
                    typ = "";
                    break;
                case "Natural gas":
                    sfb = "54.0";
                    typ = "";
                    break;
                case "Heating":
                    sfb = "56.0";
                    typ = "";
                    break;
                case "Cooling":
                    sfb = "55.0";
                    typ = "";
                    break;
                case "Steam":
                    sfb = "5";
                    typ = "Steam ";
                    break;
                case "Compressed air":
                    sfb = "54.2";
                    typ = "CompAir ";
                    break;
                case "Solar energy":
                    sfb = "56.0";
                    typ = "Solar";
                    break;
                case "Sprinkler":
                    sfb = "59.0";
                    typ = "";
                    break;
                case "Dry fire":
                    sfb = "59.0";
                    typ = "";
                    break;
                case "Hydrogen (H2)":
                    sfb = "54.42";
                    typ = "Hydrogen";
                    break;
                case "non-Potable water":
                    sfb = "5";
                    typ = "non-Potable water";
                    break;
                default:
                    sfb = "5";
                    typ = "";
                    break;
            }
        }

    }

}
