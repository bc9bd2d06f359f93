namespace CalvoMex.Data
{
    // Type C class is not used.
}
