/*
 * Describes a property reached through another property of the component. The base class handles
 * the outer property and its JSON, and this class adds the sub-property name and resolves its
 * descriptor from the outer property's value type. GetValue reads the outer value through the base
 * and then reads the inner value from it.
 */
using System;
using System.ComponentModel;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;

using System.Text.Json.Nodes;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction {
    [Serializable]
    public class DxSubPropertyDescriptor : DxPropertyDescriptor {
        
        protected string m_subpropName;

        [NonSerialized]
        protected PropertyDescriptor m_spd;

        [NonSerialized]
        protected Type m_subpropValueType;

        // Default constructor necessary for serialization
        public DxSubPropertyDescriptor(){ }

        #region Constructors
        public DxSubPropertyDescriptor(PropertyDescriptor bpd, PropertyDescriptor spd, string displayName) : base(bpd) {

            // Only the name is saved; m_spd is resolved again after loading.
            m_subpropName = spd.Name;
            m_spd = spd;
            m_displayName = displayName;
            // Presetting the flag keeps the caller's display name from being replaced by the base
            // localized lookup.
            m_bInitDisplayName = true;

            // This is this class's own private Init; the base constructor has already run the base
            // Init.
            Init();

        }
        #endregion

        #region Json Serialization
        public override JsonNode ToJsonNode() {
            JsonNode jsonNode =  base.ToJsonNode();
            jsonNode["SubPropertyName"] = JsonHelper.SerializeToJson(m_subpropName);
            return jsonNode;
        }

        public override void FromJsonNode(JsonNode jsonNode) {
            base.FromJsonNode(jsonNode);
            // The base has already tried to resolve m_pd, so the Init below can find m_spd from
            // it.
            m_subpropName = JsonHelper.DeserializeFromJson<string>(jsonNode["SubPropertyName"]);
            Init();
        }
        #endregion

        #region Overrides of DxPropertyDescriptor
        public override String GlobalName {
            get {
                // For outer "Position" and sub "X" this gives "Position.X".
                return m_propName + "." + m_subpropName;
            }
        }
        public override Type PropertyType {
            get {
                // Reads m_spd, so the sub-descriptor must have been resolved.
                return m_spd.PropertyType;
            }
        }
        #endregion

        #region Helper methods for deserialization
        public string BaseGlobalName {
            get {
                return base.GlobalName;
            }

        }
        public Type BasePropertyType {
            get {
                return base.PropertyType;
            }
        }
        #endregion

        #region Implementation 
        private void Init() {
            // A missing sub-property name, including a JSON entry without "SubPropertyName",
            // throws.
            if ( (m_subpropName == null) || (m_subpropName.Length == 0) )
                throw new ArgumentNullException();

            // PropertyDescriptor not set and we reconstructed it in the base
            // but we need to figure out the sub-prop property descriptor
            if ( (m_pd != null) && (m_spd == null) ) {
                // The sub-property is looked up on the outer property's declared type, not on a
                // runtime value.
                PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(m_pd.PropertyType);
                m_spd = pdc.Find(m_subpropName, false);
            }

        }
        #endregion

        #region Overrides of DxPropertyDescriptor
        public override object GetValue(object obj) {

            if ( obj == null )
                return null;

            // Null when either descriptor could not be resolved, for example when the component
            // type failed to load.
            if ( m_pd == null || m_spd == null )
                return null;

            try {
                object pobj = base.GetValue(obj);
                if ( pobj == null )
                    return null;

                return m_spd.GetValue(pobj);
            } catch ( Exception ) {
                return null;
            }
        }
        #endregion

    }
}
