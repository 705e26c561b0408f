/*
 * Adds a readable object-type property to every database object, registered once for DBObject.
 * Block references show their human-readable block name, and other objects show a localized type
 * name. It shares the "ObjectTypeColumnName" display name with the global-name descriptor.
 */
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

using System;
using System.Text;

namespace Autodesk.AutoCAD.DataExtraction {
    internal class ObjectTypeNamePropertyDescriptor : PropertyDescriptorBase<DBObject, string> {
        private static readonly string kKey = "AcDxObjectTypeName";
        private static bool m_initialized = false;

        public ObjectTypeNamePropertyDescriptor() : this(new Attribute[0] { })
        {
        }

        public ObjectTypeNamePropertyDescriptor(Attribute[] att) : base(kKey, att) {
        }

        public override object GetValue(object component) {
            if ( component is BlockReference )
            {
                BlockReference bref = component as BlockReference;
                // Block names starting with "*T" are described by their localized type name
                // instead.
                if ( !bref.Name.StartsWith("*T", StringComparison.Ordinal) )
                {
                    // The xref trimming below keeps only the text after the last bar, so
                    // "Site|Door" becomes "Door" and "A|B|C" becomes "C".
                    string name = DxUtil.GetHumanReadableBlockName(bref);
                    // If the block reference is an external reference we remove
                    // the name of the file from the human readable name.
                    if ( name.Contains("|") )
                        name = name.Substring(name.LastIndexOf('|') + 1);
                    return name;
                }
            }

            // Also reached for "*T" block references.
            return DxLocalizedNameHelper.GetLocalizedTypeName(component.GetType());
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

            TypeManager.Instance[typeof(DBObject)].AddProperty(new ObjectTypeNamePropertyDescriptor());

            m_initialized = true;
        }
    }
}
