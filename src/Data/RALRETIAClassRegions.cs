/*
 * Groups two-character codes into seven fixed region tables, each mapping a code to a display
 * name. Collection initializers build the tables when the class is first used. They use the
 * default comparer, so lookups are case-sensitive: "NL" finds Netherlands in Region_EU, while "nl"
 * finds nothing. No code appears in more than one table, so the table that holds a code identifies
 * its region. Adding a key that is already in the same table makes the initializer throw, which
 * fails initialization of the whole class.
 */
using System.Collections.Generic;

namespace CalvoMex.Data
{
    public static class RALRETIAClassRegions
    {
        /// <summary>
        /// Twelve entries. Like every table here, this is a public mutable field, so entries added
        /// or removed at run time are seen by all callers.
        /// </summary>
        public static Dictionary<string, string> Region_AF = new Dictionary<string, string>()
        {
            {"DZ", "Algeria"},
            {"EG", "Egypt"},
            {"ET", "Ethiopia"},
            {"KE", "Kenya"},
            {"LY", "Libya"},
            {"MA", "Morocco"},
            {"NG", "Nigeria"},
            {"RW", "Rwanda"},
            {"SN", "Senegal"},
            {"TN", "Tunisia"},
            {"ZA", "SouthAfrica"},
            {"ZW", "Zimbabwe"}
        };

        /// <summary>
        /// Twenty-five entries. "29" is the only key here that is not two letters, and it is
        /// matched as the literal string.
        /// </summary>
        public static Dictionary<string, string> Region_AM = new Dictionary<string, string>()
        {
            {"29", "Caribbean"},
            {"AR", "Argentina"},
            {"BO", "Bolivia"},
            {"BR", "Brazil"},
            {"BZ", "Belize"},
            {"CA", "Canada"},
            {"CL", "Chile"},
            {"CO", "Colombia"},
            {"CR", "Costa Rica"},
            {"DO", "Dominican Republic"},
            {"EC", "Ecuador"},
            {"FO", "Faroe Islands"},
            {"GT", "Guatemala"},
            {"HN", "Honduras"},
            {"JM", "Jamaica"},
            {"MX", "Mexico"},
            {"NI", "Nicaragua"},
            {"PA", "Panama"},
            {"PE", "Peru"},
            {"PR", "Puerto Rico"},
            {"PY", "Paraguay"},
            {"SV", "El Salvador"},
            {"US", "United States"},
            {"UY", "Uruguay"},
            {"VE", "Bolivarian Republic of Venezuela"}
        };

        /// <summary>
        /// Twenty-three entries. Values are used verbatim as display text, so a prefix such as
        /// "Traditional, " is part of the returned name.
        /// </summary>
        public static Dictionary<string, string> Region_AP = new Dictionary<string, string>()
        {
            {"AU", "Australia"},
            {"BD", "Bangladesh"},
            {"CN", "PRC"},
            {"HK", "Traditional, Hong Kong S.A.R."},
            {"ID", "Indonesia"},
            {"IN", "India"},
            {"JP", "Japan"},
            {"KH", "Cambodia"},
            {"KR", "Korea"},
            {"LA", "Lao P.D.R."},
            {"LK", "Sri Lanka"},
            {"MN", "Cyrillic, Mongolia"},
            {"MO", "Traditional, Macao S.A.R."},
            {"MV", "Maldives"},
            {"MY", "Malaysia"},
            {"NP", "Nepal"},
            {"NZ", "New Zealand"},
            {"PH", "Philippines"},
            {"SG", "Simplified, Singapore"},
            {"TH", "Thailand"},
            {"TT", "Trinidad and Tobago"},
            {"TW", "Traditional, Taiwan"},
            {"VN", "Vietnam"}
        };

        /// <summary>
        /// Twenty-six entries, the largest table. Its key "AM" is a code inside this table and has
        /// nothing to do with the Region_AM field.
        /// </summary>
        public static Dictionary<string, string> Region_EE = new Dictionary<string, string>()
        {
            {"AL", "Albania"},
            {"AM", "Armenia"},
            {"AZ", "Cyrillic, Azerbaijan"},
            {"BA", "Cyrillic, Bosnia and Herzegovina"},
            {"BG", "Bulgaria"},
            {"BY", "Belarus"},
            {"CS", "Cyrillic, Serbia and Montenegro (Former"},
            {"CZ", "Czech Republic"},
            {"EE", "Estonia"},
            {"GE", "Georgia"},
            {"HR", "Croatia"},
            {"KG", "Kyrgyzstan"},
            {"KZ", "Kazakhstan"},
            {"LT", "Lithuania"},
            {"LV", "Latvia"},
            {"ME", "Cyrillic, Montenegro"},
            {"MK", "Former Yugoslav Republic of Macedonia"},
            {"RO", "Romania"},
            {"RS", "Cyrillic, Serbia"},
            {"RU", "Russia"},
            {"SI", "Slovenia"},
            {"TJ", "Cyrillic, Tajikistan"},
            {"TM", "Turkmenistan"},
            {"TR", "Turkey"},
            {"UA", "Ukraine"},
            {"UZ", "Cyrillic, Uzbekistan"}
        };

        /// <summary>
        /// Twenty-two entries. Use TryGetValue to probe, because the indexer throws
        /// KeyNotFoundException for a code held in another table.
        /// </summary>
        public static Dictionary<string, string> Region_EU = new Dictionary<string, string>()
        {
            {"AT", "Austria"},
            {"BE", "Belgium"},
            {"CH", "Switzerland"},
            {"DE", "Germany"},
            {"DK", "Denmark"},
            {"ES", "Basque"},
            {"FI", "Finland"},
            {"FR", "France"},
            {"GL", "Greenland"},
            {"GR", "Greece"},
            {"HU", "Hungary"},
            {"IS", "Iceland"},
            {"IT", "Italy"},
            {"LI", "Liechtenstein"},
            {"LU", "Luxembourg"},
            {"MC", "Monaco"},
            {"MT", "Malta"},
            {"NL", "Netherlands"},
            {"NO", "Norway"},
            {"PL", "Poland"},
            {"PT", "Portugal"},
            {"SE", "Sweden"}
        };

        /// <summary>
        /// Sixteen entries. The key "AF" here is a code in this table, not a reference to
        /// Region_AF.
        /// </summary>
        public static Dictionary<string, string> Region_ME = new Dictionary<string, string>()
        {
            {"AE", "U.A.E."},
            {"AF", "Afghanistan"},
            {"BH", "Bahrain"},
            {"BN", "Brunei Darussalam"},
            {"IL", "Israel"},
            {"IQ", "Iraq"},
            {"IR", "Iran"},
            {"JO", "Jordan"},
            {"KW", "Kuwait"},
            {"LB", "Lebanon"},
            {"OM", "Oman"},
            {"PK", "Islamic Republic of Pakistan"},
            {"QA", "Qatar"},
            {"SA", "Saudi Arabia"},
            {"SY", "Syria"},
            {"YE", "Yemen"}
        };

        /// <summary>
        /// Two entries, GB and IE; this is the smallest table.
        /// </summary>
        public static Dictionary<string, string> Region_UK = new Dictionary<string, string>()
        {
            {"GB", "United Kingdom"},
            {"IE", "Ireland"}
        };

    }

}
