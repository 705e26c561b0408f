/*
 * Adds one property to every entity that gives the display string of its first hyperlink. Init
 * registers it once with the TypeManager for Entity, and it appears under the general category.
 */
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;

using System;
using System.Text;

namespace Autodesk.AutoCAD.DataExtraction {
    internal class EntityHyperlinkPropertyDescriptor : PropertyDescriptorBase<Entity, string> {
        private static readonly string kKey = "AcDxEntityHyperlink";
        private static bool m_initialized = false;

        public EntityHyperlinkPropertyDescriptor() : this(new Attribute[0] { })
        {
        }

        public EntityHyperlinkPropertyDescriptor(Attribute[] att) : base(kKey, att) {
        }

        public override object GetValue(object component) {
            var ent = component as Entity;
            // A component that is not an entity yields an empty string.
            if ( !DebugUtil.Verify(ent != null) )
                return "";
            var hlc = ent.Hyperlinks;
            // With no hyperlinks the value is an empty string; when there are several, only the
            // first is used.
            if ( hlc.Count == 0 )
                return "";
            return hlc[0].DisplayString;
        }

        public override void SetValue(object component, object value) {
            throw new Exception("The method or operation is not implemented.");
        }

        public override string DisplayName {
            get {
                return LocalResources.GetString("ObjectHyperlinkColumnName");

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

            TypeManager.Instance[typeof(Entity)].AddProperty(new EntityHyperlinkPropertyDescriptor());

            m_initialized = true;
        }
    }
}
