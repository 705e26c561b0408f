// Stand-in for the host CAD program's drawing entities: the common entity properties, block
// references with attributes and dynamic properties, attribute definitions, lines, circles,
// texts, multileaders and associative arrays. Properties that the data extraction offers carry
// [Category]; distances, areas and angles carry UnitTypeAttribute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Imitates the host program's drawing entities so that code reading their properties can run
    /// without it. Block references keep their dynamic properties, attribute ids and array item
    /// transforms in plain lists. A multileader keeps one attribute per attribute definition in a
    /// dictionary.
    /// </summary>
    public enum UnitType { Unitless = 0, Distance = 1, Angle = 2, Area = 3, Volume = 4, AngleNotTransformed = 5 }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class UnitTypeAttribute : Attribute
    {
        public UnitTypeAttribute(UnitType unitType) { UnitType = unitType; }
        public UnitType UnitType { get; }
    }

    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15,
        LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35,
        LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
        LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
        LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
    }

    public class HyperLink
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string DisplayString => Description.Length > 0 ? Description : Name;
    }

    public class HyperLinkCollection : List<HyperLink> { }

    public class Entity : DBObject
    {
        [Category("General")] public string Layer { get; set; } = "0";
        [Category("General")] public Color Color { get; set; } = Color.ByLayer;
        [Category("General")] public string Linetype { get; set; } = "ByLayer";
        [Category("General")] public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        [Category("General")] public string PlotStyleName { get; set; } = "ByLayer";
        [Category("General")] public string Material { get; set; } = "ByLayer";
        public HyperLinkCollection Hyperlinks { get; } = new HyperLinkCollection();
        public bool Visible { get; set; } = true;
    }

    public class Line : Entity
    {
        [Category("Geometry")] public Point3d StartPoint { get; set; }
        [Category("Geometry")] public Point3d EndPoint { get; set; }
        [Category("Geometry")] public Vector3d Delta => new Vector3d(EndPoint.X - StartPoint.X, EndPoint.Y - StartPoint.Y, EndPoint.Z - StartPoint.Z);
        [Category("Geometry"), UnitType(UnitType.Distance)]
        public double Length => Math.Sqrt(Delta.X * Delta.X + Delta.Y * Delta.Y + Delta.Z * Delta.Z);
        [Category("Geometry"), UnitType(UnitType.Angle)]
        public double Angle { get { double a = Math.Atan2(Delta.Y, Delta.X); return a < 0 ? a + 2 * Math.PI : a; } }
    }

    public class Circle : Entity
    {
        [Category("Geometry")] public Point3d Center { get; set; }
        [Category("Geometry"), UnitType(UnitType.Distance)] public double Radius { get; set; }
        [Category("Geometry"), UnitType(UnitType.Area)] public double Area => Math.PI * Radius * Radius;
    }

    public class DBText : Entity
    {
        [Category("Text")] public string TextString { get; set; } = "";
        [Category("Geometry")] public Point3d Position { get; set; }
    }

    public class MText : Entity
    {
        [Category("Text")] public string Contents { get; set; } = "";
        [Category("Geometry")] public Point3d Location { get; set; }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public bool Constant { get; set; }
        /// <summary>
        /// Always false in this stub, so no attribute definition is ever multiline; in AutoCAD this
        /// is true for multiline attribute definitions.
        /// </summary>
        public bool IsMTextAttributeDefinition => false;
        public MText MTextAttributeDefinition => new MText { Contents = TextString };
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        /// <summary>
        /// Always false in this stub, so no attribute reference is ever multiline; in AutoCAD this
        /// is true for multiline attributes.
        /// </summary>
        public bool IsMTextAttribute => false;
        public MText MTextAttribute => new MText { Contents = TextString };
    }

    public class AttributeCollection : IEnumerable
    {
        readonly List<ObjectId> m_ids = new List<ObjectId>();
        public int Count => m_ids.Count;
        internal void Add(ObjectId id) => m_ids.Add(id);
        public IEnumerator GetEnumerator() => m_ids.GetEnumerator();
    }

    public enum DynamicBlockReferencePropertyUnitsType { NoUnits = 0, Angular = 1, Distance = 2, Area = 3 }

    public class DynamicBlockReferenceProperty
    {
        public string PropertyName { get; set; } = "";
        public object Value { get; set; }
        public bool Show { get; set; } = true;
        public bool VisibleInCurrentVisibilityState { get; set; } = true;
        public DynamicBlockReferencePropertyUnitsType UnitsType { get; set; }
    }

    public class DynamicBlockReferencePropertyCollection : DisposableWrapper, IEnumerable
    {
        readonly List<DynamicBlockReferenceProperty> m_props;
        internal DynamicBlockReferencePropertyCollection(List<DynamicBlockReferenceProperty> props) { m_props = props; }
        public int Count => m_props.Count;
        public DynamicBlockReferenceProperty this[int index] => m_props[index];
        public IEnumerator GetEnumerator() => m_props.GetEnumerator();
    }

    public class BlockReference : Entity
    {
        internal readonly List<DynamicBlockReferenceProperty> m_dynamicProperties = new List<DynamicBlockReferenceProperty>();

        public ObjectId BlockTableRecord { get; set; }
        [Category("Geometry")] public Point3d Position { get; set; }
        [Category("Geometry"), UnitType(UnitType.Angle)] public double Rotation { get; set; }
        [Category("Geometry")] public Scale3d ScaleFactors { get; set; } = new Scale3d(1, 1, 1);
        public string Name => BlockTableRecord.Object is BlockTableRecord btr ? btr.Name : "";
        /// <summary>The name of the block (or layout) that holds this reference.</summary>
        public string BlockName => OwnerId.Object is BlockTableRecord owner ? owner.Name : "";
        public AttributeCollection AttributeCollection { get; } = new AttributeCollection();

        /// <summary>The block the reference was made from; for an anonymous dynamic-block instance, the dynamic block.</summary>
        public ObjectId DynamicBlockTableRecord =>
            BlockTableRecord.Object is BlockTableRecord btr && !btr.DynamicBlockId.IsNull ? btr.DynamicBlockId : BlockTableRecord;

        public bool IsDynamicBlock => DynamicBlockTableRecord.Object is BlockTableRecord btr && btr.IsDynamicBlock;

        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection =>
            new DynamicBlockReferencePropertyCollection(m_dynamicProperties);

        public Matrix3d BlockTransform => Matrix3d.Insertion(Position, Rotation, ScaleFactors);

        /// <summary>For an associative array: one transform per item, and the entities each item repeats.</summary>
        internal List<Matrix3d> ArrayItems { get; set; }
        internal List<ObjectId> ArraySourceEntities { get; } = new List<ObjectId>();

        /// <summary>Adds an attribute reference owned by this reference.</summary>
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            ObjectId id = Database.Add(attribute, ObjectId);
            AttributeCollection.Add(id);
            return id;
        }
    }

    /// <summary>
    /// Empty in this stub, so it acts as a plain block reference; AutoCAD's MInsertBlock adds row
    /// and column counts and spacings.
    /// </summary>
    public class MInsertBlock : BlockReference { }

    public enum ContentType { NoneContent = 0, BlockContent = 1, MTextContent = 2, ToleranceContent = 3 }

    public class MLeaderStyle : DBObject
    {
        public ContentType ContentType { get; set; } = ContentType.MTextContent;
    }

    public class MLeader : Entity
    {
        internal readonly Dictionary<ObjectId, AttributeReference> m_blockAttributes = new Dictionary<ObjectId, AttributeReference>();
        public ObjectId MLeaderStyle { get; set; }
        public ObjectId BlockContentId { get; set; }

        /// <summary>The attribute this leader's block content shows for an attribute definition.</summary>
        public AttributeReference GetBlockAttribute(ObjectId attributeDefinitionId)
        {
            if (m_blockAttributes.TryGetValue(attributeDefinitionId, out var att))
                return att;
            var def = attributeDefinitionId.Object as AttributeDefinition;
            return new AttributeReference { Tag = def?.Tag ?? "", TextString = def?.TextString ?? "" };
        }

        public void SetBlockAttribute(ObjectId attributeDefinitionId, AttributeReference attribute)
            => m_blockAttributes[attributeDefinitionId] = attribute;
    }

    public class Section : Entity
    {
        public bool IsSlice { get; set; }
    }

    public class ItemLocator
    {
        internal ItemLocator(int index) { Index = index; }
        public int Index { get; }
    }

    /// <summary>An associative array: a block reference whose items repeat its source entities.</summary>
    public class AssocArray
    {
        readonly BlockReference m_ref;
        AssocArray(BlockReference arrayRef) { m_ref = arrayRef; }

        public static bool IsAssociativeArray(ObjectId id) => id.Object is BlockReference br && br.ArrayItems != null;
        public static AssocArray GetAssociativeArray(ObjectId id) => IsAssociativeArray(id) ? new AssocArray((BlockReference)id.Object) : null;

        public ObjectId EntityId => m_ref.ObjectId;
        public ObjectIdCollection SourceEntities => new ObjectIdCollection(m_ref.ArraySourceEntities);
        /// <summary>
        /// skipErased is ignored in this stub, and one locator is returned for every stored
        /// transform; in AutoCAD, passing true leaves out erased items.
        /// </summary>
        public ItemLocator[] getItems(bool skipErased)
        {
            var items = new ItemLocator[m_ref.ArrayItems.Count];
            for (int i = 0; i < items.Length; i++)
                items[i] = new ItemLocator(i);
            return items;
        }
        public Matrix3d GetItemTransform(ItemLocator item) => m_ref.ArrayItems[item.Index];
    }
}
