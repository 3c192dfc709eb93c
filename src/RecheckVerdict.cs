/*
 * Declares a three-way result enum: Valid, Keep and Remove.
 */
namespace DiskSpaceViewer
{
    internal enum RecheckVerdict { Valid, Keep, Remove }
}
