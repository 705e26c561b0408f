using System;
using System.Resources;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DataExtraction;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using TypedValue = Autodesk.AutoCAD.DatabaseServices.TypedValue;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Fixed property and category names used in extracted data. They are matched as text, so
    /// renaming one changes the column and property names that are produced.
    /// </summary>
    public class DxNames
    {
        // The following 5 string constants define the basic names of the
        // properties that are reported by DataExtraction for Blocks,
        // MLeaderStyles and pseudo-syle Dimensions, as well as naming conventions
        // for 1) attributes of Blocks, 2) user-defined properties of Dynamic Blocks,
        // and 3) attributes of MLeaders.

        /// <summary>
        /// This is the name of the extracted Layer property of Blocks, MLeaders and pseudo-style Dimensions.
        /// </summary>
        public const string LayerPropertyColumnName = "Layer";    //Not Localizable
        /// <summary>
        /// This is the name of the Category associated with Attributes of Blocks and MLeaders.
        /// </summary>
        public const string AttributeCategoryName = "Attribute";    //Not Localizable
        /// <summary>
        /// This string is prefixed to the name of Attributes of Blocks and MLeaders.
        /// </summary>
        public const string BlockReferenceAttributePrefixName = "BlockReferenceAttribute.";    //Not Localizable
        /// <summary>
        /// This string is prefixed to the name of user-defined properties of Dynamic Blocks.
        /// </summary>
        public const string DynamicBlockReferenceAttributePrefixName = "BlockReferenceDynamicProperty.";    //Not Localizable
        /// <summary>
        /// This string is prefixed to the name of attributes of MLeaders.
        /// </summary>
        public const string MLeaderAttributePrefixName = "MLeaderAttribute.";    //Not Localizable

        // All of the remaining string constants
        // are the names of the built-in properties of Blocks and pseudo-style Dimensions.

        /// <summary>
        /// Name of built-in Color property
        /// </summary>
        public const string ColorPropertyName = "Color";
        /// <summary>
        /// Name of built-in Layer property
        /// </summary>
        public const string LayerPropertyName = "Layer";
        /// <summary>
        /// Name of built-in Linetype property
        /// </summary>
        public const string LinetypePropertyName = "Linetype";
        /// <summary>
        /// Name of built-in LineWeight property
        /// </summary>
        public const string LineweightPropertyName = "LineWeight";
        /// <summary>
        /// Name of built-in Plotstyle property
        /// </summary>
        public const string PlotstylePropertyName = "PlotStyleName";
        /// <summary>
        /// Name of built-in x-coordinate of Position property
        /// </summary>
        public const string PositionXSubPropertyName = "Position.X";
        /// <summary>
        /// Name of built-in y-coordinate of Position property
        /// </summary>
        public const string PositionYSubPropertyName = "Position.Y";
        /// <summary>
        /// Name of built-in z-coordinate of Position property
        /// </summary>
        public const string PositionZSubPropertyName = "Position.Z";
        /// <summary>
        /// Name of built-in Rotation property
        /// </summary>
        public const string RotationPropertyName = "Rotation";
        /// <summary>
        /// Name of built-in x comonent of ScaleFactors property
        /// </summary>
        public const string ScaleFactorsXSubPropertyName = "ScaleFactors.X";
        /// <summary>
        /// Name of built-in Y comonent of ScaleFactors property
        /// </summary>
        public const string ScaleFactorsYSubPropertyName = "ScaleFactors.Y";
        /// <summary>
        /// Name of built-in Z comonent of ScaleFactors property
        /// </summary>
        public const string ScaleFactorsZSubPropertyName = "ScaleFactors.Z";

    }
}
