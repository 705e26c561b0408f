/*
 * Adds an object-type property to every database object, registered once for DBObject. For a block
 * reference it gives the key name built from the human-readable block name. Other objects give
 * their runtime type.
 */
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

using System;
using System.Text;

namespace Autodesk.AutoCAD.DataExtraction {
    class ObjectTypeGlobalNamePropertyDescriptor : PropertyDescriptorBase<DBObject, string> {
        private static readonly string kKey = "AcDxObjectTypeGlobalName";
        private static bool m_initialized = false;

        public ObjectTypeGlobalNamePropertyDescriptor() : this(new Attribute[0] { })
        {
        }

        public ObjectTypeGlobalNamePropertyDescriptor(Attribute[] att) : base(kKey, att) {
        }

        public override object GetValue(object component) {
            if ( component is BlockReference )
            {
                BlockReference bref = component as BlockReference;
                // Names starting with "*T" (ordinal compare) skip the block path and fall through
                // to the type below.
                if ( !bref.Name.StartsWith("*T", StringComparison.Ordinal) )
                {
                    return BlockReferenceTypeDescriptor.GetKeyName(DxUtil.GetHumanReadableBlockName(bref));
                }
            }

            // Returns the Type object itself, not its name.
            return component.GetType();
        }

        public override void SetValue(object component, object value) {
            throw new Exception("The method or operation is not implemented.");
        }

        public override string DisplayName {
            get {
                return LocalResources.GetString("ObjectTypeColumnName");

            }
        }
        public override string Category {
            get {
                return DxPropertyDescriptor.GetGeneralCategoryDisplayName();
            }
        }


        public static void Init(){
            if ( m_initialized )
                return;

            // Registered on DBObject, so every database object gets this property.
            TypeManager.Instance[typeof(DBObject)].AddProperty(new ObjectTypeGlobalNamePropertyDescriptor());

            m_initialized = true;
        }
    }
}
