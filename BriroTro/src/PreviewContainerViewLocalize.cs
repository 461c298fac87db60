/*
 * Preview strings looked up on each read: two area-description formats from the Main table and an
 * updating label from Interface.
 */
using static BriroTro.LocalizableTable;

namespace BriroTro
{
    public static class PreviewContainerViewLocalize
    {
        public static string AreaDescriptionFormat_XDevice => Main["Preview_areaDescriptionFormat_XDevice"];
        public static string AreaDescriptionFormat_XYDevice => Main["Preview_areaDescriptionFormat_XYDevice"];
        public static string UpdatingSequences => Interface["Preview.UpdatingSequences"];
    }
}
