/*
 * The static constructor creates one shared AlgoliaData on first use of this class and copies its
 * ConnectedToAlgolia flag into Loaded at that moment.
 */
using CalvoMex.BLogic;

namespace CalvoMex.Data
{
    public static class AlgoliaDataConnect
    {
        public static AlgoliaData AlgoliaDb;
        public static bool Loaded;

        static AlgoliaDataConnect()
        {
            AlgoliaDb = new AlgoliaData();
            Loaded = AlgoliaDb.ConnectedToAlgolia;
        }
    }
}
