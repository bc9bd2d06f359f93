/*
 * Three fixed tables from ETIM value keys to names: material to material name, material to colour
 * name, and colour key to colour name. Several keys share the same name, so the maps cannot be
 * reversed one to one. No comparer is given, so lookups are case-sensitive.
 */
using System.Collections.Generic;

namespace CalvoMex.Data
{
    public static class RALRETIAClassBrandSeriesMaterials
    {
        /// <summary>
        /// EV000139 and EV013783 both map to the same plastic name.
        /// </summary>
        public static readonly Dictionary<string, string> MaterialMapping = new()
        {
            {"EV000166", "LANDELIA-Stainless Steel" },
            {"EV000139", "LANDELIA-Plastic" },
            {"EV000169", "LANDELIA-Rubber" },
            {"EV000149", "LANDELIA-Brass" },
            {"EV000179", "LANDELIA-Steel" },
            {"EV000117", "LANDELIA-Cast Iron" },
            {"EV000082", "LANDELIA-Bronze" },
            {"EV000138", "LANDELIA-Copper" },
            {"EV022733", "LANDELIA-CuNiFe" },
            {"EV000072", "LANDELIA-Aluminum" },
            {"EV013783", "LANDELIA-Plastic" },
        };

        /// <summary>
        /// Has the same keys as MaterialMapping in the same order and gives a colour name for each
        /// material.
        /// </summary>
        public static readonly Dictionary<string, string> MaterialColorMapping = new()
        {
            {"EV000166", "LANDELIA-grey" },
            {"EV000139", "LANDELIA-white" },
            {"EV000169", "LANDELIA-black" },
            {"EV000149", "LANDELIA-brass" },
            {"EV000179", "LANDELIA-grey" },
            {"EV000117", "LANDELIA-grey" },
            {"EV000082", "LANDELIA-Bronze" },
            {"EV000138", "LANDELIA-copper" },
            {"EV022733", "LANDELIA-brass" },
            {"EV000072", "LANDELIA-silver" },
            {"EV013783", "LANDELIA-white" },
        };

        /// <summary>
        /// Keyed by colour values rather than materials. EV000149, EV000082 and EV000138 also
        /// appear as material keys above with the same colour names.
        /// </summary>
        public static readonly Dictionary<string, string> ColorMapping = new()
        {
            {"EV000206", "LANDELIA-black" },
            {"EV000080", "LANDELIA-blue" },
            {"EV000149", "LANDELIA-brass" },
            {"EV000082", "LANDELIA-Bronze" },
            {"EV000291", "LANDELIA-chrome" },
            {"EV000138", "LANDELIA-copper" },
            {"EV000235", "LANDELIA-green" },
            {"EV000270", "LANDELIA-grey" },
            {"EV000236", "LANDELIA-orange" },
            {"EV003609", "LANDELIA-purple" },
            {"EV000233", "LANDELIA-red" },
            {"EV000205", "LANDELIA-silver" },
            {"EV000202", "LANDELIA-white" },
            {"EV000234", "LANDELIA-yellow" },
        };
    }
}
