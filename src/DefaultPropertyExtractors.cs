/*
 * Collects the built-in extractors that pull block and general entity properties for data
 * extraction, together with the string keys that name those properties in extractor results and
 * report columns. The extractor instances live in one static array built when the class is first
 * used. The Extractors property wraps that array in a new DxPropertyExtractors on every read,
 * keeping the array's order. Report and extractor code elsewhere compares against these constants,
 * such as BlockName for the block name column.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DataExtraction
{
    // built-in default extractors for attribute data extraction
    internal class DefaultPropertyExtractors
    {
        /// <summary>
        /// Each read returns a separate collection, so callers can change its membership without
        /// altering the static array or what later reads return.
        /// </summary>
        internal static IDxPropertyExtractors Extractors
        {
            get
            {
                // return a copy of the base array as DxPropertyExtractors
                DxPropertyExtractors extractors = new DxPropertyExtractors(m_extractorArray.Length);
                // The collection is created with a capacity equal to the array length, so filling
                // it in array order needs no growth.
                foreach (IDxPropertyExtractor pe in m_extractorArray)
                {
                    extractors.Add(pe);
                }
                // The result is typed as the interface, while a DxPropertyExtractors is built
                // underneath.
                return extractors;
            }
        }

        // Built-in property names
        internal const string Quantity = "AcDxPropName_Quantity";
        /// <summary>
        /// BlockAlias has no array entry of its own: the block name extractor reports it as a
        /// second property name, with the same value as BlockName.
        /// </summary>
        internal const string BlockName = "AcDxPropName_BlockName";
        internal const string BlockAlias = "AcDxPropName_BlockAlias";
        internal const string BlockRotation = "AcDxPropName_BlockRotation";
        internal const string BlockPositionX = "AcDxPropName_BlockPositionX";
        internal const string BlockPositionY = "AcDxPropName_BlockPositionY";
        internal const string BlockPositionZ = "AcDxPropName_BlockPositionZ";
        internal const string BlockScaleX = "AcDxPropName_BlockScaleX";
        internal const string BlockScaleY = "AcDxPropName_BlockScaleY";
        internal const string BlockScaleZ = "AcDxPropName_BlockScaleZ";
        /// <summary>
        /// Used as the Name of the attribute extractor, whose properties are named by attribute tag
        /// rather than by this key.
        /// </summary>
        internal const string BlockAttributes = "AcDxPropName_BlockAttributes";
        /// <summary>
        /// The block report's FindSmartBlockColumns methods match column ExtractorName against this
        /// key to pick dynamic block columns.
        /// </summary>
        internal const string DynamicBlockProperties = "AcDxPropName_DynamicBlockProperties";
        internal const string EntityColor = "AcDxPropName_EntityColor";
        internal const string EntityHyperlinks = "AcDxPropName_EntityHyperlinks";
        internal const string EntityLayer = "AcDxPropName_EntityLayer";
        internal const string EntityLinetype = "AcDxPropName_EntityLinetype";
        internal const string EntityLineWeight = "AcDxPropName_EntityLineWeight";
        internal const string EntityPlotStyleName = "AcDxPropName_EntityPlotStyleName";

        /// <summary>
        /// Base flags for most properties; the rotation, position and scale entries add a float
        /// type flag on top of it.
        /// </summary>
        internal static PropertyFlags DefaultPropertyFlags = PropertyFlags.UIEnabled | PropertyFlags.Visible;

        /// <summary>
        /// Block entries are declared on BlockReference and apply only to block references; the
        /// color, layer, linetype, lineweight, plot style and hyperlink entries are declared on
        /// Entity. Rotation is flagged as an angle, positions as distances and scales as scale
        /// factors. The Entity entries other than hyperlinks and lineweight pass no flags argument.
        /// </summary>
        private static IDxPropertyExtractor[] m_extractorArray = new IDxPropertyExtractor[]
        {
            new DxBlockNamePropertyExtractor(BlockName, typeof(BlockReference), "get_BlockTableRecord"),
            new DxAttributePropertyExtractor(), 
            new DxEnhancedBlockPropertyExtractor(),
            new DxGeneralPropertyExtractor(BlockRotation, typeof(BlockReference), "get_Rotation", DefaultPropertyFlags | PropertyFlags.FloatTypeAngle), 
            new DxGeneralPropertyExtractor(BlockPositionX, typeof(BlockReference), "get_Position.get_X", DefaultPropertyFlags | PropertyFlags.FloatTypeDistance),
            new DxGeneralPropertyExtractor(BlockPositionY, typeof(BlockReference), "get_Position.get_Y",  DefaultPropertyFlags | PropertyFlags.FloatTypeDistance),
            new DxGeneralPropertyExtractor(BlockPositionZ, typeof(BlockReference), "get_Position.get_Z", DefaultPropertyFlags | PropertyFlags.FloatTypeDistance),
            new DxGeneralPropertyExtractor(BlockScaleX, typeof(BlockReference), "get_ScaleFactors.get_X",  DefaultPropertyFlags | PropertyFlags.FloatTypeScaleFactor),
            new DxGeneralPropertyExtractor(BlockScaleY, typeof(BlockReference), "get_ScaleFactors.get_Y",  DefaultPropertyFlags | PropertyFlags.FloatTypeScaleFactor),
            new DxGeneralPropertyExtractor(BlockScaleZ, typeof(BlockReference), "get_ScaleFactors.get_Z",  DefaultPropertyFlags | PropertyFlags.FloatTypeScaleFactor),
            new DxHyperLinkPropertyExtractor(EntityHyperlinks, typeof(Entity), "get_Hyperlinks"), 
            new DxGeneralPropertyExtractor(EntityColor, typeof(Entity), "get_Color"), 
            new DxGeneralPropertyExtractor(EntityLayer, typeof(Entity), "get_Layer"), 
            new DxGeneralPropertyExtractor(EntityLinetype, typeof(Entity), "get_Linetype"), 
            new DxLineWeightPropertyExtractor(EntityLineWeight, typeof(Entity), "get_LineWeight"), 
            new DxGeneralPropertyExtractor(EntityPlotStyleName, typeof(Entity), "get_PlotStyleName"),
        };
    }
}
