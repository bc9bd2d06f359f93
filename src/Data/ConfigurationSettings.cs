/*
 * Option sets for catalog placement, pipe cutting, diameter mapping, outlet direction and outlet
 * tee type.
 */
namespace CalvoMex.Data
{
    public enum CatalogusMode
    {
        CatalogusPlace,
        CatalogusReplace,
        CatalogusSmartCon,
    }
    
    public enum CutPipeMode
    {
        CutInPieces,
        ForceLength,
        ForceMinLength,
        CutAtPoint,
        /// <summary>
        /// CutMultiple shares CutInPieces's value, so once stored the two cannot be told apart.
        /// </summary>
        CutMultiple = CutInPieces,
    }

    public enum MappingNominalMethod
    {
        Inner,
        Nominal,
        SelectDiameter,
    }

    public enum OutletDirection
    {
        Hori,
        Up90,
        Up45,
        Down90,
        Down45,
        Vert45,
        Vert90,
        Center
    }

    public enum OutletTeeMode
    {
        Tee,
        MechTee,
        WeldedOlet,
        ThreadedOlet,
        WeldPipe,
    }
}
