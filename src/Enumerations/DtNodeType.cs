/*
 * Token values of the flattened device tree structure block, compared against each aligned word.
 */
namespace DTBOPatch.Enumerations
{
    internal enum DtNodeType
    {
        FTD_BEGIN_NODE = 0x00000001,
        FTD_END_NODE = 0x00000002,
        FTD_PROP = 0x00000003,
        FTD_NOP = 0x00000004,
        FDT_END = 0x00000009
    }
}
