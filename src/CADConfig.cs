/*
 * Holds a group of string arrays used as CAD configuration, and IsEmpty reports whether the range
 * and model arrays hold any entries at all.
 */
using System.Linq;

namespace Jalnovik.EDS.ValtaNix
{
    public class CADConfig
    {
        public string[] TitleRange { get; set; }
        public string[] DimensionRange { get; set; }
        public string[] PropertyRange { get; set; }
        public string[] FeatureRange { get; set; }
        public string[] ChildStatusRange { get; set; }
        public string[] ModelName { get; set; }
        public string[] ReferenceConfig { get; set; }
        public string[] RelevanceModel { get; set; }
        public string[] EngineeringDrawing { get; set; }
        public string[] ExpandedDrawing { get; set; }
        public string[] ColModelPosition { get; set; }
        public string[] TitleProperty { get; set; }
        public string[] TitleDimension { get; set; }
        public string[] TitleFeature { get; set; }
        public string[] TitleChildStatus { get; set; }
        /// <summary>
        /// Returns true only when all eleven checked arrays have no elements; TitleProperty,
        /// TitleDimension, TitleFeature and TitleChildStatus are not checked, so entries in them
        /// alone still give true. Each checked array must be non-null, because Enumerable.Any
        /// throws on a null source.
        /// </summary>
        public bool IsEmpty()
        {
            return !TitleRange.Any() && !DimensionRange.Any()
                && !PropertyRange.Any() && !FeatureRange.Any()
                && !ChildStatusRange.Any() && !ModelName.Any()
                && !ReferenceConfig.Any() && !RelevanceModel.Any()
                && !EngineeringDrawing.Any() && !ExpandedDrawing.Any()
                && !ColModelPosition.Any();
        }
    }
}
