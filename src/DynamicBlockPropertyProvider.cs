/*
 * Adds per-instance properties to block references, one for each shown property of a dynamic
 * block. Init registers a single provider with the TypeManager for BlockReference, guarded by a
 * static flag. GetProperties creates a DynamicBlockPropertyDescriptor for each property whose Show
 * flag is set. Each descriptor later finds its property by name on whichever reference it is
 * given. It maps the property's units type both to a value type and to a UnitTypeAttribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.DataExtraction
{
    internal class DynamicBlockPropertyProvider 
        : IPropertyProvider
    {
        public PropertyDescriptorCollection GetProperties(object instance)
        {
            // Null instances and non-dynamic blocks get this empty collection rather than null.
            var pc = new PropertyDescriptorCollection(new PropertyDescriptor[0]);
            if (instance == null)
                return pc; 

            // Unlike null, a wrong type throws.
            if (!(instance is BlockReference))
                throw new ArgumentException("Instance is not a block reference.");

            BlockReference bref = instance as BlockReference;

            if (!bref.IsDynamicBlock)
                return pc;

            using (DynamicBlockReferencePropertyCollection propcol = bref.DynamicBlockReferencePropertyCollection)
            {
                if (propcol == null)
                    return pc;

                var properties = new List<PropertyDescriptor>(propcol.Count);
                foreach (DynamicBlockReferenceProperty prop in propcol)
                {
                    // Properties with Show cleared get no descriptor.
                    if (prop.Show)
                    {
                        properties.Add(new DynamicBlockPropertyDescriptor(prop.PropertyName, prop.UnitsType));
                    }
                }

                return new PropertyDescriptorCollection(properties.ToArray());
            }
        }

        private static bool m_initialized = false;
        public static void Init()
        {
            if (m_initialized)
                return;

            TypeManager.Instance[typeof(BlockReference)].AddPerInstancePropertyProvider(new DynamicBlockPropertyProvider());

            // Set after registration, so later Init calls add no second provider.
            m_initialized = true;
        }
    }

    public class DynamicBlockPropertyDescriptor
        : PropertyDescriptorBase<BlockReference, string>
    {
        /// <summary>
        /// A property "Distance1" gets the key "BlockReferenceDynamicProperty.Distance1".
        /// </summary>
        private static readonly string kKey = "BlockReferenceDynamicProperty.";

        private string m_name;
        private DynamicBlockReferencePropertyUnitsType m_unitsType;

        /// <summary>
        /// Remembers where the name last matched, so the next lookup on a reference with the same
        /// property order finds it on the first try.
        /// </summary>
        private int m_lastIndex = 0;
           
        public DynamicBlockPropertyDescriptor(string name, DynamicBlockReferencePropertyUnitsType dtype)
            : this(name, dtype, new Attribute[0])
        {
        }
            
        public DynamicBlockPropertyDescriptor(string name, DynamicBlockReferencePropertyUnitsType dtype, Attribute[] att)
            : base(kKey + name, att)
        {
            m_name = name;
            m_unitsType = dtype;
        }

        public override object GetValue(object component)
        {
            if (!(component is BlockReference)) 
                return null;

            BlockReference bref = component as BlockReference;
                
            if (!bref.IsDynamicBlock)
                return null;

            using (DynamicBlockReferencePropertyCollection propcol = bref.DynamicBlockReferencePropertyCollection)
            {
                if (propcol == null)
                    return null;

                int count = propcol.Count;
                int tries = 0;
                // Circular search starting at m_lastIndex with at most count checks. With count 4,
                // m_lastIndex 2 and the name at index 1, it checks 2, 3, then wraps to 0, 1 and
                // leaves m_lastIndex at 1.
                while (tries++ < count)
                {
                    if (m_lastIndex >= count)
                        m_lastIndex = 0;

                    DynamicBlockReferenceProperty prop = propcol[m_lastIndex];
                    if (prop.PropertyName == m_name)
                    {
                        // A matched property that is hidden, or not visible in the current
                        // visibility state, yields null rather than its value.
                        return (prop.Show && prop.VisibleInCurrentVisibilityState) ? prop.Value : null;
                    }

                    m_lastIndex++;
                }
            }

            // Null when no property has this name, including when the collection is empty.
            return null;
        }

        public override void SetValue(object component, object value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override string DisplayName
        {
            get
            {
                return m_name;
            }
        }
        public override string Category
        {
            get
            {
                return LocalResources.GetString("DynamicCategoryName");
            }
        }           
            
        public override Type PropertyType
        {
            get
            {
                // NoUnits values are typed as string, and distance, angular and area values as
                // double.
                switch (m_unitsType)
                {
                    case DynamicBlockReferencePropertyUnitsType.NoUnits:
                        return typeof(string);
                    case DynamicBlockReferencePropertyUnitsType.Distance:
                    case DynamicBlockReferencePropertyUnitsType.Angular:
                    case DynamicBlockReferencePropertyUnitsType.Area:
                        return typeof(double);
                }

                // Other unit types fall back to the base property type.
                return base.PropertyType;
            }
        }

        /// <summary>
        /// Adds a UnitTypeAttribute after the base attributes; angular maps to AngleNotTransformed,
        /// and other unit types map to Unitless.
        /// </summary>
        protected override void FillAttributes(System.Collections.IList attributeList)
        {
            UnitTypeAttribute uta;
            switch (m_unitsType)
            {
                case DynamicBlockReferencePropertyUnitsType.Area:
                    uta = new UnitTypeAttribute(UnitType.Area);
                    break;
                case DynamicBlockReferencePropertyUnitsType.Angular:
                    uta = new UnitTypeAttribute(UnitType.AngleNotTransformed);
                    break;
                case DynamicBlockReferencePropertyUnitsType.Distance:
                    uta = new UnitTypeAttribute(UnitType.Distance);
                    break;
                case DynamicBlockReferencePropertyUnitsType.NoUnits:
                default:
                    uta = new UnitTypeAttribute(UnitType.Unitless);
                    break;
            }

            base.FillAttributes(attributeList);

            attributeList.Add(uta);
        }
    }
}
