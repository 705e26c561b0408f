// Stand-in for the host's component-model namespace: properties registered per type
// (AddProperty) and per instance (AddPerInstancePropertyProvider) are fed into
// System.ComponentModel.TypeDescriptor.GetProperties(type) and (instance) for every database
// object, through one TypeDescriptionProvider registered on DBObject.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ComponentModel
{
    public interface IPropertyProvider
    {
        PropertyDescriptorCollection GetProperties(object instance);
    }

    public abstract class PropertyDescriptorBase<TComponent, TProperty> : PropertyDescriptor
    {
        protected PropertyDescriptorBase(string name, Attribute[] attributes) : base(name, attributes) { }
        public override Type ComponentType => typeof(TComponent);
        public override Type PropertyType => typeof(TProperty);
        public override bool IsReadOnly => true;
        public override bool CanResetValue(object component) => false;
        public override void ResetValue(object component) { }
        public override bool ShouldSerializeValue(object component) => false;
        /// <summary>Registration hook; each descriptor class registers itself in its own Init.</summary>
        public static void Init() { }
    }

    public interface ITypeDescriptor
    {
        void AddProperty(PropertyDescriptor property);
        void RemoveProperty(PropertyDescriptor property);
        void AddPerInstancePropertyProvider(IPropertyProvider provider);
        bool HasPerInstancePropertyProviders { get; }
    }

    public class TypeManager
    {
        static TypeManager s_instance;
        readonly Dictionary<Type, TypeEntry> m_types = new Dictionary<Type, TypeEntry>();

        TypeManager()
        {
            TypeDescriptor.AddProvider(new Provider(this, TypeDescriptor.GetProvider(typeof(DBObject))), typeof(DBObject));
        }

        public static TypeManager Instance => s_instance ?? (s_instance = new TypeManager());

        public ITypeDescriptor this[Type type]
        {
            get
            {
                if (!m_types.TryGetValue(type, out var entry))
                    m_types[type] = entry = new TypeEntry(type, this);
                return entry;
            }
        }

        /// <summary>The registered properties of the type and its base types, then the per-instance ones.</summary>
        IEnumerable<PropertyDescriptor> Registered(Type type, object instance)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (!m_types.TryGetValue(t, out var entry))
                    continue;
                foreach (var pd in entry.Properties)
                    yield return pd;
                if (instance == null)
                    continue;
                foreach (var provider in entry.Providers)
                    foreach (PropertyDescriptor pd in provider.GetProperties(instance))
                        yield return pd;
            }
        }

        internal bool HasProviders(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
                if (m_types.TryGetValue(t, out var entry) && entry.Providers.Count > 0)
                    return true;
            return false;
        }

        class TypeEntry : ITypeDescriptor
        {
            readonly TypeManager m_manager;
            public TypeEntry(Type type, TypeManager manager) { Type = type; m_manager = manager; }
            public Type Type { get; }
            public List<PropertyDescriptor> Properties { get; } = new List<PropertyDescriptor>();
            public List<IPropertyProvider> Providers { get; } = new List<IPropertyProvider>();
            public void AddProperty(PropertyDescriptor property) { Properties.Add(property); TypeDescriptor.Refresh(Type); }
            public void RemoveProperty(PropertyDescriptor property) { Properties.Remove(property); TypeDescriptor.Refresh(Type); }
            public void AddPerInstancePropertyProvider(IPropertyProvider provider) => Providers.Add(provider);
            public bool HasPerInstancePropertyProviders => m_manager.HasProviders(Type);
        }

        class Provider : TypeDescriptionProvider
        {
            readonly TypeManager m_manager;
            public Provider(TypeManager manager, TypeDescriptionProvider parent) : base(parent) { m_manager = manager; }

            public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
                => new Descriptor(base.GetTypeDescriptor(objectType, instance), m_manager, objectType, instance);
        }

        class Descriptor : CustomTypeDescriptor
        {
            readonly TypeManager m_manager;
            readonly Type m_type;
            readonly object m_instance;

            public Descriptor(ICustomTypeDescriptor parent, TypeManager manager, Type type, object instance) : base(parent)
            {
                m_manager = manager;
                m_type = instance?.GetType() ?? type;
                m_instance = instance;
            }

            public override PropertyDescriptorCollection GetProperties() => GetProperties(null);

            public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                var list = new List<PropertyDescriptor>();
                foreach (PropertyDescriptor pd in base.GetProperties(attributes))
                    list.Add(pd);
                list.AddRange(m_manager.Registered(m_type, m_instance));
                return new PropertyDescriptorCollection(list.ToArray());
            }
        }
    }
}
