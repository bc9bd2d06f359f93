using System;
using System.Collections.Generic;

namespace CalvoMex.Data
{
    /// <summary>
    /// Static ETIM connection-code tables used to decide which connections fit together.
    /// </summary>
    public static class RALRETIAClassConnectionType
    {
        /// <summary>
        /// Maps a connection code to the codes that can mate with it, with case-insensitive keys.
        /// Pairs are not always symmetric: EV004441 and EV020311 list partners, but no entry lists
        /// them back.
        /// </summary>
        public static Dictionary<string, List<string>> InverseConnectionCombinations = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"EV020235", new List<string>{"EV020238","EV020239" } },
            {"EV016143", new List<string>{"EV020238" } }, //Flange tts PN16-PN25 / DIN EN 1092-DIN EN 1092
            {"EV020027", new List<string>{"EV020238" } }, //Flange tts NP16 / DIN EN 1092 (1-2003)-DIN EN 1092 (1-2003)
            {"EV020236", new List<string>{"EV020240" } },
            {"EV020237", new List<string>{"EV020241" } },
            {"EV020473", new List<string>{"EV020452" } },
            {"EV020311", new List<string>{"EV020239", "EV020238" } }, //Flens sferisch / ?-?
            {"EV020239", new List<string>{"EV020235" } },
            {"EV020238", new List<string>{"EV020235", "EV016143", "EV020027" } },
            {"EV004441", new List<string>{"EV020235", "EV016143", "EV020027" } },
            {"EV020240", new List<string>{"EV020236" } },
            {"EV020241", new List<string>{"EV020237" } },
            {"EV020452", new List<string>{"EV020473" } },

            {"EV000106", new List<string>{"EV000106" } }, //Pipe threaded xx - Pipe threaded xx
            {"EV000209", new List<string>{"EV000209" } }, //Press Socket Rp - Press Socket Rp

            {"EV020374", new List<string>{"EV005758" , "EV020067", "EV003747", "EV020288", "EV008045", "EV013242", "EV020338", "EV020777", "EV000137", "EV020242"} }, //Press socket xx - other connection xx
            {"EV013175", new List<string>{"EV005758" , "EV020067", "EV003747", "EV020288", "EV008045", "EV013242", "EV020338", "EV020777", "EV000137", "EV020242"} }, //Press socket XX - other connection XX
            {"EV005758", new List<string>{"EV020374" , "EV013175"} }, //Push in Socket - Press
            {"EV020067", new List<string>{"EV020374" , "EV013175"} }, //Push in Socket metallic - Press
            {"EV003747", new List<string>{"EV020374" , "EV013175"} }, //Push-in socket plastic - Press
            {"EV020288", new List<string>{"EV020374" , "EV020287", "EV013175"} }, //Soldeeraansluiting - Soldeeraansluiting/Press
            {"EV008045", new List<string>{"EV020374" , "EV013242", "EV013175"} }, //Solderen capillair / Kapillarlot - Solderen capillair / Kapillarlot / Press
            {"EV013242", new List<string>{"EV020374" , "EV008045", "EV013175"} }, //Solder capillary / Capillary braze - Solder capillary / Capillary braze / Press
            {"EV020338", new List<string>{"EV020374" , "EV013175"} },// Push In Socket plastic / ?-?
            {"EV020777", new List<string>{"EV020374" , "EV013175"} }, //Fixation system / ?-?
            {"EV000137", new List<string>{"EV020374" , "EV013175"} }, //Silicon sleeve / ?-?
            {"EV020242", new List<string>{"EV020374" , "EV013175"} }, //Compensator 30° / ?-?
            {"EV020287", new List<string>{"EV020288" , "EV013175"} }, //Soldeeraansluiting / Soldeeraansluiting/Press

            {"EV008158", new List<string>{""} }, //Sieve / ?-?
            {"EV020020", new List<string>{""} }, // 33 series valves / ?-?

            {"EV012754", new List<string>{"EV019411", "EV019412" } }, //MPRS-female - MPRS-male/MPRS-female
            {"EV019411", new List<string>{"EV012754", "EV019412" } }, //MPRS-male - MPRS-female/MPRS-male
            {"EV019412", new List<string>{"EV019411", "EV012754" } }  //MPRS-male/MPRS-female - MPRS-male/MPRS-female
        };
        /// <summary>
        /// Ordered list of main connection types. List.Contains is case-sensitive here. The MPRS
        /// codes EV012754, EV019411 and EV019412 have mating entries but do not appear in this
        /// list.
        /// </summary>
        public static List<string> ConnectionMainTypes = new List<string> { "EV020235", "EV016143", "EV020027", "EV020236", "EV020237", "EV020473", "EV020311", "EV020239", "EV020238", "EV004441", "EV020240", "EV020241", "EV020452", "EV000106", "EV000209", "EV020374", "EV005758", "EV020067", "EV003747", "EV020288", "EV008045", "EV013242", "EV013175", "EV020338", "EV020777", "EV000137", "EV020242", "EV020287", "EV008158", "EV020020" };
        /// <summary>
        /// Only EV000106 has subtypes, so lookups for any other main type find nothing.
        /// </summary>
        public static Dictionary<string, List<string>> ConnectionSubTypes = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"EV000106", new List<string>{"EV020102","EV020103","EV020104","EV020105","EV022959","EV022960" } } //PipeThreaded cylindrical or tapered
        };
    }
}
